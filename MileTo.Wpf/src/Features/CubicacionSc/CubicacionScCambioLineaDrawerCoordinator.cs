/*
 * Drives a drawer that swaps one family of project materials for another in one batch step.
 * Opening the drawer or picking a preset calls ScanAndLoad. ScanAndLoad gets a source and a target
 * prefix from a stored preset, a factory preset or the two custom text boxes. It then asks the
 * batch service for matching materials, maps them against the price bank and rebuilds Items.
 * ApplyChanges turns the rows still ticked into new mappings and passes them to the batch service
 * with an undo callback. It then closes the drawer and refreshes the parent view model.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using MileTo.Wpf.Infrastructure;

namespace MileTo.Wpf.Features.CubicacionSc;

/// <summary>
/// One row in the drawer list; ApplyChanges sends only the rows whose IsSelected is still true.
/// </summary>
public sealed class CambioLineaItemUi : ViewModelBase
{
    /// <summary>
    /// Starts true, so every detected material is included unless the user unticks it.
    /// </summary>
    private bool _isSelected = true;
    public bool IsSelected { get => _isSelected; set => SetProperty(ref _isSelected, value); }
    public string SourceCode { get; set; } = "";
    public string SourceDescription { get; set; } = "";
    public string TargetCode { get; set; } = "";
    public string TargetDescription { get; set; } = "";
    public string Detail { get; set; } = "";
    public string Status { get; set; } = "Listo";
    public decimal CantidadTotal { get; set; }
    public int Occurrences { get; set; }
}

public sealed class CubicacionScCambioLineaDrawerCoordinator : ViewModelBase
{
    /// <summary>
    /// Parent view model; ApplyChanges refreshes it and sets its status message after a
    /// replacement.
    /// </summary>
    private readonly CubicacionScViewModel _vm;
    private readonly BudgetProjectSession _session;
    /// <summary>
    /// Used only through the callback handed to ExecuteReplacement, which pushes an undo point for
    /// a session and description.
    /// </summary>
    private readonly WpfUndoService _undo;
    private readonly IFamilyBatchReplaceService _batchService;
    private readonly IFamilyConversionPresetStore _presetStore;

    private bool _isOpen;
    public bool IsOpen
    {
        get => _isOpen;
        set
        {
            if (SetProperty(ref _isOpen, value))
            {
                OnPropertyChanged(nameof(IsOpen));
            }
        }
    }

    /// <summary>
    /// The four Is*Selected flags compare against these literal keys, so the value here decides
    /// which branch ScanAndLoad takes.
    /// </summary>
    private string _activePreset = "pvc_pvclh";
    public string ActivePreset
    {
        get => _activePreset;
        private set
        {
            // The derived flags have no backing fields, so their change notifications are raised
            // here whenever SetProperty reports that the key changed.
            if (SetProperty(ref _activePreset, value))
            {
                OnPropertyChanged(nameof(IsPvcSelected));
                OnPropertyChanged(nameof(IsMagicSelected));
                OnPropertyChanged(nameof(IsEvaSelected));
                OnPropertyChanged(nameof(IsCustomSelected));
            }
        }
    }

    public bool IsPvcSelected => _activePreset == "pvc_pvclh";
    public bool IsMagicSelected => _activePreset == "magic_matix";
    public bool IsEvaSelected => _activePreset == "eva_h07z1k";
    public bool IsCustomSelected => _activePreset == "custom";

    private string _customSourceText = "";
    public string CustomSourceText
    {
        get => _customSourceText;
        set
        {
            // Every edit starts a fresh scan, but only while the custom preset is active;
            // otherwise the text is only stored for later.
            if (SetProperty(ref _customSourceText, value))
            {
                if (IsCustomSelected) ScanAndLoad();
            }
        }
    }

    private string _customTargetText = "";
    public string CustomTargetText
    {
        get => _customTargetText;
        set
        {
            if (SetProperty(ref _customTargetText, value))
            {
                if (IsCustomSelected) ScanAndLoad();
            }
        }
    }

    /// <summary>
    /// ScanAndLoad clears and refills this on every run; ApplyChanges reads IsSelected from it.
    /// </summary>
    public ObservableCollection<CambioLineaItemUi> Items { get; } = new();

    private string _itemsBadgeText = "0 materiales";
    public string ItemsBadgeText
    {
        get => _itemsBadgeText;
        private set => SetProperty(ref _itemsBadgeText, value);
    }

    /// <summary>
    /// Computed from Items with no notification of its own, so ScanAndLoad raises its change by
    /// hand on each exit path.
    /// </summary>
    public bool HasItems => Items.Count > 0;

    public ICommand ToggleDrawerCommand { get; }
    public ICommand CloseDrawerCommand { get; }
    public ICommand SelectPresetCommand { get; }
    public ICommand ApplyCommand { get; }

    public CubicacionScCambioLineaDrawerCoordinator(
        CubicacionScViewModel vm,
        BudgetProjectSession session,
        WpfUndoService undo,
        IFamilyBatchReplaceService? batchService = null,
        IFamilyConversionPresetStore? presetStore = null)
    {
        _vm = vm;
        _session = session;
        _undo = undo;
        // Services the caller leaves out are replaced by new default implementations.
        _batchService = batchService ?? new FamilyBatchReplaceService();
        _presetStore = presetStore ?? new FamilyConversionPresetStore();

        ToggleDrawerCommand = new RelayCommand(Toggle);
        CloseDrawerCommand = new RelayCommand(Close);
        SelectPresetCommand = new RelayCommand<string>(SelectPreset);
        // Apply is enabled only after a scan has produced rows and while the session is writable.
        ApplyCommand = new RelayCommand(ApplyChanges, () => HasItems && !_session.IsReadOnly);
    }

    public void Open()
    {
        IsOpen = true;
        // Reapplies the current preset so the list is rescanned against the session's current
        // contents each time the drawer opens.
        SelectPreset(_activePreset);
    }

    public void Close() => IsOpen = false;

    public void Toggle()
    {
        if (IsOpen) Close();
        else Open();
    }

    public void SelectPreset(string? presetKey)
    {
        // A null or blank key falls back to the PVC preset key; any other string is kept as given.
        ActivePreset = string.IsNullOrWhiteSpace(presetKey) ? "pvc_pvclh" : presetKey!;
        ScanAndLoad();
    }

    public void ScanAndLoad()
    {
        // Because the list is cleared first, every early return below leaves it empty and HasItems
        // false.
        Items.Clear();

        string source = "";
        string target = "";
        // Stays null on the custom path, so no per-item overrides reach the mapping step.
        IReadOnlyDictionary<string, string>? overrides = null;

        // If ActivePreset matches none of the four keys, no branch runs and the scan goes ahead
        // with an empty source and target.
        if (IsPvcSelected)
        {
            // A preset saved in the store under this id wins; if there is none, the factory preset
            // with the same id is used.
            var preset = _presetStore.GetAllPresets().FirstOrDefault(x => x.Id == "factory_pvc_to_pvclh") 
                ?? FamilyConversionPresetStore.GetFactoryPresets().First(x => x.Id == "factory_pvc_to_pvclh");
            source = preset.SourcePrefix;
            target = preset.TargetPrefix;
            overrides = preset.ItemOverrides;
        }
        else if (IsMagicSelected)
        {
            var preset = _presetStore.GetAllPresets().FirstOrDefault(x => x.Id == "factory_magic_to_matix")
                ?? FamilyConversionPresetStore.GetFactoryPresets().First(x => x.Id == "factory_magic_to_matix");
            source = preset.SourcePrefix;
            target = preset.TargetPrefix;
            overrides = preset.ItemOverrides;
        }
        else if (IsEvaSelected)
        {
            var preset = _presetStore.GetAllPresets().FirstOrDefault(x => x.Id == "factory_eva_to_h07z1k")
                ?? FamilyConversionPresetStore.GetFactoryPresets().First(x => x.Id == "factory_eva_to_h07z1k");
            source = preset.SourcePrefix;
            target = preset.TargetPrefix;
            overrides = preset.ItemOverrides;
        }
        else if (IsCustomSelected)
        {
            // Custom text is trimmed. A blank source stops the scan before the batch service is
            // called, but a blank target is accepted.
            source = _customSourceText.Trim();
            target = _customTargetText.Trim();
            if (string.IsNullOrWhiteSpace(source))
            {
                ItemsBadgeText = "Ingresa el texto a buscar";
                OnPropertyChanged(nameof(HasItems));
                return;
            }
        }

        // 1. Scan materials
        var mappings = _batchService.ScanMatchingMaterials(_session, source);
        if (mappings.Count == 0)
        {
            ItemsBadgeText = "Sin materiales coincidentes";
            OnPropertyChanged(nameof(HasItems));
            return;
        }

        // 2. Map with price bank resolution and overrides
        // The registered bank follows the configured path; the default store is only the fallback
        // when no host is running.
        IPriceBankStore bankStore = WpfAppHost.Current?.Services.PriceBankStore ?? new MileTo.Infrastructure.PriceBankStore();
        // Called for its effect on the mappings list, which the loop below reads again. The
        // preset's overrides go in as explicitOverrides, and the project's ValorUfClp goes in
        // alongside the bank store.
        _batchService.AutoMapWithPriceBank(
            mappings,
            source,
            target,
            bankStore,
            _session.ProjectInfo.ValorUfClp,
            explicitOverrides: overrides,
            session: _session);

        foreach (var mapping in mappings)
        {
            string detail;
            // Rows in the 'Cubicación SC' category report a circuit count; all other rows use the
            // generic wording. N1 keeps one decimal, so a total of 12.34 shows as 12.3 in the
            // current culture's format.
            if (mapping.SourceCategoria == "Cubicación SC")
            {
                detail = $"Detectado en {mapping.OccurrencesCount} circuitos • {mapping.CantidadTotal:N1} {mapping.SourceUnidad} totales";
            }
            else
            {
                detail = $"Detectado en cubicación de partidas • {mapping.CantidadTotal:N1} {mapping.SourceUnidad} totales";
            }
            
            // The displayed target falls back from the description to the target code, then to the
            // raw target prefix.
            string targetDesc = !string.IsNullOrWhiteSpace(mapping.TargetDescripcion) ? mapping.TargetDescripcion : (!string.IsNullOrWhiteSpace(mapping.TargetCodigo) ? mapping.TargetCodigo : target);

            Items.Add(new CambioLineaItemUi
            {
                IsSelected = true,
                SourceCode = mapping.SourceCodigo,
                SourceDescription = !string.IsNullOrWhiteSpace(mapping.SourceDescripcion) ? mapping.SourceDescripcion : mapping.SourceCodigo,
                TargetCode = mapping.TargetCodigo,
                TargetDescription = targetDesc,
                Detail = detail,
                CantidadTotal = mapping.CantidadTotal,
                Occurrences = mapping.OccurrencesCount,
                Status = "Listo"
            });
        }

        // Spanish plural endings: a count of 1 gives '1 material detectado', and 3 gives '3
        // materiales detectados'.
        ItemsBadgeText = $"{Items.Count} material{(Items.Count == 1 ? "" : "es")} detectado{(Items.Count == 1 ? "" : "s")}";
        OnPropertyChanged(nameof(HasItems));
    }

    public void ApplyChanges()
    {
        // Repeats the command's guard, because ApplyChanges is public and can be called without
        // going through the command.
        if (_session.IsReadOnly)
        {
            ModuleFeedback.NotifyReadOnly("Cambio de línea", _session.ReadOnlyReason);
            return;
        }

        var selectedItems = Items.Where(i => i.IsSelected).ToList();
        // With nothing ticked, nothing is sent and the drawer stays open.
        if (selectedItems.Count == 0) return;

        // New mappings are built from the row text only. The quantities and occurrence counts
        // shown in the list are not carried over, and NuevoPrecioClp is set to zero.
        var mappings = selectedItems.Select(i => new FamilyItemMapping
        {
            IsSelected = true,
            SourceCodigo = i.SourceCode,
            SourceDescripcion = i.SourceDescription,
            TargetCodigo = i.TargetCode,
            TargetDescripcion = i.TargetDescription,
            NuevoPrecioClp = 0m
        }).ToList();

        var result = _batchService.ExecuteReplacement(
            _session,
            (s, desc) => _undo.PushUndoPoint(s, desc),
            mappings);

        // Runs after the replacement returns: the drawer closes, the parent view reloads, and the
        // status line reports ItemsReemplazados from the result.
        Close();
        _vm.Refresh();
        _vm.SetStatusMessage($"Línea actualizada con éxito: {result.ItemsReemplazados} materiales modificados en el proyecto (Deshacer con Ctrl+Z).");
    }
}
