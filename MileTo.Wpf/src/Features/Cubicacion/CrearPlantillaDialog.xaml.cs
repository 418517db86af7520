/*
 * Turns a list of cubicación rows into a reusable electrical set ("conjunto") template. The dialog
 * constructor guesses a name, code and category from the source item, then turns each row into a
 * row view model with a guessed role: the first row is the master, rows that already carry slave
 * or operation settings keep them, and the rest become slaves with a factor or spacing inferred
 * from quantity ratios. Every row view model shares one master-options collection and calls back
 * into the dialog when its role changes. Saving validates the form, converts the rows to set
 * resources, adds the set to the session and upserts it into the global template store.
 */
using System.Globalization;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using MileTo.Wpf.Infrastructure;

namespace MileTo.Wpf.Features.Cubicacion;

public sealed class CrearPlantillaRecursoVm : MileTo.Wpf.Infrastructure.ViewModelBase
{
    /// <summary>
    /// Invoked after every effective role change so the owning dialog can rebuild the master
    /// options and repair slave references.
    /// </summary>
    private readonly Action onMaestrosChanged;

    // Roles disponibles: Maestro (primera fila de cada conjunto), Esclavo (replicado), Operación
    public IReadOnlyList<string> RolesDisponibles { get; } = ["Maestro", "Esclavo", "Operación"];
    // Tipo de cálculo para Esclavos
    public IReadOnlyList<string> TiposCalculoDisponibles { get; } = ["Factor (Multiplicador)", "Espaciamiento (Metros)"];

    /// <summary>
    /// Code, description and unit are read once from the source row, with null mapped to empty,
    /// into get-only properties, so later edits to the source row are not reflected here.
    /// </summary>
    public CrearPlantillaRecursoVm(int displayIndex, CubicacionRowVm source, Action onMaestrosChanged, ObservableCollection<MileTo.Wpf.Features.Templates.MaestroOptionVm> maestrosDisponibles)
    {
        this.onMaestrosChanged = onMaestrosChanged;
        this.MaestrosDisponibles = maestrosDisponibles;

        // Hyphen-free GUID; slaves reference it through MaestroId, and on save it also becomes the
        // resource Id.
        Id = Guid.NewGuid().ToString("N");
        DisplayIndex = displayIndex;
        Codigo = source.Codigo ?? "";
        Descripcion = source.Descripcion ?? "";
        Unidad = source.Unidad ?? "";
        CantidadActual = source.Cantidad;
    }

    // ── Propiedades de visualización ──
    public string Id { get; }
    public int DisplayIndex { get; }
    public string Codigo { get; }
    public string Descripcion { get; }
    public string Unidad { get; }
    public decimal CantidadActual { get; }
    /// <summary>
    /// Whole quantities use N0 and fractional ones show at most two decimals; under en-US, 1500
    /// shows as "1,500" and 1234.5 as "1,234.5".
    /// </summary>
    public string CantidadDisplay => CantidadActual % 1 == 0m ? CantidadActual.ToString("N0", CultureInfo.CurrentCulture) : CantidadActual.ToString("#,##0.##", CultureInfo.CurrentCulture);
    /// <summary>
    /// Only descriptions longer than 25 characters are cut, to their first 22 characters plus an
    /// ellipsis (23 in total), which keeps master option labels short.
    /// </summary>
    public string DescripcionShort => Descripcion.Length > 25 ? Descripcion.Substring(0, 22) + "…" : Descripcion;

    public ObservableCollection<MileTo.Wpf.Features.Templates.MaestroOptionVm> MaestrosDisponibles { get; }

    /// <summary>
    /// The comparisons ignore case but not accents, so "operacion" written without the accent would
    /// not count as an operation.
    /// </summary>
    public bool EsMaestro => string.Equals(rol, "Maestro", StringComparison.OrdinalIgnoreCase);
    public bool EsEsclavo => string.Equals(rol, "Esclavo", StringComparison.OrdinalIgnoreCase);
    public bool EsOperacion => string.Equals(rol, "Operación", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The default is Esclavo, and a null assignment falls back to it; assigning Esclavo to a fresh
    /// row therefore changes nothing and, when SetProperty reports no change, fires no callback.
    /// </summary>
    private string rol = "Esclavo";
    public string Rol
    {
        get => rol;
        set
        {
            // The derived flags and the master rebuild run only when the role actually changed.
            if (SetProperty(ref rol, value ?? "Esclavo"))
            {
                OnPropertyChanged(nameof(EsMaestro));
                OnPropertyChanged(nameof(EsEsclavo));
                OnPropertyChanged(nameof(EsOperacion));
                onMaestrosChanged();
            }
        }
    }

    private string maestroId = "";
    public string MaestroId 
    { 
        get => maestroId; 
        set => SetProperty(ref maestroId, value ?? ""); 
    }

    /// <summary>
    /// On save, only the "Espaciamiento" prefix is checked; any other label is treated as a
    /// multiplier.
    /// </summary>
    private string tipoCalculoLabel = "Factor (Multiplicador)";
    public string TipoCalculoLabel
    {
        get => tipoCalculoLabel;
        set => SetProperty(ref tipoCalculoLabel, value ?? "Factor (Multiplicador)");
    }

    /// <summary>
    /// Holds either a multiplier or a spacing in metres, depending on TipoCalculoLabel; it stays
    /// text until save, where it is parsed.
    /// </summary>
    private string factorText = "1";
    public string FactorText
    {
        get => factorText;
        set => SetProperty(ref factorText, value ?? "1");
    }

    private string operacion = "";
    public string Operacion
    {
        get => operacion;
        set => SetProperty(ref operacion, value ?? "");
    }
}

/// <summary>
/// Read-only wrapper that exposes a material's fields plus the reason it matched, for display in an
/// autocomplete list.
/// </summary>
public sealed class AutocompleteSuggestionVm
{
    public AutocompleteSuggestionVm(MaterialRow material, string matchReason)
    {
        Material = material;
        MatchReason = matchReason;
    }

    public MaterialRow Material { get; }
    public string MatchReason { get; }
    public string Codigo => Material.Codigo;
    public string Descripcion => Material.Descripcion;
    public string Unidad => Material.Unidad;
    public string Proveedor => Material.Proveedor;
    public decimal MatUf => Material.MatUf;
    public decimal MatClp => Material.MatClp;
    public decimal MoClp => Material.MoClp;
    /// <summary>
    /// Zero or negative prices display as a dash; N0 with no culture argument formats with the
    /// current culture.
    /// </summary>
    public string MatClpDisplay => MatClp > 0 ? MatClp.ToString("N0") : "—";
    public string MoClpDisplay => MoClp > 0 ? MoClp.ToString("N0") : "—";
}

public partial class CrearPlantillaDesdeCubicacionDialog : Window
{
    /// <summary>
    /// Reads and writes the project's set collection on save.
    /// </summary>
    private readonly BudgetProjectSession session;
    /// <summary>
    /// Optional global library; when null, the template is kept only in the session.
    /// </summary>
    private readonly IConjuntoTemplateStore? conjuntoStore;
    private readonly ObservableCollection<CrearPlantillaRecursoVm> recursos = [];
    /// <summary>
    /// This single instance is handed to every row view model and is cleared and refilled in place,
    /// so every binding keeps seeing the same collection.
    /// </summary>
    private readonly ObservableCollection<MileTo.Wpf.Features.Templates.MaestroOptionVm> maestrosDisponibles = [];
    
    /// <summary>
    /// Set only after a successful save, so it stays null when the dialog is cancelled.
    /// </summary>
    public ConjuntoElectricoRow? ConjuntoCreado { get; private set; }

    public CrearPlantillaDesdeCubicacionDialog(
        IReadOnlyList<CubicacionRowVm> sourceRows,
        ItemizadoRow? partida,
        BudgetProjectSession session,
        IConjuntoTemplateStore? conjuntoStore)
    {
        this.session = session;
        this.conjuntoStore = conjuntoStore;
        InitializeComponent();
        CmbTipo.ItemsSource = ConjuntoTipo.All;
        CmbTipo.SelectedItem = GuessCategoria(partida?.Descripcion ?? "");

        var title = (partida?.Descripcion ?? "").Trim();
        if (string.IsNullOrWhiteSpace(title)) title = "Nueva Plantilla";
        TxtNombre.Text = title;

        var codigo = (partida?.Item ?? "").Trim();
        // Dots in the item number become dashes, so an item "3.2.1" yields "PLANT-3-2-1"; with no
        // item, a timestamp-based code is used instead.
        if (string.IsNullOrWhiteSpace(codigo)) codigo = "PLANT-" + DateTime.Now.ToString("yyMMdd-HHmm");
        else codigo = "PLANT-" + codigo.Replace(".", "-");
        TxtCodigo.Text = codigo;

        // Rows must exist before the grid binds and before the master list is built.
        InicializarRecursos(sourceRows);
        GridRecursos.ItemsSource = recursos;
        // During InicializarRecursos, each role callback runs before its row is added to recursos,
        // so this call is what first fills the master options.
        ActualizarMaestrosDisponibles();
    }

    /// <summary>
    /// Substring checks run in order and the first hit wins; "Alimentador tablero TG" returns
    /// "Alimentador" because the feeder check comes before the panel check.
    /// </summary>
    private static string GuessCategoria(string descripcion)
    {
        var nl = (descripcion ?? "").ToLowerInvariant();
        if (nl.Contains("alim") || nl.Contains("subfeeder") || nl.Contains("acomet")) return "Alimentador";
        if (nl.Contains("bandej") || nl.Contains("bpc") || nl.Contains("escaler")) return "Bandeja";
        if (nl.Contains("tub") || nl.Contains("conduit") || nl.Contains("canaliz") || nl.Contains("cpc")) return "Canalización";
        if (nl.Contains("enchuf") || nl.Contains("toma")) return "Punto de enchufe";
        if (nl.Contains("alumb") || nl.Contains("ilum") || nl.Contains("lumin") || nl.Contains("foco")) return "Punto de alumbrado";
        if (nl.Contains("tabler") || nl.Contains("tdf") || nl.Contains("tda") || nl.Contains("tg")) return "Tablero";
        if (nl.Contains("tierra") || nl.Contains("malla") || nl.Contains("pat")) return "Puesta a tierra";
        return "General";
    }

    private void InicializarRecursos(IReadOnlyList<CubicacionRowVm> sourceRows)
    {
        // The first row's quantity is the reference for every ratio below; with no rows, the loop
        // does not run.
        decimal primeraCantidad = sourceRows.Count > 0 ? sourceRows[0].Cantidad : 0m;
        string? maestroIdRef = null;

        for (int i = 0; i < sourceRows.Count; i++)
        {
            var r = sourceRows[i];
            var vm = new CrearPlantillaRecursoVm(i + 1, r, ActualizarMaestrosDisponibles, maestrosDisponibles);

            // The first row always becomes the master, whatever settings its source carries.
            if (i == 0)
            {
                vm.Rol = "Maestro";
                maestroIdRef = vm.Id;
            }
            else if (r.Source.Esclavo is not null)
            {
                vm.Rol = "Esclavo";
                vm.MaestroId = maestroIdRef ?? "";
                // A counting slave keeps its spacing in metres, and any other slave keeps its
                // factor, with up to four decimals.
                if (r.Source.Esclavo.TipoCalculo == TipoCalculoParametrico.Conteo)
                {
                    vm.TipoCalculoLabel = "Espaciamiento (Metros)";
                    vm.FactorText = r.Source.Esclavo.Espaciamiento.ToString("0.##", CultureInfo.InvariantCulture);
                }
                else
                {
                    vm.TipoCalculoLabel = "Factor (Multiplicador)";
                    vm.FactorText = r.Source.Esclavo.Factor.ToString("0.####", CultureInfo.InvariantCulture);
                }
            }
            else if (!string.IsNullOrWhiteSpace(r.Source.Operacion))
            {
                vm.Rol = "Operación";
                vm.Operacion = r.Source.Operacion;
            }
            else
            {
                vm.Rol = "Esclavo"; // Por defecto, lo demás es esclavo
                vm.MaestroId = maestroIdRef ?? "";

                // Intentar adivinar si es espaciamiento o factor comparando con la primera fila (Maestro)
                if (primeraCantidad > 0 && r.Cantidad > 0)
                {
                    if (r.Cantidad == primeraCantidad)
                    {
                        vm.TipoCalculoLabel = "Factor (Multiplicador)";
                        vm.FactorText = "1";
                    }
                    else if (r.Cantidad > primeraCantidad)
                    {
                        // La fila es mayor que el maestro: posiblemente sea multiplicador
                        decimal f = Math.Round(r.Cantidad / primeraCantidad, 4);
                        vm.TipoCalculoLabel = "Factor (Multiplicador)";
                        vm.FactorText = f.ToString("0.####", CultureInfo.InvariantCulture);
                    }
                    else
                    {
                        // La fila es menor que el maestro (ej. Maestro = 240m, Esclavo = 80 unidades):
                        // Probable espaciamiento: 240 / 80 = 3.0m
                        decimal espacio = Math.Round(primeraCantidad / r.Cantidad, 2);
                        
                        // Si el espaciamiento calculado es un valor lógico y razonable (ej. entre 1m y 5m) 
                        // y la unidad del material es "UN" (Unidades), es candidato a espaciamiento:
                        if (espacio >= 1m && espacio <= 5m && string.Equals(r.Unidad, "UN", StringComparison.OrdinalIgnoreCase))
                        {
                            vm.TipoCalculoLabel = "Espaciamiento (Metros)";
                            vm.FactorText = espacio.ToString("0.##", CultureInfo.InvariantCulture);
                        }
                        else
                        {
                            decimal f = Math.Round(r.Cantidad / primeraCantidad, 4); // Será < 1
                            vm.TipoCalculoLabel = "Factor (Multiplicador)";
                            vm.FactorText = f.ToString("0.####", CultureInfo.InvariantCulture);
                        }
                    }
                }
                else
                {
                    // Zero or negative quantities on either side leave the slave at a neutral
                    // factor of 1.
                    vm.TipoCalculoLabel = "Factor (Multiplicador)";
                    vm.FactorText = "1";
                }
            }

            recursos.Add(vm);
        }
    }

    /// <summary>
    /// Rebuilds the options from every row whose role is Maestro, labelled "[index] code - short
    /// description", then points any slave whose master is empty or no longer a master at the first
    /// remaining master, or at an empty string when none is left.
    /// </summary>
    private void ActualizarMaestrosDisponibles()
    {
        var filasMaestras = recursos.Where(r => r.EsMaestro)
                                    .Select(r => new MileTo.Wpf.Features.Templates.MaestroOptionVm(r.Id, $"[{r.DisplayIndex}] {r.Codigo} - {r.DescripcionShort}"))
                                    .ToList();

        maestrosDisponibles.Clear();
        foreach (var fila in filasMaestras) maestrosDisponibles.Add(fila);

        string? firstMaestroId = maestrosDisponibles.FirstOrDefault()?.Id;

        foreach (var rec in recursos.Where(x => x.EsEsclavo))
        {
            if (string.IsNullOrWhiteSpace(rec.MaestroId) || !maestrosDisponibles.Any(m => m.Id == rec.MaestroId))
            {
                rec.MaestroId = firstMaestroId ?? "";
            }
        }
    }

    /// <summary>
    /// The checks run in order, and the first failing one warns and returns, leaving the dialog
    /// open for correction.
    /// </summary>
    private void BtnGuardar_Click(object sender, RoutedEventArgs e)
    {
        var nombre = TxtNombre.Text.Trim();
        if (string.IsNullOrWhiteSpace(nombre))
        {
            WpfDialogService.Warning("Nombre requerido", "Por favor ingresa un nombre para la plantilla.");
            TxtNombre.Focus();
            return;
        }

        var codigo = TxtCodigo.Text.Trim();
        if (string.IsNullOrWhiteSpace(codigo))
        {
            WpfDialogService.Warning("Código requerido", "Por favor ingresa un código para la plantilla.");
            TxtCodigo.Focus();
            return;
        }

        if (recursos.Count == 0)
        {
            WpfDialogService.Warning("Sin materiales", "No hay materiales para incluir en la plantilla.");
            return;
        }

        bool hayEsclavos = recursos.Any(r => r.EsEsclavo);
        bool hayMaestros = recursos.Any(r => r.EsMaestro);

        // Only slaves without any master are blocked; a template made only of masters or
        // operations is accepted.
        if (hayEsclavos && !hayMaestros)
        {
            WpfDialogService.Warning("Falta Maestro", "Has marcado materiales como Esclavos pero ninguna fila está configurada como Maestro.\n\nPor favor marca al menos una fila con el rol 'Maestro'.");
            return;
        }

        var conjunto = new ConjuntoElectricoRow
        {
            Id = Guid.NewGuid().ToString("N"),
            Codigo = codigo,
            Nombre = nombre,
            TipoConjunto = CmbTipo.SelectedItem as string ?? "General",
            Descripcion = "Plantilla generada desde partida " + TxtNombre.Text,
            Unidad = recursos.FirstOrDefault()?.Unidad ?? "UN",
            ActualizadoEn = AppClock.Now
        };

        foreach (var r in recursos)
        {
            var conjuntoRecurso = new ConjuntoRecursoRow
            {
                Id = r.Id,
                Tipo = ApuTipoRecurso.Material,
                Codigo = r.Codigo,
                Descripcion = r.Descripcion,
                Unidad = r.Unidad,
                Operacion = r.EsOperacion ? r.Operacion.Trim() : ""
            };

            // Masters and operations are stored with no master reference.
            conjuntoRecurso.MaestroId = r.EsEsclavo ? r.MaestroId : "";

            if (r.EsEsclavo)
            {
                if (r.TipoCalculoLabel.StartsWith("Espaciamiento", StringComparison.OrdinalIgnoreCase))
                {
                    conjuntoRecurso.TipoCalculo = TipoCalculoParametrico.Conteo;
                    // Commas become dots so that "2,5" parses as 2.5; text that cannot be parsed,
                    // or a value of zero or less, falls back to a 1.5 m spacing.
                    conjuntoRecurso.Espaciamiento = decimal.TryParse(r.FactorText.Replace(',', '.'), System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture, out var val) && val > 0 ? val : 1.5m;
                    conjuntoRecurso.Factor = 1m;
                }
                else
                {
                    conjuntoRecurso.TipoCalculo = TipoCalculoParametrico.Factor;
                    // Text that cannot be parsed, or a factor of zero or less, falls back to 1.
                    conjuntoRecurso.Factor = decimal.TryParse(r.FactorText.Replace(',', '.'), System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture, out var fac) && fac > 0 ? fac : 1m;
                    conjuntoRecurso.Espaciamiento = 1m;
                }
            }
            else
            {
                // Masters and operations are stored with a neutral multiplier of 1.
                conjuntoRecurso.TipoCalculo = TipoCalculoParametrico.Factor;
                conjuntoRecurso.Factor = 1m;
            }

            conjunto.Recursos.Add(conjuntoRecurso);
        }

        // The set goes into the session before the store write, so it stays in the project even if
        // the library save fails.
        session.ConjuntosElectricos.Add(conjunto);
        session.MarkDirty(ProjectDirtyScope.ConjuntosElectricos);

        if (conjuntoStore is not null)
        {
            try
            {
                // Upsert: any library entry with the same Id or the same code (case-insensitive)
                // is replaced, so reusing an existing code overwrites that template.
                var existing = conjuntoStore.GetAll().ToList();
                existing.RemoveAll(c => string.Equals(c.Id, conjunto.Id, StringComparison.OrdinalIgnoreCase) || string.Equals(c.Codigo, conjunto.Codigo, StringComparison.OrdinalIgnoreCase));
                existing.Add(conjunto);
                conjuntoStore.SaveAll(existing);
            }
            catch (Exception ex)
            {
                // The failure is only logged; the success message below is still shown.
                AppLog.Error("Cubicacion", "No se pudo guardar la plantilla en la biblioteca global", ex);
            }
        }

        ConjuntoCreado = conjunto;

        WpfDialogService.Info("Plantilla Guardada", $"La plantilla «{conjunto.Nombre}» se guardó exitosamente con {conjunto.Recursos.Count} materiales.\n\nYa está disponible para usar en cualquier partida.");
        // Setting DialogResult closes a dialog opened with ShowDialog and reports success to the
        // caller.
        DialogResult = true;
    }
}
