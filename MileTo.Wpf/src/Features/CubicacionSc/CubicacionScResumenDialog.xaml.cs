/*
 * Builds a read-only preview of SC material summaries for one of two sets of load tables, split
 * once in the constructor by EsDepto. RecalculatePerspective runs the engine aggregations for the
 * selected set. ReconstruirListas then turns those results into filtered view-model lists through
 * ResumenScPresentacion, which groups materials into families by name prefix. A filter change only
 * rebuilds those lists, and a tab change only raises the title, hint and tab flags, because every
 * tab's list is kept built. Bindings refresh through the PropertyChanged notifications each step
 * raises.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;

namespace MileTo.Wpf.Features.CubicacionSc;

/// <summary>
/// Vista previa de solo lectura del Resumen SC (generales o departamentos), con una sola
/// presentación agrupada: encabezados de rubro (canalización / cajas /
/// artefactos +montaje) y por corte las cajas/artefactos al lado de su canalización.
/// </summary>
public partial class CubicacionScResumenDialog : Window, INotifyPropertyChanged
{
    /// <summary>
    /// Both subsets are fixed at construction, so switching perspective only picks one of these
    /// lists.
    /// </summary>
    private readonly IReadOnlyList<CuadroCargaSCRow> _cuadrosGenerales;
    private readonly IReadOnlyList<CuadroCargaSCRow> _cuadrosDeptos;
    private readonly IReadOnlyList<ZonaProyecto> _zonas;
    private readonly CubicacionScConfig _config;
    /// <summary>
    /// Tab index set only by SelectTab, from 0 to 3: 0 total, 1 per tablero, 2 per piso, 3
    /// artefactos. Index 0 also takes the default branches of ViewTitle and Hint.
    /// </summary>
    private int _tab;

    public event PropertyChangedEventHandler PropertyChanged;

    private bool _isPerspectiveGenerales = true;
    public bool IsPerspectiveGenerales
    {
        get => _isPerspectiveGenerales;
        // The equality guard avoids rerunning every aggregation. No notification is raised here
        // because RecalculatePerspective raises IsPerspectiveGenerales and IsPerspectiveDeptos
        // itself.
        set
        {
            if (_isPerspectiveGenerales == value) return;
            _isPerspectiveGenerales = value;
            RecalculatePerspective();
        }
    }

    /// <summary>
    /// Derived values like this and Eyebrow refresh only through the notifications
    /// RecalculatePerspective raises.
    /// </summary>
    public bool IsPerspectiveDeptos => !_isPerspectiveGenerales;

    public string Eyebrow => IsPerspectiveGenerales ? "Servicios comunes" : "Departamentos";

    public string PerspectiveSubtitle { get; private set; } = "";

    public string ViewTitle => _tab switch
    {
        1 => "Corte por tablero",
        2 => "Corte por piso",
        3 => "Artefactos por piso",
        _ => "Resumen de materiales",
    };

    public string Hint => _tab switch
    {
        1 => "Un bloque por cuadro de carga.",
        2 => "Tubería y conductor por piso.",
        3 => "La misma cantidad del total, abierta por zona.",
        _ => "Agrupado por canalización, cajas y artefactos.",
    };

    public bool IsTabTotal => _tab == 0;
    public bool IsTabTablero => _tab == 1;
    public bool IsTabPiso => _tab == 2;
    public bool IsTabArtefactos => _tab == 3;

    private string _filtro = "";
    public string Filtro
    {
        get => _filtro;
        set
        {
            // Null becomes "", so clearing the box with an empty filter already set causes no
            // rebuild.
            var v = value ?? "";
            if (_filtro == v) return;
            _filtro = v;
            // Reuses the aggregates already computed and calls no engine method, so typing stays
            // cheap.
            ReconstruirListas();
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Null until the constructor's RecalculatePerspective runs. ReconstruirListas reads
    /// Total.Materiales, so it must never run before the aggregation.
    /// </summary>
    public CubicacionSCEngine.ResumenGrupoSC Total { get; private set; }
    public IReadOnlyList<CubicacionSCEngine.ResumenGrupoSC> PorTablero { get; private set; } =
        Array.Empty<CubicacionSCEngine.ResumenGrupoSC>();
    public IReadOnlyList<CubicacionSCEngine.ResumenGrupoSC> PorPiso { get; private set; } =
        Array.Empty<CubicacionSCEngine.ResumenGrupoSC>();
    public IReadOnlyList<CubicacionSCEngine.ZonaResumenSC> ArtefactosPorPiso { get; private set; } =
        Array.Empty<CubicacionSCEngine.ZonaResumenSC>();

    /// <summary>Presentación filtrada del total (una sola grilla agrupada).</summary>
    public IReadOnlyList<ResumenLineaVm> LineasTotal { get; private set; } = Array.Empty<ResumenLineaVm>();
    public IReadOnlyList<ResumenCorteVm> CortesTablero { get; private set; } = Array.Empty<ResumenCorteVm>();
    public IReadOnlyList<ResumenCorteVm> CortesPiso { get; private set; } = Array.Empty<ResumenCorteVm>();
    public IReadOnlyList<ResumenZonaVm> ZonasArtefactos { get; private set; } = Array.Empty<ResumenZonaVm>();

    /// <summary>
    /// These flags drive the empty-state labels and are raised together in ReconstruirListas.
    /// </summary>
    public bool TotalSinFilas => LineasTotal.Count == 0;
    public bool TableroSinFilas => CortesTablero.Count == 0;
    public bool PisoSinFilas => CortesPiso.Count == 0;
    public bool ArtefactosSinFilas => ZonasArtefactos.Count == 0;

    /// <summary>
    /// A whitespace-only filter counts as no filter here, which matches the Trim in Agrupar and
    /// FiltrarZonas.
    /// </summary>
    public string TotalVacioTexto => string.IsNullOrWhiteSpace(Filtro)
        ? "Sin materiales cargados en esta vista."
        : "Ningún material coincide con el filtro.";

    public string PisoVacioTexto => string.IsNullOrWhiteSpace(Filtro)
        ? "Sin materiales por piso en esta vista.\nAsigna un piso a los circuitos en la columna Ubicación."
        : "Ningún material coincide con el filtro.";

    public string ArtefactosVacioTexto => string.IsNullOrWhiteSpace(Filtro)
        ? "Aún no hay artefactos cargados."
        : "Ningún artefacto coincide con el filtro.";

    public CubicacionScResumenDialog(IReadOnlyList<CuadroCargaSCRow> cuadros,
        IReadOnlyList<ZonaProyecto> zonas, CubicacionScConfig config, bool initialIsDeptos = false)
    {
        _config = config;
        _zonas = zonas;
        _cuadrosGenerales = cuadros.Where(c => !c.EsDepto).ToList();
        _cuadrosDeptos = cuadros.Where(c => c.EsDepto).ToList();
        // Sets the field directly instead of the property, so the aggregation does not run before
        // InitializeComponent.
        _isPerspectiveGenerales = !initialIsDeptos;

        // RecalculatePerspective runs after the controls exist. DataContext is set last, so
        // bindings first read already populated lists.
        InitializeComponent();
        RecalculatePerspective();
        DataContext = this;
    }

    // Constructor para mantener retrocompatibilidad si es llamado sin el flag
    public CubicacionScResumenDialog(IReadOnlyList<CuadroCargaSCRow> cuadros,
        IReadOnlyList<ZonaProyecto> zonas, CubicacionScConfig config) : this(cuadros, zonas, config, false)
    {
    }

    /// <summary>Recalcula todos los resúmenes y refresca la UI.</summary>
    private void RecalculatePerspective()
    {
        // The selected set feeds all four aggregations below. Only the artefact aggregation skips
        // the config.
        var cuadros = IsPerspectiveGenerales ? _cuadrosGenerales : _cuadrosDeptos;

        Total = CubicacionSCEngine.AggregateTotal(cuadros, _config);
        PorTablero = CubicacionSCEngine.AggregatePorTablero(cuadros, _config);
        PorPiso = CubicacionSCEngine.AggregateMaterialesPorPiso(cuadros, _config, _zonas);
        ArtefactosPorPiso = CubicacionSCEngine.AggregateArtefactosPorZona(cuadros, _zonas);

        var tableros = cuadros.Count;
        // Counts only circuits that are active or are an equipped reserve.
        var circuitos = cuadros.Sum(t => t.Circuitos.Count(c => c.EsActivo || c.EsReservaEquipada));
        // The label names the other perspective. For example, with the common-services
        // perspective, 1 tablero and 5 counted circuits, the text reads "Cálculo independiente del
        // de departamentos. 1 tablero · 5 circuitos."
        var etiqPersp = IsPerspectiveGenerales ? "departamentos" : "servicios comunes";
        PerspectiveSubtitle =
            $"Cálculo independiente del de {etiqPersp}. {Cuenta(tableros, "tablero", "tableros")} · {Cuenta(circuitos, "circuito", "circuitos")}.";

        // Rebuilds with the current filter, so the filter survives a perspective switch.
        ReconstruirListas();

        OnPropertyChanged(nameof(Total));
        OnPropertyChanged(nameof(Eyebrow));
        OnPropertyChanged(nameof(PerspectiveSubtitle));
        OnPropertyChanged(nameof(IsPerspectiveGenerales));
        OnPropertyChanged(nameof(IsPerspectiveDeptos));
    }

    /// <summary>Aplica el filtro a las presentaciones y refresca rótulos de vacío.</summary>
    private void ReconstruirListas()
    {
        // Matching materials are grouped by family. Material rows are filtered by name, and
        // headers and subtotals are generated from what remains.
        LineasTotal = ResumenScPresentacion.Agrupar(Total.Materiales, Filtro);
        // Corte leaves Lineas empty, and only Filtrar fills it from Materiales. Without that step
        // every corte would have no lines and the Where would drop it, even with an empty filter.
        // Cortes whose materials all fail the filter are dropped, while the kept ones show the
        // tuberia and conductor totals of the whole group.
        CortesTablero = PorTablero
            .Select(ResumenScPresentacion.Corte)
            .Select(c => c.Filtrar(Filtro))
            .Where(c => c.Lineas.Count > 0).ToList();
        CortesPiso = PorPiso
            .Select(ResumenScPresentacion.Corte)
            .Select(c => c.Filtrar(Filtro))
            .Where(c => c.Lineas.Count > 0).ToList();
        // Artefact zones are filtered by name or category. Zones with no matching artefact are
        // omitted.
        ZonasArtefactos = ResumenScPresentacion.FiltrarZonas(ArtefactosPorPiso, Filtro);

        OnPropertyChanged(nameof(LineasTotal));
        OnPropertyChanged(nameof(CortesTablero));
        OnPropertyChanged(nameof(CortesPiso));
        OnPropertyChanged(nameof(ZonasArtefactos));
        OnPropertyChanged(nameof(TotalSinFilas));
        OnPropertyChanged(nameof(TableroSinFilas));
        OnPropertyChanged(nameof(PisoSinFilas));
        OnPropertyChanged(nameof(ArtefactosSinFilas));
        OnPropertyChanged(nameof(TotalVacioTexto));
        OnPropertyChanged(nameof(PisoVacioTexto));
        OnPropertyChanged(nameof(ArtefactosVacioTexto));
    }

    /// <summary>
    /// Lists for every tab already exist, so only the title, hint and tab flags need notifying.
    /// </summary>
    private void SelectTab(int tab)
    {
        if (_tab == tab) return;
        _tab = tab;
        OnPropertyChanged(nameof(ViewTitle));
        OnPropertyChanged(nameof(Hint));
        OnPropertyChanged(nameof(IsTabTotal));
        OnPropertyChanged(nameof(IsTabTablero));
        OnPropertyChanged(nameof(IsTabPiso));
        OnPropertyChanged(nameof(IsTabArtefactos));
    }

    private void OnSelectGeneralesClick(object sender, System.Windows.RoutedEventArgs e)
    {
        IsPerspectiveGenerales = true;
    }

    private void OnSelectDeptosClick(object sender, System.Windows.RoutedEventArgs e)
    {
        IsPerspectiveGenerales = false;
    }

    private void OnTabTotalClick(object sender, System.Windows.RoutedEventArgs e) => SelectTab(0);
    private void OnTabTableroClick(object sender, System.Windows.RoutedEventArgs e) => SelectTab(1);
    private void OnTabPisoClick(object sender, System.Windows.RoutedEventArgs e) => SelectTab(2);
    private void OnTabArtefactosClick(object sender, System.Windows.RoutedEventArgs e) => SelectTab(3);

    private void OnPreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Setting DialogResult closes a window shown with ShowDialog and reports a cancel.
        if (e.Key == System.Windows.Input.Key.Escape)
        {
            DialogResult = false;
            e.Handled = true;
            return;
        }

        // Con el foco en el filtro, las teclas son de texto.
        if (FiltroBox.IsKeyboardFocusWithin) return;

        // Keys 1–4 on the main row or the number pad select tabs 0–3. G picks the common-services
        // perspective and D picks departamentos, and both go through the setter, so an unchanged
        // value does nothing.
        switch (e.Key)
        {
            case System.Windows.Input.Key.D1:
            case System.Windows.Input.Key.NumPad1:
                SelectTab(0);
                e.Handled = true;
                break;
            case System.Windows.Input.Key.D2:
            case System.Windows.Input.Key.NumPad2:
                SelectTab(1);
                e.Handled = true;
                break;
            case System.Windows.Input.Key.D3:
            case System.Windows.Input.Key.NumPad3:
                SelectTab(2);
                e.Handled = true;
                break;
            case System.Windows.Input.Key.D4:
            case System.Windows.Input.Key.NumPad4:
                SelectTab(3);
                e.Handled = true;
                break;
            case System.Windows.Input.Key.G:
                IsPerspectiveGenerales = true;
                e.Handled = true;
                break;
            case System.Windows.Input.Key.D:
                IsPerspectiveGenerales = false;
                e.Handled = true;
                break;
        }
    }

    /// <summary>
    /// CallerMemberName fills in the caller's name, so the bare call in the Filtro setter raises
    /// "Filtro".
    /// </summary>
    private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propName = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propName));

    /// <summary>
    /// Only exactly 1 takes the singular: Cuenta(1, "tablero", "tableros") gives "1 tablero", while
    /// 0 gives "0 tableros".
    /// </summary>
    private static string Cuenta(int n, string uno, string varios) =>
        n == 1 ? $"1 {uno}" : $"{n} {varios}";
}

/// <summary>
/// Construye las presentaciones de sólo lectura del resumen: una sola lista plana agrupada
/// por rubro (canalización → cajas → artefactos, con subtotal de equipos) y cortes donde
/// cada tablero/piso lleva sus cajas y artefactos al lado de su canalización.
/// </summary>
internal static class ResumenScPresentacion
{
    public static IReadOnlyList<ResumenLineaVm> Agrupar(
        IEnumerable<CubicacionSCEngine.MaterialSC> materiales, string filtro)
    {
        // The filter is trimmed and matched as a case-insensitive substring of Nombre. An empty
        // result after trimming keeps every material.
        var q = (filtro ?? "").Trim();
        var list = materiales
            .Where(m => q.Length == 0 || m.Nombre.Contains(q, StringComparison.OrdinalIgnoreCase))
            .ToList();
        var lineas = new List<ResumenLineaVm>();
        // Families appear in this fixed order. Familia has a fallback, so each material lands in
        // exactly one family.
        foreach (var nombre in new[] { "Canalización", "Cajas", "Artefactos y montaje" })
        {
            var grupo = list.Where(m => Familia(m.Nombre) == nombre).ToList();
            // A family with no rows gets neither a header nor a subtotal.
            if (grupo.Count == 0) continue;
            lineas.Add(new ResumenLineaVm { Nombre = nombre.ToUpperInvariant(), EsGrupo = true });
            foreach (var r in grupo)
                lineas.Add(new ResumenLineaVm { Nombre = r.Nombre, Cantidad = Fmt(r.Cantidad), Unidad = r.Unidad });
            // Only rows whose unit is exactly "UN" count toward the subtotal, and Canalización
            // never gets one. For example, Cajas rows of 10 UN and 5 UN yield the header "CAJAS",
            // two rows and "Subtotal cajas" 15.
            var unidades = grupo.Where(r => r.Unidad == "UN").ToList();
            if (nombre != "Canalización" && unidades.Count > 0)
                lineas.Add(new ResumenLineaVm
                {
                    Nombre = "Subtotal " + nombre.ToLowerInvariant(),
                    Cantidad = Fmt(unidades.Sum(r => r.Cantidad)), Unidad = "UN", EsSubtotal = true,
                });
        }
        return lineas;
    }

    /// <summary>
    /// Lineas is left empty here. Callers pass the result through Filtrar to fill it.
    /// </summary>
    public static ResumenCorteVm Corte(CubicacionSCEngine.ResumenGrupoSC grupo) => new()
    {
        Nombre = grupo.Nombre, Detalle = grupo.Detalle,
        Tuberia = Fmt(grupo.TuberiaMl), Conductor = Fmt(grupo.ConductorMl),
        Cajas = grupo.Cajas.ToString(CultureInfo.CurrentCulture),
        Artefactos = grupo.Artefactos.ToString(CultureInfo.CurrentCulture),
        Materiales = grupo.Materiales,
    };

    public static IReadOnlyList<ResumenZonaVm> FiltrarZonas(
        IEnumerable<CubicacionSCEngine.ZonaResumenSC> zonas, string filtro)
    {
        var q = (filtro ?? "").Trim();
        var result = new List<ResumenZonaVm>();
        foreach (var z in zonas)
        {
            // Matches on name or category, case-insensitively. The zone subtotal sums only the
            // matching rows, so it shrinks as the filter narrows.
            var filas = z.Artefactos.Where(a =>
                q.Length == 0
                || a.Nombre.Contains(q, StringComparison.OrdinalIgnoreCase)
                || a.Categoria.Contains(q, StringComparison.OrdinalIgnoreCase)).ToList();
            if (filas.Count == 0) continue;
            result.Add(new ResumenZonaVm
            {
                Nombre = z.ZonaNombre.ToUpperInvariant(),
                Subtotal = Fmt(filas.Sum(a => a.Cantidad)),
                Filas = filas.Select(a => new ResumenLineaVm
                {
                    Nombre = a.Nombre, Categoria = a.Categoria,
                    Cantidad = Fmt(a.Cantidad), Unidad = "UN",
                }).ToList(),
            });
        }
        return result;
    }

    /// <summary>
    /// Classification uses only a case-insensitive prefix. For example, "CONDUCTOR …" and "TUBERIA
    /// …" become Canalización, "CAJA …" becomes Cajas, and any other name becomes Artefactos y
    /// montaje.
    /// </summary>
    private static string Familia(string nombre)
    {
        if (nombre.StartsWith("TUBERIA", StringComparison.OrdinalIgnoreCase)
            || nombre.StartsWith("CONDUCTOR", StringComparison.OrdinalIgnoreCase)) return "Canalización";
        if (nombre.StartsWith("CAJA", StringComparison.OrdinalIgnoreCase)) return "Cajas";
        return "Artefactos y montaje";
    }

    /// <summary>
    /// Uses a group separator, at most two decimals and no trailing zeros, in the current culture.
    /// Under en-US, 1234.5 gives "1,234.5", 1234.567 gives "1,234.57" and 3 gives "3".
    /// </summary>
    public static string Fmt(decimal n) => n.ToString("#,##0.##", CultureInfo.CurrentCulture);
}

/// <summary>Línea de la vista previa agrupada: encabezado de rubro, fila o subtotal.</summary>
public sealed class ResumenLineaVm
{
    public string Nombre { get; init; } = "";
    public string Categoria { get; init; } = "";
    public string Cantidad { get; init; } = "";
    public string Unidad { get; init; } = "";
    /// <summary>
    /// A header row (EsGrupo) carries only Nombre. A subtotal row (EsSubtotal) carries Nombre,
    /// Cantidad and Unidad.
    /// </summary>
    public bool EsGrupo { get; init; }
    public bool EsSubtotal { get; init; }
}

/// <summary>Corte (tablero o piso) con su canalización y sus cajas/artefactos al lado.</summary>
public sealed class ResumenCorteVm
{
    public string Nombre { get; init; } = "";
    public string Detalle { get; init; } = "";
    public string Tuberia { get; init; } = "";
    public string Conductor { get; init; } = "";
    public string Cajas { get; init; } = "";
    public string Artefactos { get; init; } = "";
    /// <summary>
    /// Kept so Filtrar can regroup the lines under any filter. The copy Filtrar returns does not
    /// carry Materiales, so filtering starts from the output of Corte each time.
    /// </summary>
    public IReadOnlyList<CubicacionSCEngine.MaterialSC> Materiales { get; init; } =
        Array.Empty<CubicacionSCEngine.MaterialSC>();
    public IReadOnlyList<ResumenLineaVm> Lineas { get; init; } = Array.Empty<ResumenLineaVm>();

    /// <summary>Copia con las líneas recalculadas desde los materiales bajo el filtro.</summary>
    public ResumenCorteVm Filtrar(string filtro) => new()
    {
        Nombre = Nombre, Detalle = Detalle, Tuberia = Tuberia, Conductor = Conductor,
        Cajas = Cajas, Artefactos = Artefactos,
        Lineas = ResumenScPresentacion.Agrupar(Materiales, filtro),
    };
}

/// <summary>Un bloque del libro: piso o grupo de pisos → lista de artefactos.</summary>
public sealed class ResumenZonaVm
{
    public string Nombre { get; init; } = "";
    /// <summary>
    /// The sum of the visible rows only, formatted with Fmt.
    /// </summary>
    public string Subtotal { get; init; } = "";
    public IReadOnlyList<ResumenLineaVm> Filas { get; init; } = Array.Empty<ResumenLineaVm>();
}
