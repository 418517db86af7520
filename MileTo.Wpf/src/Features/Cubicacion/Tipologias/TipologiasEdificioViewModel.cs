using System.Collections.ObjectModel;
using System.Windows.Input;
using MileTo.Wpf.Infrastructure;

namespace MileTo.Wpf.Features.Cubicacion.Tipologias;

public sealed class TipologiasEdificioViewModel : ViewModelBase
{
    private TipologiaVm? selectedTipologia;
    private TipologiaRecursoItemVm? selectedItem;
    private int selectedTab;
    /// <summary>
    /// CLP value of one UF, used to convert the CLP total; the constructor substitutes
    /// PriceConversion.DefaultValorUfClp when the argument is zero or negative.
    /// </summary>
    private readonly decimal valorUf;

    public ObservableCollection<TipologiaVm> Tipologias { get; } = [];
    public ObservableCollection<DistribucionPisoVm> Distribucion { get; } = [];
    public ObservableCollection<MaterialConsolidadoTipologiaDto> Consolidados { get; } = [];

    public TipologiaVm? SelectedTipologia
    {
        get => selectedTipologia;
        set
        {
            if (SetProperty(ref selectedTipologia, value))
            {
                OnPropertyChanged(nameof(HasSelectedTipologia));
            }
        }
    }

    public bool HasSelectedTipologia => SelectedTipologia is not null;

    public TipologiaRecursoItemVm? SelectedItem
    {
        get => selectedItem;
        set => SetProperty(ref selectedItem, value);
    }

    public int SelectedTab
    {
        get => selectedTab;
        set
        {
            // Tab index 2 triggers a rebuild of the consolidated rows only when the index actually
            // changes, so assigning 2 while already on that tab does nothing.
            if (SetProperty(ref selectedTab, value) && value == 2)
            {
                RecalcularConsolidado();
            }
        }
    }

    /// <summary>
    /// Negative department counts are clamped, so a row holding -3 adds 0 to the total instead of
    /// lowering it.
    /// </summary>
    public int TotalDepartamentos => Distribucion.Sum(d => Math.Max(0, d.CantidadDeptos));
    public int TotalTipologiasCount => Tipologias.Count;
    public decimal TotalMaterialesClp => Consolidados.Sum(c => c.TotalMatClp);
    public decimal TotalManoObraClp => Consolidados.Sum(c => c.TotalMoClp);
    public decimal TotalCostoClp => TotalMaterialesClp + TotalManoObraClp;
    /// <summary>
    /// The guard avoids division by zero; 3,850,000 CLP at 38,500 CLP per UF gives 100.000 UF,
    /// rounded to three decimals.
    /// </summary>
    public decimal TotalCostoUf => valorUf <= 0m ? 0m : Math.Round(TotalCostoClp / valorUf, 3);

    public ICommand AgregarTipologiaCommand { get; }
    public ICommand EliminarTipologiaCommand { get; }
    public ICommand AgregarInsumoCommand { get; }
    public ICommand EliminarInsumoCommand { get; }
    public ICommand GenerarPisosCommand { get; }
    public ICommand RecalcularCommand { get; }

    public TipologiasEdificioViewModel(TipologiasEdificioData? initialData, decimal valorUfClp = 38_500m)
    {
        valorUf = valorUfClp > 0m ? valorUfClp : PriceConversion.DefaultValorUfClp;
        TipologiasEdificioData data = initialData ?? TipologiasEdificioData.Default();

        foreach (TipologiaDefinicion def in data.Tipologias ?? [])
        {
            Tipologias.Add(new TipologiaVm(def));
        }

        // Maps each typology id to its "Codigo - Nombre" label; ToDictionary throws if two
        // typologies share an id.
        var dict = Tipologias.ToDictionary(t => t.Id, t => $"{t.Codigo} - {t.Nombre}");
        foreach (TipologiaDistribucionPiso piso in data.Distribucion ?? [])
        {
            // A distribution row that points at an id with no typology gets the generic label
            // "Tipología" instead of failing.
            dict.TryGetValue(piso.TipologiaId, out string? nombre);
            Distribucion.Add(new DistribucionPisoVm(piso, nombre ?? "Tipología"));
        }

        if (Tipologias.Count > 0)
        {
            SelectedTipologia = Tipologias[0];
        }

        AgregarTipologiaCommand = new RelayCommand(AgregarTipologia);
        // Delete and add-item are enabled only while a typology is selected; the handlers still
        // re-check for null.
        EliminarTipologiaCommand = new RelayCommand(EliminarTipologia, () => HasSelectedTipologia);
        AgregarInsumoCommand = new RelayCommand(AgregarInsumo, () => HasSelectedTipologia);
        EliminarInsumoCommand = new RelayCommand(EliminarInsumo, () => SelectedItem is not null);
        GenerarPisosCommand = new RelayCommand(GenerarPisosDefault);
        RecalcularCommand = new RelayCommand(RecalcularConsolidado);

        // Fills the consolidated rows once so the totals are correct before any tab switch.
        RecalcularConsolidado();
    }

    private void AgregarTipologia()
    {
        // The letter comes from the current count, not from existing codes: with two typologies n
        // is 3 and the new code is TIPO-C.
        int n = Tipologias.Count + 1;
        var tipo = new TipologiaDefinicion
        {
            Codigo = $"TIPO-{(char)('A' + n - 1)}",
            Nombre = $"Departamento Tipo {(char)('A' + n - 1)}",
            SuperficieM2 = 50m,
            Items =
            {
                new TipologiaRecursoItem { Codigo="LUM-01", Descripcion="Centro de Alumbrado", Unidad="un", Categoria="Artefactos", CantidadPorDepto=10m, MatClp=4500m, MoClp=2500m },
                new TipologiaRecursoItem { Codigo="ENC-01", Descripcion="Enchufe Doble 10A", Unidad="un", Categoria="Artefactos", CantidadPorDepto=14m, MatClp=3200m, MoClp=1800m },
                new TipologiaRecursoItem { Codigo="TAB-01", Descripcion="Tablero TDA Domiciliario", Unidad="un", Categoria="Tableros", CantidadPorDepto=1m, MatClp=85000m, MoClp=35000m },
                new TipologiaRecursoItem { Codigo="CON-01", Descripcion="Conductor EVA 2.5 mm2", Unidad="m", Categoria="Conductores", CantidadPorDepto=150m, MatClp=420m, MoClp=280m }
            }
        };
        var vm = new TipologiaVm(tipo);
        Tipologias.Add(vm);
        SelectedTipologia = vm;
        OnPropertyChanged(nameof(TotalTipologiasCount));
    }

    private void EliminarTipologia()
    {
        if (SelectedTipologia is null) return;
        // The id is captured before removal so the distribution rows that referenced this typology
        // can be dropped as well.
        string id = SelectedTipologia.Id;
        Tipologias.Remove(SelectedTipologia);

        // ToList snapshots the matches first, since removing from Distribucion while enumerating
        // the Where query would throw.
        var toRemove = Distribucion.Where(d => d.TipologiaId == id).ToList();
        foreach (var d in toRemove)
        {
            Distribucion.Remove(d);
        }

        // Falls back to the first remaining typology, or null when none remain, which disables the
        // typology-dependent commands.
        SelectedTipologia = Tipologias.FirstOrDefault();
        OnPropertyChanged(nameof(TotalTipologiasCount));
        OnPropertyChanged(nameof(TotalDepartamentos));
        RecalcularConsolidado();
    }

    private void AgregarInsumo()
    {
        if (SelectedTipologia is null) return;
        var item = new TipologiaRecursoItemVm(new TipologiaRecursoItem
        {
            Descripcion = "Nuevo punto / recurso",
            Unidad = "un",
            Categoria = "Materiales",
            CantidadPorDepto = 1m
        });
        SelectedTipologia.Items.Add(item);
        SelectedItem = item;
        // Item totals live on the typology view model, which has to be told after its item list
        // changes.
        SelectedTipologia.NotifyTotalsChanged();
    }

    private void EliminarInsumo()
    {
        if (SelectedTipologia is null || SelectedItem is null) return;
        SelectedTipologia.Items.Remove(SelectedItem);
        // Selection moves to the first remaining item, not a neighbour, or to null when the list
        // is empty.
        SelectedItem = SelectedTipologia.Items.FirstOrDefault();
        SelectedTipologia.NotifyTotalsChanged();
    }

    public void GenerarPisosDefault()
    {
        // Returns before clearing when there are no typologies, so existing rows survive.
        // Otherwise it replaces everything with 15 floors: each floor gets 4 departments of the
        // first typology and, if a second exists, 2 of it. With two typologies that is 30 rows and
        // 90 departments.
        if (Tipologias.Count == 0) return;
        Distribucion.Clear();
        var tA = Tipologias[0];
        var tB = Tipologias.Count > 1 ? Tipologias[1] : null;

        for (int p = 1; p <= 15; p++)
        {
            Distribucion.Add(new DistribucionPisoVm(new TipologiaDistribucionPiso
            {
                ZonaId = $"piso-{p}",
                ZonaNombre = $"Piso {p}",
                TipologiaId = tA.Id,
                CantidadDeptos = 4
            }, $"{tA.Codigo} - {tA.Nombre}"));

            if (tB is not null)
            {
                Distribucion.Add(new DistribucionPisoVm(new TipologiaDistribucionPiso
                {
                    ZonaId = $"piso-{p}",
                    ZonaNombre = $"Piso {p}",
                    TipologiaId = tB.Id,
                    CantidadDeptos = 2
                }, $"{tB.Codigo} - {tB.Nombre}"));
            }
        }

        OnPropertyChanged(nameof(TotalDepartamentos));
        RecalcularConsolidado();
    }

    public void RecalcularConsolidado()
    {
        // Cleared and refilled in place because the property is get-only and bindings hold this
        // collection instance.
        Consolidados.Clear();
        var data = ToDomain();
        foreach (var row in TipologiasEngine.CalcularConsolidadoMateriales(data))
        {
            Consolidados.Add(row);
        }
        // The totals have no backing fields, so these notifications are how bindings learn that
        // they changed.
        OnPropertyChanged(nameof(TotalDepartamentos));
        OnPropertyChanged(nameof(TotalMaterialesClp));
        OnPropertyChanged(nameof(TotalManoObraClp));
        OnPropertyChanged(nameof(TotalCostoClp));
        OnPropertyChanged(nameof(TotalCostoUf));
    }

    /// <summary>
    /// Builds fresh lists from the row view models; serves both as the dialog result and as the
    /// consolidation engine's input.
    /// </summary>
    public TipologiasEdificioData ToDomain() => new()
    {
        Tipologias = Tipologias.Select(t => t.ToDomain()).ToList(),
        Distribucion = Distribucion.Select(d => d.ToDomain()).ToList()
    };
}
