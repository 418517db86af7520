/*
 * Estimates travel and subsistence costs for a work crew split into direct and indirect staff,
 * covering fares, meals, housing and a percentage for incidentals. Input setters clamp their value
 * and, when it changes, call Recalc, which rebuilds the cost lines in Lineas, the filtered
 * ResultItems and every summary label from scratch. Head counts, months and the UF value arrive
 * through the constructor and later through ApplyMoSnapshot, while the sync command only forwards
 * to a host-assigned callback. The suppressRecalc flag lets ApplyMoSnapshot and LoadDemo set many
 * inputs and recalculate once at the end. Relocated head counts follow the totals until the user
 * edits them, as tracked by the two custom flags.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using MileTo.Wpf.Infrastructure;

namespace MileTo.Wpf.Features.Costo;

public sealed class ViaticosProfesionalViewModel : ViewModelBase
{
    /// <summary>
    /// Holds one of "pasajes", "alim", "arriendo" or "resumen"; the IsTab flags compare against
    /// these exact strings.
    /// </summary>
    private string selectedTab = "pasajes";

    /// <summary>
    /// When off, UseDir and UseInd remove the direct or indirect group from every cost block in
    /// Recalc.
    /// </summary>
    private bool useDir = true;
    private bool useInd = true;
    private string zona = "regional";
    private decimal dotDir;
    private decimal dotInd;
    private decimal persTrasladadaDir;

    /// <summary>Cuando es false, sigue DotDir (evita override manual en cada sync MO).</summary>
    private bool persTrasladadaDirCustom;
    /// <summary>
    /// Works like the direct pair: persTrasladadaIndCustom decides whether DotInd changes overwrite
    /// this count.
    /// </summary>
    private decimal persTrasladadaInd;
    private bool persTrasladadaIndCustom;
    private decimal meses = 12;
    private decimal diasMes = 20;
    /// <summary>
    /// Percentage applied to the relocated direct head count in Recalc, so 70 scales 10 people to
    /// 7.
    /// </summary>
    private decimal factorPct = 70;
    /// <summary>
    /// While true, Recalc returns at once, so a batch of property sets produces a single
    /// recalculation when the flag is cleared.
    /// </summary>
    private bool suppressRecalc;
    /// <summary>
    /// Percentage of working days that count for daily costs; 100 counts every day of Meses ×
    /// DiasMes.
    /// </summary>
    private decimal reglaDiaPct = 100;

    private bool inclPasDir = true;
    private bool inclPasInd = true;
    /// <summary>
    /// Recalc treats any value other than "turno" as the daily mode.
    /// </summary>
    private string modoPasajesDir = "diario"; // diario|turno
    private decimal tarifaPasDir = 20000;
    private decimal viajesMesDir = 2;
    private decimal tarifaViajeDir = 95000;
    private bool inclMovilLocalDir;
    private decimal tarifaMovilLocalDir = 4000;
    private bool inclTransferAeropuerto;
    private decimal tarifaTransferAeropuerto = 10000;
    private decimal viajesMesInd = 2;
    private decimal tarifaPasInd = 80000;

    private decimal valorUf;
    private bool empresaProveAlim;
    private decimal vDesayuno = 3500;
    private decimal vAlmuerzo = 7500;
    private decimal vCena = 6500;
    private bool mealDes = true;
    private bool mealAlm = true;
    private bool mealCen = true;
    private bool alimDir = true;
    private bool alimInd = true;
    private decimal diasVisitaInd = 8;
    private bool alimSoloTrasladados = true;
    private bool inclColacionLocal;
    private decimal tarifaColacionLocal = 7500;

    private bool inclArriendo;
    /// <summary>
    /// Recalc treats any value other than "noche" or "campamento" as the monthly mode.
    /// </summary>
    private string modalidadArriendo = "mes"; // mes|noche|campamento
    private decimal tarifaArr = 450000;
    private decimal cuposArr;
    private decimal mesesArr = 12;
    private bool inclArriendoInd;
    private decimal cuposArrInd = 1;
    private decimal tarifaArrInd = 550000;
    private decimal personasPorCasa = 4;
    private decimal gastoServiciosCasa;

    private bool inclOtros = true;
    private decimal pctOtros = 5;

    private string eqPasajes = "—";
    private string eqAlim = "—";
    private string eqArr = "—";
    private string subPasajesLabel = "$ 0";
    private string subAlimLabel = "$ 0";
    private string subArrLabel = "$ 0";
    private string kpiPasajes = "$ 0";
    private string kpiAlim = "$ 0";
    private string kpiArriendo = "$ 0";
    private string kpiOtros = "$ 0";
    private string kpiTotal = "$ 0";
    private string kpiPersonalTrasladado = "0 pers.";
    private string kpiPersonalLocal = "0 pers.";
    private string footTotalLabel = "$ 0";
    private string footUfLabel = "0,00 UF";
    /// <summary>
    /// Fixed at construction; when false, FootUfLabel is left empty.
    /// </summary>
    private readonly bool muestraEquivalenciaUf;
    private string badgeAlim = "Viático de comida";
    private string badgeArr = "Según zona";
    private bool badgeAlimIsOff;
    private bool badgeArrIsOn;
    private string hintArriendo = "CLP / mes-inmueble";

    /// <summary>
    /// Emptied and refilled on every Recalc, including zero-value lines that are marked inactive.
    /// </summary>
    public ObservableCollection<ViaticosLineaVm> Lineas { get; } = new();

    /// <summary>
    /// Only the active lines with a positive total, rounded for export; it is replaced as a whole
    /// on each Recalc.
    /// </summary>
    public IReadOnlyList<GastoOperacionalItemRow> ResultItems { get; private set; } =
        Array.Empty<GastoOperacionalItemRow>();

    public ViaticosProfesionalViewModel(
        decimal valorUfClp,
        decimal picoDirecta,
        decimal rolesIndirectos,
        int mesesObra,
        bool ocultarEquivalenciaUf = false)
    {
        // Fields are assigned directly here, bypassing the setters, so no recalculation happens
        // until the explicit call at the end.
        muestraEquivalenciaUf = !ocultarEquivalenciaUf;
        // A non-positive UF value falls back to the shared default so the UF division in Recalc
        // has a usable divisor.
        valorUf = valorUfClp > 0 ? valorUfClp : PriceConversion.DefaultValorUfClp;
        dotDir = Math.Max(0, picoDirecta);
        // All staff start as relocated, and the custom flags stay false, so later DotDir and
        // DotInd changes keep these counts in step.
        persTrasladadaDir = dotDir;
        dotInd = Math.Max(0, rolesIndirectos);
        persTrasladadaInd = dotInd;
        // A non-positive duration falls back to 12 months; the housing months start equal to it.
        meses = mesesObra > 0 ? mesesObra : 12;
        mesesArr = meses;

        SyncFromMoCommand = new RelayCommand(SyncFromMoInternal);
        LoadDemoCommand = new RelayCommand(LoadDemo);
        SelectTabCommand = new RelayCommand<string>(SelectTab!);
        ToggleChipDirCommand = new RelayCommand(() => UseDir = !UseDir);
        ToggleChipIndCommand = new RelayCommand(() => UseInd = !UseInd);
        ToggleMealDesCommand = new RelayCommand(() => MealDes = !MealDes);
        ToggleMealAlmCommand = new RelayCommand(() => MealAlm = !MealAlm);
        ToggleMealCenCommand = new RelayCommand(() => MealCen = !MealCen);
        // Populates the lines and labels once so the view shows totals before any input changes.
        Recalc();
    }

    public ICommand SyncFromMoCommand { get; }
    public ICommand LoadDemoCommand { get; }
    public ICommand SelectTabCommand { get; }
    public ICommand ToggleChipDirCommand { get; }
    public ICommand ToggleChipIndCommand { get; }
    public ICommand ToggleMealDesCommand { get; }
    public ICommand ToggleMealAlmCommand { get; }
    public ICommand ToggleMealCenCommand { get; }

    /// <summary>
    /// Invoked by SyncFromMoCommand; when nothing is assigned, the command does nothing.
    /// </summary>
    public Action? SyncFromMoRequested { get; set; }

    public bool IsTabPasajes => selectedTab == "pasajes";
    public bool IsTabAlim => selectedTab == "alim";
    public bool IsTabArriendo => selectedTab == "arriendo";
    public bool IsTabResumen => selectedTab == "resumen";
    public bool IsNotTabResumen => selectedTab != "resumen";

    /// <summary>
    /// The chip toggle commands flip these, so each press triggers a Recalc.
    /// </summary>
    public bool UseDir { get => useDir; set { if (SetProperty(ref useDir, value)) Recalc(); } }
    public bool UseInd { get => useInd; set { if (SetProperty(ref useInd, value)) Recalc(); } }

    public string Zona
    {
        get => zona;
        set
        {
            // A null value becomes "regional", and nothing happens when the zone is unchanged.
            if (!SetProperty(ref zona, value ?? "regional")) return;
            // Setting InclArriendo here runs its own Recalc if it changes, before the one at the
            // end; zones other than "remoto" and "local" leave housing as it is.
            if (zona == "remoto") InclArriendo = true;
            if (zona == "local") InclArriendo = false;
            Recalc();
        }
    }

    public decimal DotDir
    {
        get => dotDir;
        set
        {
            // Negative counts are clamped to 0 before comparing.
            var smart = Math.Max(0, value);
            if (SetProperty(ref dotDir, smart))
            {
                // The relocated count follows the head count unless the user set it, and a custom
                // value is capped when the total drops below it. Example: custom 10 with DotDir
                // changed to 6 gives 6 relocated, and the custom flag stays set.
                if (!persTrasladadaDirCustom || persTrasladadaDir > dotDir)
                {
                    persTrasladadaDir = dotDir;
                    // The field was written directly, so its change notification has to be raised
                    // by hand.
                    OnPropertyChanged(nameof(PersTrasladadaDir));
                }
                OnPropertyChanged(nameof(PersLocalDir));
                OnPropertyChanged(nameof(PersLocalDirPct));
                OnPropertyChanged(nameof(PersTrasladadaDirPct));
                OnPropertyChanged(nameof(DotacionSummary));
                Recalc();
            }
        }
    }

    public decimal PersTrasladadaDir
    {
        get => persTrasladadaDir;
        set
        {
            // The flag is set before the comparison, so even re-entering the same value stops
            // DotDir from overwriting it later.
            persTrasladadaDirCustom = true;
            // Values above DotDir are accepted; PersLocalDir then floors at 0. Example: DotDir 5
            // with 8 relocated gives 0 local and 160% relocated.
            if (SetProperty(ref persTrasladadaDir, Math.Max(0, value)))
            {
                OnPropertyChanged(nameof(PersLocalDir));
                OnPropertyChanged(nameof(PersLocalDirPct));
                OnPropertyChanged(nameof(PersTrasladadaDirPct));
                OnPropertyChanged(nameof(DotacionSummary));
                Recalc();
            }
        }
    }

    /// <summary>
    /// Local direct staff is whatever part of the head count is not relocated, never negative.
    /// </summary>
    public decimal PersLocalDir => Math.Max(0, DotDir - PersTrasladadaDir);

    /// <summary>
    /// A head count of 0 returns 0% instead of dividing by zero. Example: 24 local of 32 gives
    /// 75.0.
    /// </summary>
    public decimal PersLocalDirPct =>
        DotDir > 0 ? Math.Round(PersLocalDir / DotDir * 100m, 1) : 0m;

    public decimal PersTrasladadaDirPct =>
        DotDir > 0 ? Math.Round(PersTrasladadaDir / DotDir * 100m, 1) : 0m;

    public string DotacionSummary =>
        $"{PersTrasladadaDir:N0} trasladados ({PersTrasladadaDirPct:N0}%) · {PersLocalDir:N0} locales ({PersLocalDirPct:N0}%)";

    public decimal DotInd
    {
        get => dotInd;
        set
        {
            var smart = Math.Max(0, value);
            if (SetProperty(ref dotInd, smart))
            {
                // Same rule as DotDir: follow the total unless customised, and cap a custom count
                // that exceeds the new total.
                if (!persTrasladadaIndCustom || persTrasladadaInd > dotInd)
                {
                    persTrasladadaInd = dotInd;
                    OnPropertyChanged(nameof(PersTrasladadaInd));
                }
                OnPropertyChanged(nameof(PersLocalInd));
                OnPropertyChanged(nameof(DotacionIndSummary));
                Recalc();
            }
        }
    }

    public decimal PersTrasladadaInd
    {
        get => persTrasladadaInd;
        set
        {
            // Marks the indirect count as user-set, as PersTrasladadaDir does for the direct
            // count.
            persTrasladadaIndCustom = true;
            if (SetProperty(ref persTrasladadaInd, Math.Max(0, value)))
            {
                OnPropertyChanged(nameof(PersLocalInd));
                OnPropertyChanged(nameof(DotacionIndSummary));
                Recalc();
            }
        }
    }

    public decimal PersLocalInd => Math.Max(0, DotInd - PersTrasladadaInd);

    public string DotacionIndSummary =>
        $"{PersTrasladadaInd:N0} trasladados · {PersLocalInd:N0} locales";

    public decimal Meses { get => meses; set { if (SetProperty(ref meses, Math.Max(0, value))) Recalc(); } }
    public decimal DiasMes { get => diasMes; set { if (SetProperty(ref diasMes, Math.Max(0, value))) Recalc(); } }
    public decimal FactorPct { get => factorPct; set { if (SetProperty(ref factorPct, Math.Max(0, value))) Recalc(); } }
    /// <summary>
    /// Clamped to at least 1, unlike the other inputs that floor at 0, and Recalc applies the same
    /// floor again.
    /// </summary>
    public decimal ValorUf { get => valorUf; set { if (SetProperty(ref valorUf, Math.Max(1, value))) Recalc(); } }

    public decimal ReglaDiaPct
    {
        get => reglaDiaPct;
        set
        {
            if (SetProperty(ref reglaDiaPct, Math.Max(0, value)))
            {
                OnPropertyChanged(nameof(ReglaDiaKey));
                Recalc();
            }
        }
    }

    /// <summary>
    /// String view of ReglaDiaPct for key-based bindings; the getter truncates, so 70.5 shows as
    /// "70".
    /// </summary>
    public string ReglaDiaKey
    {
        get => ((int)reglaDiaPct).ToString();
        set
        {
            // Text that decimal.TryParse rejects is ignored, and the previous rule stays in place.
            if (!decimal.TryParse(value, out var p)) return;
            ReglaDiaPct = p;
        }
    }

    public bool InclPasDir { get => inclPasDir; set { if (SetProperty(ref inclPasDir, value)) Recalc(); } }
    public bool InclPasInd { get => inclPasInd; set { if (SetProperty(ref inclPasInd, value)) Recalc(); } }

    public string ModoPasajesDir
    {
        get => modoPasajesDir;
        set
        {
            // A null mode becomes "diario" before the change check.
            if (SetProperty(ref modoPasajesDir, value ?? "diario"))
            {
                OnPropertyChanged(nameof(IsModoPasajesDiario));
                OnPropertyChanged(nameof(IsModoPasajesTurno));
                Recalc();
            }
        }
    }

    /// <summary>
    /// Only "diario" and "turno" light these flags, although Recalc runs the daily branch for any
    /// value other than "turno".
    /// </summary>
    public bool IsModoPasajesDiario => ModoPasajesDir == "diario";
    public bool IsModoPasajesTurno => ModoPasajesDir == "turno";

    public decimal TarifaPasDir { get => tarifaPasDir; set { if (SetProperty(ref tarifaPasDir, Math.Max(0, value))) Recalc(); } }
    public decimal ViajesMesDir { get => viajesMesDir; set { if (SetProperty(ref viajesMesDir, Math.Max(0, value))) Recalc(); } }
    public decimal TarifaViajeDir { get => tarifaViajeDir; set { if (SetProperty(ref tarifaViajeDir, Math.Max(0, value))) Recalc(); } }
    public bool InclMovilLocalDir { get => inclMovilLocalDir; set { if (SetProperty(ref inclMovilLocalDir, value)) Recalc(); } }
    public decimal TarifaMovilLocalDir { get => tarifaMovilLocalDir; set { if (SetProperty(ref tarifaMovilLocalDir, Math.Max(0, value))) Recalc(); } }
    public bool InclTransferAeropuerto { get => inclTransferAeropuerto; set { if (SetProperty(ref inclTransferAeropuerto, value)) Recalc(); } }
    public decimal TarifaTransferAeropuerto { get => tarifaTransferAeropuerto; set { if (SetProperty(ref tarifaTransferAeropuerto, Math.Max(0, value))) Recalc(); } }

    public decimal ViajesMesInd { get => viajesMesInd; set { if (SetProperty(ref viajesMesInd, Math.Max(0, value))) Recalc(); } }
    public decimal TarifaPasInd { get => tarifaPasInd; set { if (SetProperty(ref tarifaPasInd, Math.Max(0, value))) Recalc(); } }

    public bool EmpresaProveAlim { get => empresaProveAlim; set { if (SetProperty(ref empresaProveAlim, value)) Recalc(); } }
    /// <summary>
    /// The meal price and on/off setters also refresh their formatted label, because the label is a
    /// computed property.
    /// </summary>
    public decimal VDesayuno { get => vDesayuno; set { if (SetProperty(ref vDesayuno, Math.Max(0, value))) { OnPropertyChanged(nameof(MealDesLabel)); Recalc(); } } }
    public decimal VAlmuerzo { get => vAlmuerzo; set { if (SetProperty(ref vAlmuerzo, Math.Max(0, value))) { OnPropertyChanged(nameof(MealAlmLabel)); Recalc(); } } }
    public decimal VCena { get => vCena; set { if (SetProperty(ref vCena, Math.Max(0, value))) { OnPropertyChanged(nameof(MealCenLabel)); Recalc(); } } }
    public bool MealDes { get => mealDes; set { if (SetProperty(ref mealDes, value)) { OnPropertyChanged(nameof(MealDesLabel)); Recalc(); } } }
    public bool MealAlm { get => mealAlm; set { if (SetProperty(ref mealAlm, value)) { OnPropertyChanged(nameof(MealAlmLabel)); Recalc(); } } }
    public bool MealCen { get => mealCen; set { if (SetProperty(ref mealCen, value)) { OnPropertyChanged(nameof(MealCenLabel)); Recalc(); } } }
    public bool AlimDir { get => alimDir; set { if (SetProperty(ref alimDir, value)) Recalc(); } }
    public bool AlimInd { get => alimInd; set { if (SetProperty(ref alimInd, value)) Recalc(); } }
    public decimal DiasVisitaInd { get => diasVisitaInd; set { if (SetProperty(ref diasVisitaInd, Math.Max(0, value))) Recalc(); } }
    /// <summary>
    /// Its value is not read anywhere in Recalc.
    /// </summary>
    public bool AlimSoloTrasladados { get => alimSoloTrasladados; set { if (SetProperty(ref alimSoloTrasladados, value)) Recalc(); } }
    public bool InclColacionLocal { get => inclColacionLocal; set { if (SetProperty(ref inclColacionLocal, value)) Recalc(); } }
    public decimal TarifaColacionLocal { get => tarifaColacionLocal; set { if (SetProperty(ref tarifaColacionLocal, Math.Max(0, value))) Recalc(); } }

    public string MealDesLabel => Fmt(VDesayuno);
    public string MealAlmLabel => Fmt(VAlmuerzo);
    public string MealCenLabel => Fmt(VCena);

    public bool InclArriendo { get => inclArriendo; set { if (SetProperty(ref inclArriendo, value)) Recalc(); } }

    public string ModalidadArriendo
    {
        get => modalidadArriendo;
        set
        {
            if (!SetProperty(ref modalidadArriendo, value ?? "mes")) return;
            // A null modality becomes "mes", and the hint text shows the unit the rent tariff is
            // entered in.
            HintArriendo = modalidadArriendo switch
            {
                "noche" => "CLP / noche-persona",
                "campamento" => "CLP / mes global",
                _ => "CLP / mes-inmueble o cupo"
            };
            Recalc();
        }
    }

    public decimal TarifaArr { get => tarifaArr; set { if (SetProperty(ref tarifaArr, Math.Max(0, value))) Recalc(); } }
    public decimal CuposArr { get => cuposArr; set { if (SetProperty(ref cuposArr, Math.Max(0, value))) Recalc(); } }
    public bool InclArriendoInd { get => inclArriendoInd; set { if (SetProperty(ref inclArriendoInd, value)) Recalc(); } }
    public decimal CuposArrInd { get => cuposArrInd; set { if (SetProperty(ref cuposArrInd, Math.Max(0, value))) Recalc(); } }
    public decimal TarifaArrInd { get => tarifaArrInd; set { if (SetProperty(ref tarifaArrInd, Math.Max(0, value))) Recalc(); } }
    /// <summary>
    /// Floored at 1 because Recalc divides the relocated crew by it to estimate houses.
    /// </summary>
    public decimal PersonasPorCasa { get => personasPorCasa; set { if (SetProperty(ref personasPorCasa, Math.Max(1, value))) Recalc(); } }
    public decimal GastoServiciosCasa { get => gastoServiciosCasa; set { if (SetProperty(ref gastoServiciosCasa, Math.Max(0, value))) Recalc(); } }
    public decimal MesesArr { get => mesesArr; set { if (SetProperty(ref mesesArr, Math.Max(0, value))) Recalc(); } }

    public bool InclOtros { get => inclOtros; set { if (SetProperty(ref inclOtros, value)) Recalc(); } }
    public decimal PctOtros { get => pctOtros; set { if (SetProperty(ref pctOtros, Math.Max(0, value))) Recalc(); } }

    /// <summary>
    /// Output labels have private setters and are written only by Recalc.
    /// </summary>
    public string EqPasajes { get => eqPasajes; private set => SetProperty(ref eqPasajes, value); }
    public string EqAlim { get => eqAlim; private set => SetProperty(ref eqAlim, value); }
    public string EqArr { get => eqArr; private set => SetProperty(ref eqArr, value); }
    public string SubPasajesLabel { get => subPasajesLabel; private set => SetProperty(ref subPasajesLabel, value); }
    public string SubAlimLabel { get => subAlimLabel; private set => SetProperty(ref subAlimLabel, value); }
    public string SubArrLabel { get => subArrLabel; private set => SetProperty(ref subArrLabel, value); }
    public string KpiPasajes { get => kpiPasajes; private set => SetProperty(ref kpiPasajes, value); }
    public string KpiAlim { get => kpiAlim; private set => SetProperty(ref kpiAlim, value); }
    public string KpiArriendo { get => kpiArriendo; private set => SetProperty(ref kpiArriendo, value); }
    public string KpiOtros { get => kpiOtros; private set => SetProperty(ref kpiOtros, value); }
    public string KpiTotal { get => kpiTotal; private set => SetProperty(ref kpiTotal, value); }
    public string KpiPersonalTrasladado { get => kpiPersonalTrasladado; private set => SetProperty(ref kpiPersonalTrasladado, value); }
    public string KpiPersonalLocal { get => kpiPersonalLocal; private set => SetProperty(ref kpiPersonalLocal, value); }
    public string FootTotalLabel { get => footTotalLabel; private set => SetProperty(ref footTotalLabel, value); }
    public string FootUfLabel { get => footUfLabel; private set => SetProperty(ref footUfLabel, value); }

    public bool MuestraEquivalenciaUf => muestraEquivalenciaUf;
    public string BadgeAlim { get => badgeAlim; private set => SetProperty(ref badgeAlim, value); }
    public string BadgeArr { get => badgeArr; private set => SetProperty(ref badgeArr, value); }
    public string HintArriendo { get => hintArriendo; private set => SetProperty(ref hintArriendo, value); }
    public bool BadgeAlimIsOff { get => badgeAlimIsOff; private set => SetProperty(ref badgeAlimIsOff, value); }
    public bool BadgeArrIsOn { get => badgeArrIsOn; private set => SetProperty(ref badgeArrIsOn, value); }

    /// <summary>
    /// Resets the relocated counts to the new totals and clears both custom flags, so the user's
    /// overrides are discarded.
    /// </summary>
    public void ApplyMoSnapshot(decimal picoDirecta, decimal rolesIndirectos, int mesesObra, decimal valorUfClp)
    {
        // The property setters below would each call Recalc; the flag defers this to the single
        // call at the end.
        suppressRecalc = true;
        DotDir = Math.Max(0, picoDirecta);
        // Assigned even when DotDir did not change, because the DotDir setter only resyncs on a
        // change and might keep an old custom value otherwise.
        persTrasladadaDir = DotDir;
        persTrasladadaDirCustom = false;
        DotInd = Math.Max(0, rolesIndirectos);
        persTrasladadaInd = DotInd;
        persTrasladadaIndCustom = false;
        // A non-positive month count or UF value from the snapshot leaves the current values in
        // place.
        if (mesesObra > 0)
        {
            Meses = mesesObra;
            MesesArr = mesesObra;
        }

        if (valorUfClp > 0) ValorUf = valorUfClp;
        suppressRecalc = false;
        // The relocated fields were written directly, so bindings on them and on the derived
        // counts are refreshed by hand.
        OnPropertyChanged(nameof(PersTrasladadaDir));
        OnPropertyChanged(nameof(PersTrasladadaInd));
        OnPropertyChanged(nameof(PersLocalDir));
        OnPropertyChanged(nameof(PersLocalInd));
        OnPropertyChanged(nameof(DotacionSummary));
        OnPropertyChanged(nameof(DotacionIndSummary));
        Recalc();
    }

    private void SelectTab(string tab)
    {
        // Blank or repeated tab names are ignored, so no notifications fire for them.
        if (string.IsNullOrWhiteSpace(tab) || selectedTab == tab) return;
        selectedTab = tab;
        // All five tab flags depend on selectedTab, so each one is raised.
        OnPropertyChanged(nameof(IsTabPasajes));
        OnPropertyChanged(nameof(IsTabAlim));
        OnPropertyChanged(nameof(IsTabArriendo));
        OnPropertyChanged(nameof(IsTabResumen));
        OnPropertyChanged(nameof(IsNotTabResumen));
    }

    private void SyncFromMoInternal() => SyncFromMoRequested?.Invoke();

    private void LoadDemo()
    {
        // Every assignment goes through its setter with recalculation deferred. Setting
        // PersTrasladadaDir and PersTrasladadaInd marks them as custom, so later head-count
        // changes keep 8 and 2 unless the totals drop below them.
        suppressRecalc = true;
        DotDir = 32;
        PersTrasladadaDir = 8;
        DotInd = 7;
        PersTrasladadaInd = 2;
        Meses = 12;
        DiasMes = 20;
        FactorPct = 100;
        // Zona "regional" leaves InclArriendo untouched; the demo turns housing on explicitly
        // below.
        Zona = "regional";
        ModoPasajesDir = "turno";
        ViajesMesDir = 2;
        TarifaViajeDir = 95000;
        ViajesMesInd = 2;
        TarifaPasInd = 95000;
        InclTransferAeropuerto = true;
        TarifaTransferAeropuerto = 10000;
        InclMovilLocalDir = false;
        TarifaMovilLocalDir = 4000;
        EmpresaProveAlim = false;
        VDesayuno = 3500;
        VAlmuerzo = 7500;
        VCena = 6500;
        MealDes = true;
        MealAlm = true;
        MealCen = true;
        DiasVisitaInd = 10;
        InclArriendo = true;
        ModalidadArriendo = "mes";
        TarifaArr = 650000;
        // An explicit CuposArr of 2 skips the house estimate from head count in Recalc.
        CuposArr = 2;
        InclArriendoInd = true;
        CuposArrInd = 1;
        TarifaArrInd = 550000;
        GastoServiciosCasa = 100000;
        InclOtros = true;
        PctOtros = 5;
        UseDir = true;
        UseInd = true;
        MesesArr = 12;
        suppressRecalc = false;
        Recalc();
    }

    /// <summary>
    /// Recomputes every cost block in a fixed order (fares, airport transfers, meals, housing,
    /// incidentals), then writes the labels, Lineas and ResultItems. The transfer block needs the
    /// trip totals from the fare block, and incidentals need the meal and housing totals.
    /// </summary>
    private void Recalc()
    {
        if (suppressRecalc) return;

        // Percentages become fractions: FactorPct 70 gives 0.7.
        var f = FactorPct / 100m;
        var ufE = Math.Max(1m, ValorUf);
        // Working days over the whole job, for example 12 months × 20 days = 240.
        var diasObra = Meses * DiasMes;
        // dTras applies the attendance factor to the relocated direct crew. Example: 8 relocated
        // at FactorPct 70 gives 5.6 people.
        var dTras = PersTrasladadaDir * f;
        // iTras gets no factor.
        var iTras = PersTrasladadaInd;
        // ReglaDiaPct 50 halves every day-based quantity below.
        var fd = ReglaDiaPct / 100m;

        var lines = new List<ViaticosLineaVm>();
        decimal tPas = 0, tAli = 0, tArr = 0;
        // Trip totals are set only in shift mode; in daily mode they stay 0, which later triggers
        // the transfer fallback.
        decimal tPasDir = 0, tPasInd = 0;

        if (InclPasDir && UseDir && dTras > 0)
        {
            if (ModoPasajesDir == "turno")
            {
                // Shift mode counts round trips, rounded to one decimal. Example: 5.6 people × 2
                // trips × 12 months = 134.4 trips, each priced at TarifaViajeDir.
                tPasDir = Math.Round(dTras * ViajesMesDir * Meses, 1);
                var lineTurno = tPasDir * TarifaViajeDir;
                tPas += lineTurno;
                lines.Add(Line($"Pasajes avión / turnos maestros ({ViajesMesDir} viajes/mes)", "dir", "viaje", tPasDir, TarifaViajeDir, lineTurno));

                // Local daily transport applies only in shift mode, as an extra line on top of the
                // flights.
                if (InclMovilLocalDir && TarifaMovilLocalDir > 0)
                {
                    // Uses the same person-day formula as the daily fare, for example 5.6 × 240 ×
                    // 1 = 1344 days.
                    var diasMovilDir = dTras * diasObra * fd;
                    var lineMovilDir = diasMovilDir * TarifaMovilLocalDir;
                    tPas += lineMovilDir;
                    lines.Add(Line("Movilización diaria local a faena MO directa", "dir", "día", diasMovilDir, TarifaMovilLocalDir, lineMovilDir));
                }
            }
            else
            {
                // Daily mode charges one fare per person-day: 5.6 × 240 × 1 = 1344 days × 20000 =
                // 26,880,000 CLP.
                var dDir = dTras * diasObra * fd;
                var lineDir = dDir * TarifaPasDir;
                tPas += lineDir;
                lines.Add(Line("Pasajes / movilización diaria MO directa", "dir", "día", dDir, TarifaPasDir, lineDir));
            }
        }

        if (InclPasInd && UseInd && iTras > 0)
        {
            // The indirect branch follows the direct mode setting; in shift mode with ViajesMesInd
            // 0 it drops to the monthly charge.
            if (ModoPasajesDir == "turno" && ViajesMesInd > 0)
            {
                // Example: 2 supervisors × 2 trips × 12 months = 48 trips.
                tPasInd = Math.Round(iTras * ViajesMesInd * Meses, 1);
                var lineTurno = tPasInd * TarifaPasInd;
                tPas += lineTurno;
                lines.Add(Line($"Pasajes avión supervisores ({ViajesMesInd} viajes/mes)", "ind", "viaje", tPasInd, TarifaPasInd, lineTurno));
            }
            else
            {
                // Outside shift mode, TarifaPasInd is charged per person per month: 2 × 12 = 24
                // units.
                var mIn = iTras * Meses;
                var lineInd = mIn * TarifaPasInd;
                tPas += lineInd;
                lines.Add(Line("Movilización terreno MO indirecta", "ind", "mes", mIn, TarifaPasInd, lineInd));
            }
        }

        if (InclTransferAeropuerto && TarifaTransferAeropuerto > 0)
        {
            // 2 traslados/mes por persona que viaja (ida + retorno).
            var viajesEnviados = tPasDir + tPasInd;
            // When no trips were counted, the fallback is two transfers per person per month.
            // Example: (5.6 + 2) × 2 × 12 = 182.4 transfers.
            if (viajesEnviados <= 0) viajesEnviados = (dTras + iTras) * 2 * Meses;
            // Example with trips counted: 192 direct + 48 indirect = 240 transfers × 10000 =
            // 2,400,000 CLP.
            var lineTransfer = viajesEnviados * TarifaTransferAeropuerto;
            tPas += lineTransfer;
            lines.Add(Line("Transfer aeropuerto El Tepual ⇄ faena", "ind", "viaje", viajesEnviados, TarifaTransferAeropuerto, lineTransfer));
        }

        // Each meal counts only when switched on; with all three at their defaults the daily rate
        // is 3500 + 7500 + 6500 = 17500.
        var desBase = MealDes ? VDesayuno : 0m;
        var almBase = MealAlm ? VAlmuerzo : 0m;
        var cenBase = MealCen ? VCena : 0m;
        // When the company provides food, the rate is 0, so no food allowance is charged.
        var dietaPorDia = EmpresaProveAlim ? 0m : desBase + almBase + cenBase;

        // Comida de terreno: solo trasladados (origen fuera de ciudad). Locales tienen colación si aplica.
        if (dietaPorDia > 0 && AlimDir && UseDir && dTras > 0)
        {
            // Person-days use the same formula as the daily fare, then are priced at the daily
            // meal rate.
            var dDia = dTras * diasObra * fd;
            var lineDieta = dDia * dietaPorDia;
            tAli += lineDieta;
            lines.Add(Line("Alimentación maestros trasladados (des/alm/cen)", "dir", "día", dDia, dietaPorDia, lineDieta));
        }
        else if (EmpresaProveAlim && AlimDir && UseDir)
        {
            // Adds an inactive zero line so the view still shows the direct food item; if every
            // meal is off and food is not provided, no line appears.
            lines.Add(Line("Alimentación MO directa (empresa provee)", "dir", "día", 0m, 0m, 0m, false));
        }

        if (!EmpresaProveAlim && InclColacionLocal && PersLocalDir > 0 && UseDir && TarifaColacionLocal > 0)
        {
            // Local staff get the attendance factor too. Example: 24 local × 1 × 240 × 1 = 5760
            // lunches.
            var dColacion = PersLocalDir * f * diasObra * fd;
            var lineCol = dColacion * TarifaColacionLocal;
            tAli += lineCol;
            lines.Add(Line("Colación almuerzo faena MO local (sin viático estadía)", "dir", "día", dColacion, TarifaColacionLocal, lineCol));
        }

        if (dietaPorDia > 0 && AlimInd && UseInd && iTras > 0)
        {
            // Indirect food counts site-visit days rather than working days: 2 × 10 × 12 = 240
            // person-days.
            var dIn = iTras * DiasVisitaInd * Meses;
            var lineIna = dIn * dietaPorDia;
            tAli += lineIna;
            lines.Add(Line("Alimentación supervisores en terreno", "ind", "día", dIn, dietaPorDia, lineIna));
        }

        if (InclArriendo)
        {
            // An explicit CuposArr wins. Otherwise houses are estimated as the factored relocated
            // crew divided by PersonasPorCasa, rounded up. Example: ceil(5.6 / 4) = ceil(1.4) = 2
            // houses. If UseDir is off, the estimate is 0.
            var casasCuad = CuposArr > 0
                ? CuposArr
                : (UseDir ? Math.Ceiling(dTras / PersonasPorCasa) : 0);
            // A housing duration of 0 falls back to the job length.
            var mArr = MesesArr > 0 ? MesesArr : Meses;

            decimal unidades;
            string unArr;
            string lbl;
            switch (ModalidadArriendo)
            {
                case "noche":
                    // Nights are units × months × days per month. Example: 2 units × 12 × 20 = 480
                    // nights.
                    unidades = casasCuad * mArr * DiasMes;
                    unArr = "noche";
                    lbl = "Arriendo noche-persona";
                    break;
                case "campamento":
                    // The camp option charges one global amount per month, whatever the crew or
                    // house count.
                    unidades = mArr;
                    unArr = "mes";
                    lbl = "Aporte campamento / módulo";
                    break;
                default:
                    // Monthly mode charges each house per month, for example 2 × 12 = 24
                    // house-months.
                    unidades = casasCuad * mArr;
                    unArr = "mes";
                    lbl = "Arriendo casas cuadrilla MO directa";
                    break;
            }

            var lineArrDirecta = unidades * TarifaArr;
            tArr += lineArrDirecta;
            // The line is always added while housing is on, but marked inactive when its total is
            // 0.
            lines.Add(Line(lbl, "dir", unArr, unidades, TarifaArr, lineArrDirecta, lineArrDirecta > 0));

            // Depto/casa para supervisión indirecta.
            if (InclArriendoInd && CuposArrInd > 0 && TarifaArrInd > 0)
            {
                var cuposInd = CuposArrInd * mArr;
                var lineArrInd = cuposInd * TarifaArrInd;
                tArr += lineArrInd;
                lines.Add(Line("Depto supervisión MO indirecta", "ind", "mes", cuposInd, TarifaArrInd, lineArrInd));
            }

            // Utility costs apply only in monthly rent mode.
            if (GastoServiciosCasa > 0 && ModalidadArriendo == "mes")
            {
                // Counts the supervisor units whenever indirect housing is on. Example: 2 houses +
                // 1 unit = 3 × 12 months × 100000 = 3,600,000 CLP.
                var totalCasas = casasCuad + (InclArriendoInd ? CuposArrInd : 0m);
                var lineServ = totalCasas * mArr * GastoServiciosCasa;
                tArr += lineServ;
                lines.Add(Line("Servicios básicos habitabilidad (calefacción/gas/luz/wifi)", "dir", "mes",
                    totalCasas * mArr, GastoServiciosCasa, lineServ));
            }
        }

        // Incidentals are a percentage of food and housing only; fares and transfers are left out.
        var sumPrinc = tAli + tArr;
        decimal otros = 0;
        if (InclOtros && sumPrinc > 0)
        {
            otros = sumPrinc * (PctOtros / 100m);
            // Added as a lump sum with quantity 1 and the whole amount as its unit price. Example:
            // 5% of 10,000,000 gives 500,000.
            lines.Add(Line("Incidentales / lavandería de faena", "ind", "GL", 1, otros, otros));
        }

        // An informational zero-cost line, inactive, so it appears in Lineas but never in
        // ResultItems.
        if (PersLocalDir > 0)
            lines.Add(Line($"Mano de obra local en región ({PersLocalDir:N0} pers)", "dir", "pers", PersLocalDir, 0, 0, false));

        var total = tPas + tAli + tArr + otros;

        // The explanation text shows the shift formula or the daily formula, matching the branch
        // used above.
        EqPasajes = ModoPasajesDir == "turno"
            ? $"Directa: {dTras:N1} pers × {ViajesMesDir} viajes/m × {Fmt(TarifaViajeDir)} · Indirecta: {iTras:N0} roles × {ViajesMesInd} viajes/m × {Fmt(TarifaPasInd)}"
            : $"Directa: {dTras:N1} pers × {diasObra:N0} días × {Fmt(TarifaPasDir)} · Indirecta: {iTras:N0} roles × {Meses:N0} m × {Fmt(TarifaPasInd)}";
        SubPasajesLabel = Fmt(tPas);

        var mealsOnList = new List<string>();
        if (MealDes) mealsOnList.Add("des");
        if (MealAlm) mealsOnList.Add("alm");
        if (MealCen) mealsOnList.Add("cen");
        // Lists the meals that are on, or "ninguna" when all are off.
        EqAlim = !EmpresaProveAlim
            ? $"Diaria {Fmt(dietaPorDia)} ({(mealsOnList.Count > 0 ? string.Join("+", mealsOnList) : "ninguna")}) × días-persona efectivos ({dTras:N1} pers trasladadas)"
            : "Empresa provee alimentación → viático comida = $ 0 (evita doble pago)";
        SubAlimLabel = Fmt(tAli);
        BadgeAlim = EmpresaProveAlim ? "Empresa provee (descuento)" : "Viático de comida";
        BadgeAlimIsOff = EmpresaProveAlim;

        EqArr = InclArriendo
            ? ModalidadArriendoLabel() + " · tarifa " + Fmt(TarifaArr) +
                (GastoServiciosCasa > 0 ? " + servicios " + Fmt(GastoServiciosCasa) + "/mes" : "")
            : "Arriendo desactivado (típico en faena local)";
        // This subtotal includes incidentals, while KpiArriendo below shows housing alone.
        SubArrLabel = Fmt(tArr + otros);
        BadgeArr = InclArriendo ? "Incluido" : "No aplica";
        BadgeArrIsOn = InclArriendo;

        KpiPasajes = Fmt(tPas);
        KpiAlim = Fmt(tAli);
        KpiArriendo = Fmt(tArr);
        KpiOtros = Fmt(otros);
        KpiTotal = Fmt(total);
        // This headcount uses the unfactored PersTrasladadaDir and iTras for indirect staff.
        KpiPersonalTrasladado = $"{PersTrasladadaDir + iTras:N0} pers.";
        // Sums the unfactored local direct and local indirect counts.
        KpiPersonalLocal = $"{PersLocalDir + PersLocalInd:N0} pers.";
        FootTotalLabel = Fmt(total);
        // Total in UF to three decimals, divided by a rate floored at 1.
        FootUfLabel = muestraEquivalenciaUf ? $"{total / ufE:N3} UF" : "";

        // These computed properties are raised explicitly so their bindings refresh after every
        // recalculation.
        OnPropertyChanged(nameof(MealDesLabel));
        OnPropertyChanged(nameof(MealAlmLabel));
        OnPropertyChanged(nameof(MealCenLabel));
        OnPropertyChanged(nameof(KpiPersonalTrasladado));
        OnPropertyChanged(nameof(KpiPersonalLocal));

        // The collection is cleared and refilled rather than replaced, so bindings on Lineas keep
        // the same instance.
        Lineas.Clear();
        foreach (var l in lines) Lineas.Add(l);
        // Keeps active lines with a positive total, with quantities rounded to 2 decimals and
        // prices to whole pesos.
        ResultItems = lines
            .Where(l => l.Activo && l.TotalClp > 0)
            .Select(l => new GastoOperacionalItemRow
            {
                Concepto = l.Concepto,
                Unidad = l.Unidad,
                Cantidad = Math.Round(l.Cantidad, 2),
                PrecioUnitarioClp = Math.Round(l.PrecioUnitarioClp, 0)
            })
            .ToList();
    }

    /// <summary>
    /// Reads the field directly; unknown modalities get the monthly label, as in Recalc's switch.
    /// </summary>
    private string ModalidadArriendoLabel() => modalidadArriendo switch
    {
        "noche" => "Arriendo por noche-persona",
        "campamento" => "Aporte campamento (CLP/mes global)",
        _ => "Arriendo mensual (casa / módulo)"
    };

    /// <summary>
    /// Builds one cost line; ok defaults to true, and callers pass false for informational or
    /// zero-value lines.
    /// </summary>
    private static ViaticosLineaVm Line(string c, string g, string un, decimal cant, decimal pu, decimal tot, bool ok = true) =>
        new()
        {
            Concepto = c,
            Grupo = g,
            Unidad = un,
            Cantidad = cant,
            PrecioUnitarioClp = pu,
            TotalClp = tot,
            Activo = ok
        };

    /// <summary>
    /// Negative amounts show as 0, and rounding is half-to-even, so 2.5 becomes 2 before currency
    /// formatting.
    /// </summary>
    private static string Fmt(decimal n) => CurrencyFormat.Clp(Math.Round(Math.Max(0, n)));
}
