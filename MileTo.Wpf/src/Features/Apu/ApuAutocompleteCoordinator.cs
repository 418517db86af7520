/*
 * Drives the autocomplete popup for APU resource rows. Each query goes through SearchAsync, which
 * cancels the previous search and asks the engine for suggestions. Unless a newer search or a hide
 * has cancelled it, it publishes a fresh Results collection with the first item preselected and
 * sets a status line. Setting Visible to false cancels the pending search through the same token
 * source. ApplySuggestion records an undo point, copies a chosen suggestion into a row, refreshes
 * the row and notifies the caller through a callback.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading;
using System.Threading.Tasks;
using MileTo.Wpf.Infrastructure;

namespace MileTo.Wpf.Features.Apu;

public sealed class ApuAutocompleteCoordinator : ViewModelBase
{
    private readonly ApuAutocompleteEngine autocompleteEngine;
    
    private bool visible;
    public bool Visible { 
        get => visible; 
        // The cancel runs only when SetProperty reports a change and the new value is false, so a
        // search still running when the popup closes cannot publish results afterwards.
        set {
            if (SetProperty(ref visible, value))
            {
                if (!value)
                {
                    cts?.Cancel();
                }
            }
        }
    }
    
    /// <summary>
    /// Each search replaces the whole collection rather than mutating it, so bindings receive one
    /// change per search.
    /// </summary>
    private ObservableCollection<ApuAutocompleteSuggestionVm> results = new();
    public ObservableCollection<ApuAutocompleteSuggestionVm> Results { 
        get => results; 
        set => SetProperty(ref results, value); 
    }

    private ApuAutocompleteSuggestionVm? selectedItem;
    public ApuAutocompleteSuggestionVm? SelectedItem { 
        get => selectedItem; 
        set => SetProperty(ref selectedItem, value); 
    }

    private string statusText = "";
    public string StatusText { 
        get => statusText; 
        set => SetProperty(ref statusText, value); 
    }
    
    /// <summary>
    /// This property is computed, so nothing raises its change automatically; SearchAsync raises it
    /// by hand once Results has been replaced.
    /// </summary>
    public ApuAutocompleteSuggestionVm? FirstItem => Results.Count > 0 ? Results[0] : null;

    /// <summary>
    /// Shared by SearchAsync and the Visible setter; it holds the source for the latest search
    /// only.
    /// </summary>
    private CancellationTokenSource? cts;

    public ApuAutocompleteCoordinator(ApuAutocompleteEngine autocompleteEngine)
    {
        this.autocompleteEngine = autocompleteEngine;
    }

    public async Task SearchAsync(string query)
    {
        cts?.Cancel();
        cts?.Dispose();
        cts = new CancellationTokenSource();
        var ct = cts.Token;

        // A query under two trimmed characters, such as " a ", clears and hides the popup without
        // calling the engine.
        if (string.IsNullOrWhiteSpace(query) || query.Trim().Length < 2)
        {
            Visible = false;
            Results = new();
            SelectedItem = null;
            return;
        }

        try
        {
            var list = await autocompleteEngine.SearchAsync(query, ct);
            // Checked after the await because a newer keystroke may have cancelled this token
            // while the engine ran; stale results are then dropped.
            if (!ct.IsCancellationRequested)
            {
                Results = new ObservableCollection<ApuAutocompleteSuggestionVm>(list);
                SelectedItem = FirstItem;
                // An empty result hides the popup but still sets the "no matches" status text.
                Visible = list.Count > 0;
                StatusText = list.Count > 0
                    ? $"{list.Count} sugerencias · ↑↓ navegar · Enter o Tab insertar"
                    : "Sin coincidencias";
                OnPropertyChanged(nameof(FirstItem));
            }
        }
        catch (OperationCanceledException)
        {
            // cancelada por nuevo tecleo — ignorar
        }
    }

    public void ApplySuggestion(ApuRecursoVm? row, ApuAutocompleteSuggestionVm suggestion,
        BudgetProjectSession session, WpfUndoService undo, Action onRowEdited, bool canEdit)
    {
        // Returns before the undo point is pushed, so a rejected call leaves no empty undo entry.
        if (row == null || suggestion == null || !canEdit) return;

        undo.PushUndoPoint(session, "Aplicar insumo " + suggestion.Codigo);
        row.CodigoMaterial = suggestion.Codigo;
        row.Descripcion    = suggestion.Descripcion;
        row.Unidad         = string.IsNullOrWhiteSpace(suggestion.Unidad) ? "un" : suggestion.Unidad;
        row.PrecioUf       = suggestion.MatClp;
        row.Tipo           = ApuTipoRecurso.Material;
        row.FuentePrecio   = suggestion.SourceBadge;

        if (!string.IsNullOrWhiteSpace(suggestion.Proveedor))
            row.Nota = suggestion.Proveedor;
        // A non-positive Rendimiento becomes 1; an existing positive value is kept.
        if (row.Rendimiento <= 0)
            row.Rendimiento = 1m;

        // Derived values are refreshed before onRowEdited runs, so the callback sees the updated
        // row.
        row.RefreshCalculated();
        onRowEdited();
    }
}

public sealed class ApuAutocompleteSuggestionVm
{
    /// <summary>
    /// Null strings become empty, a blank unit becomes "un" and a null badge becomes "BANCO"; an
    /// empty badge stays empty.
    /// </summary>
    public ApuAutocompleteSuggestionVm(
        string codigo, string descripcion, string unidad,
        decimal matClp, decimal matUf,
        string proveedor, string matchReason, string sourceBadge,
        bool muestraUf = true)
    {
        Codigo     = codigo ?? "";
        Descripcion = descripcion ?? "";
        Unidad     = string.IsNullOrWhiteSpace(unidad) ? "un" : unidad;
        MatClp     = matClp;
        MatUf      = matUf;
        Proveedor  = proveedor ?? "";
        MatchReason = matchReason ?? "";
        SourceBadge = sourceBadge ?? "BANCO";
        MuestraUf  = muestraUf;
    }

    public string Codigo { get; }
    public string Descripcion { get; }
    public string Unidad { get; }
    public decimal MatClp { get; }
    public decimal MatUf { get; }
    public string Proveedor { get; }
    public string MatchReason { get; }
    public string SourceBadge { get; }
    public bool MuestraUf { get; }

    public bool HasProveedor => !string.IsNullOrWhiteSpace(Proveedor);
    /// <summary>
    /// MatClp 12500 shows as "$ 12,500" in the current culture; MatClp 0 with MatUf 0.5 shows "—";
    /// both zero show "$ 0".
    /// </summary>
    public string MatClpDisplay => MatClp > 0 ? $"$ {MatClp:N0}" : (MatUf > 0 ? "—" : "$ 0");
    public string MatUfDisplay => $"{MatUf:N3} UF";
}
