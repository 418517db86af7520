/*
 * Wraps one circuit model row for an editable WPF grid: each property reads and writes the shared
 * CircuitoSCRow, raises change notifications for itself and for the derived values that depend on
 * it, and then calls the owner's callbacks. Model-changing setters and operations first consult
 * the canEdit delegate, so a locked board turns them into no-ops. Free text typed for type, phase
 * and pipe section is turned into catalogue codes from CubicacionScConfig, and a location typed as
 * a zone range can rebuild the per-floor segments. Floor metres are edited in the ZonaPisos list,
 * which PopulateZonaPisos fills from the model and CommitZonaPisos writes back, so those two calls
 * bracket an edit. Artefactos holds one wrapper per item of row.Artefactos and is kept in step by
 * the add, remove and reload methods.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using MileTo.Wpf.Infrastructure;

namespace MileTo.Wpf.Features.CubicacionSc;

/// <summary>
/// Row del DataGrid de circuitos. Wrappea CircuitoSCRow agregando:
/// - INotifyPropertyChanged por propiedad
/// - Callback al estado (para refrescar TotalMetros/TotalConductor)
/// - Calculos derivados (LargoDerivacion)
/// </summary>
public sealed class CircuitoScRowVm : ViewModelBase
{
    // Tipos hardcoded como fallback si la lista dinámica no está disponible.
    private static readonly string[] TiposFallback = { "A", "E", "CL", "CO", "C", "F" };
    /// <summary>
    /// Only codes accepted by the Fase setter; matching is case-insensitive, so "em" is stored as
    /// "EM".
    /// </summary>
    private static readonly string[] FasesValidas = { "M", "T", "EM" };

    /// <summary>
    /// Supplies the Sistemas, SistemasCircuito and DiametrosTuberia catalogues used for defaults,
    /// code normalization and pipe diameters.
    /// </summary>
    private readonly CubicacionScConfig config;
    /// <summary>
    /// Called after Estado changes, both from the Estado setter and from ToggleDisponible, so the
    /// owner can refresh its board totals.
    /// </summary>
    private readonly Action? onEstadoChanged;
    /// <summary>
    /// Called whenever PisosTramos is replaced, whether by a zone range parsed from Ubicacion,
    /// CommitZonaPisos or a clipboard paste.
    /// </summary>
    private readonly Action? onPisosChanged;
    private readonly Func<bool>? canEdit;
    /// <summary>
    /// Invoked through NotifyModelChanged after every accepted model write, and passed to each
    /// artefact wrapper so their edits reach the same handler.
    /// </summary>
    private readonly Action? onChanged;
    /// <summary>
    /// Used only when parsing a typed location range; PopulateZonaPisos takes its own zone list as
    /// an argument.
    /// </summary>
    private readonly IReadOnlyList<ZonaProyecto> zonas;
    private CircuitoSCRow row => Source;

    /// <summary>
    /// Evaluated on every call, so a lock toggled by the owner takes effect immediately; with no
    /// delegate the row is always editable.
    /// </summary>
    private bool AllowEdit => canEdit?.Invoke() ?? true;
    public bool CanEdit => AllowEdit;

    internal CircuitoSCRow Source { get; }

    public ObservableCollection<ZonaPisoQuickItem> ZonaPisos { get; } = new();

    public CircuitoScRowVm(
        CircuitoSCRow row,
        CubicacionScConfig config,
        IReadOnlyList<ZonaProyecto> zonas,
        Action? onEstadoChanged = null,
        Action? onPisosChanged = null,
        Func<bool>? canEdit = null,
        Action? onChanged = null)
    {
        Source = row;
        this.config = config;
        this.zonas = zonas;
        this.onEstadoChanged = onEstadoChanged;
        this.onPisosChanged = onPisosChanged;
        this.canEdit = canEdit;
        this.onChanged = onChanged;

        // Sólo aplicar el default si el circuito tiene un sistema conocido en la configuración.
        var sistemaConocido = config.Sistemas.Any(s =>
            string.Equals(s.Nombre, row.Sistema, StringComparison.OrdinalIgnoreCase));
        // Unknown systems are left as loaded, so a row whose Sistema does not match any configured
        // entry keeps its stored conductor values.
        if (sistemaConocido) CubicacionSCEngine.ApplySistema(row, row.Sistema, config);

        // The command's CanExecute reuses AllowEdit, so the toggle button is disabled while the
        // board is locked.
        ToggleDisponibleCommand = new RelayCommand(ToggleDisponible, () => AllowEdit);

        // Wrappers share canEdit and onChanged with this row so artefact edits obey the same lock
        // and report to the same owner.
        Artefactos = new ObservableCollection<ArtefactoScRowVm>(
            row.Artefactos.Select(a => new ArtefactoScRowVm(a, canEdit, onChanged)));
    }

    /// <summary>
    /// Compared case-insensitively, so a stored "disponible" still counts as available.
    /// </summary>
    public bool EsDisponible =>
        string.Equals(row.Estado, "Disponible", StringComparison.OrdinalIgnoreCase);

    public System.Windows.Input.ICommand ToggleDisponibleCommand { get; private set; } = null!;

    public void ToggleDisponible()
    {
        if (!AllowEdit) return;
        // "Disponible" flips to "Activo"; every other value, including an empty one, becomes
        // "Disponible".
        row.Estado = EsDisponible ? "Activo" : "Disponible";
        OnPropertyChanged(nameof(EsDisponible));
        OnPropertyChanged(nameof(Estado));
        // Recalcular derivacion del circuito
        OnPropertyChanged(nameof(TotalDucto));
        // TotalDucto2 reads row.EsActivo, so it changes with the state even though no metres were
        // edited.
        OnPropertyChanged(nameof(TotalDucto2));
        OnPropertyChanged(nameof(LargoDerivacion));
        OnPropertyChanged(nameof(LargoDistribucion));
        onEstadoChanged?.Invoke();
        NotifyModelChanged();
    }

    private void NotifyModelChanged() => onChanged?.Invoke();

    // === Getters/Setters proxy con notificacion ===

    public string Id => row.Id;

    public int Numero
    {
        get => row.Numero;
        // Setters follow one pattern: refuse when locked, skip when the value is unchanged so no
        // redundant notification or dirty mark is produced, write the model, raise the property,
        // then call onChanged.
        set { if (!AllowEdit) return; if (row.Numero == value) return; row.Numero = value; OnPropertyChanged(); NotifyModelChanged(); }
    }

    /// <summary>
    /// El "Tipo" se guarda siempre como CODIGO (A/E/CL/CO/F...). Si el usuario escribe
    /// el nombre (Alumbrado/Enchufe/...) o el codigo en el ComboBox editable, se normaliza
    /// al codigo antes de guardar. Asi las queries siempre filtran por codigo y no se rompe
    /// si el usuario tipea "Clima" en vez del codigo "CL".
    /// </summary>
    public string Tipo
    {
        get => row.Tipo;
        set
        {
            // Raising the property even when refusing makes the editable ComboBox drop the typed
            // text and show the stored code again.
            if (!AllowEdit)
            {
                OnPropertyChanged();
                return;
            }
            var normalized = NormalizeSistemaCode(value);
            // Unrecognized input yields null and leaves the stored code alone; the raises below
            // still run so the display reverts to it.
            if (normalized is not null && !string.Equals(row.Tipo, normalized, StringComparison.Ordinal))
            {
                row.Tipo = normalized;
                NotifyModelChanged();
            }
            // Forzamos refresh aun si no cambio el codigo: sirve para que el TextBox/ComboBox
            // muestre el codigo normalizado en vez de lo que tipeo el usuario.
            OnPropertyChanged();
            // TipoNombre is derived from the code, so it is refreshed together with it.
            OnPropertyChanged(nameof(TipoNombre));
        }
    }

    /// <summary>Nombre legible del tipo para mostrar en UI.</summary>
    public string TipoNombre
    {
        get
        {
            // A configured system name wins; the switch below only covers codes missing from the
            // configuration or configured without a name.
            var sistema = config.SistemasCircuito?.FirstOrDefault(s =>
                string.Equals(s.Codigo, row.Tipo, StringComparison.OrdinalIgnoreCase));
            if (sistema is not null && !string.IsNullOrWhiteSpace(sistema.Nombre)) return sistema.Nombre;
            // This switch matches case-sensitively, unlike the configuration lookup above; an
            // unknown code is shown as the code itself.
            return row.Tipo switch
            {
                "A" => "Alumbrado",
                "E" => "Enchufe",
                "CL" => "Clima",
                "CO" => "Computación",
                "C" => "Computación",
                "F" => "Fuerza",
                _ => row.Tipo
            };
        }
    }

    /// <summary>
    /// Tries, in order, configured codes, configured names, the fallback codes, and finally the
    /// fallback names, all case-insensitively after trimming. Example with an empty configuration:
    /// " clima " trims to "clima", matches no fallback code, then matches "Clima" and returns "CL".
    /// Both spellings of "Computación" map to "CO". Returns null for blank or unmatched input.
    /// </summary>
    private string? NormalizeSistemaCode(string? input)
    {
        if (string.IsNullOrWhiteSpace(input)) return null;
        var trimmed = input.Trim();
        var sistemas = config.SistemasCircuito;
        // The configuration is only searched when it has entries; a null or empty list goes
        // straight to the fallbacks.
        if (sistemas is { Count: > 0 })
        {
            var byCode = sistemas.FirstOrDefault(s => string.Equals(s.Codigo, trimmed, StringComparison.OrdinalIgnoreCase));
            if (byCode is not null) return byCode.Codigo;
            var byName = sistemas.FirstOrDefault(s => string.Equals(s.Nombre, trimmed, StringComparison.OrdinalIgnoreCase));
            if (byName is not null) return byName.Codigo;
        }

        var match = TiposFallback.FirstOrDefault(c => string.Equals(c, trimmed, StringComparison.OrdinalIgnoreCase));
        if (match is not null) return match;
        if (string.Equals(trimmed, "Alumbrado", StringComparison.OrdinalIgnoreCase)) return "A";
        if (string.Equals(trimmed, "Enchufe", StringComparison.OrdinalIgnoreCase)) return "E";
        if (string.Equals(trimmed, "Clima", StringComparison.OrdinalIgnoreCase)) return "CL";
        if (string.Equals(trimmed, "Computacion", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(trimmed, "Computación", StringComparison.OrdinalIgnoreCase)) return "CO";
        if (string.Equals(trimmed, "Fuerza", StringComparison.OrdinalIgnoreCase)) return "F";
        return null;
    }

    /// <summary>
    /// Normaliza al codigo si el usuario tipea algo que matchee a un codigo valido.
    /// Si no matchea, devuelve null.
    /// </summary>
    private static string? NormalizeCode(string? input, IReadOnlyList<string> validCodes)
    {
        if (string.IsNullOrWhiteSpace(input)) return null;
        var trimmed = input.Trim();
        // Returns the entry from validCodes rather than the typed text, so the stored casing is
        // always the canonical one.
        return validCodes.FirstOrDefault(c => string.Equals(c, trimmed, StringComparison.OrdinalIgnoreCase));
    }

    public string Descripcion
    {
        get => row.Descripcion;
        set { if (!AllowEdit) return; if (row.Descripcion == value) return; row.Descripcion = value; OnPropertyChanged(); NotifyModelChanged(); }
    }

    public string Ubicacion
    {
        // With floor segments the location is derived: distinct zone names joined by commas, blank
        // names shown as "Sin zona". Example: tramos named "P1", "P1" and "" display as "P1, Sin
        // zona".
        get => row.TienePisos
            ? string.Join(", ", row.PisosTramos.Select(t => string.IsNullOrWhiteSpace(t.ZonaNombre) ? "Sin zona" : t.ZonaNombre).Distinct())
            : row.Ubicacion;
        set
        {
            if (!AllowEdit) return;
            // A derived location cannot be overwritten by typing; the floor segments must be
            // edited instead.
            if (row.TienePisos) return;
            if (row.Ubicacion == (value ?? "")) return;
            row.Ubicacion = value ?? "";
            // The raw text is stored first, then may also be turned into floor segments when it
            // names a range of two known zones.
            TryParseUbicacionRange(row.Ubicacion);
            OnPropertyChanged();
            NotifyModelChanged();
        }
    }

    /// <summary>
    /// Turns text such as "P3 al P1" into one empty segment per active zone in the range. With
    /// active zones ordered S1, P1, P2, P3 the terms resolve to indexes 3 and 1, so segments P1, P2
    /// and P3 are created with zero metres, whichever end was typed first. Any text that does not
    /// split into exactly two terms, or whose terms do not both resolve, leaves the segments
    /// untouched.
    /// </summary>
    private void TryParseUbicacionRange(string value)
    {
        if (string.IsNullOrWhiteSpace(value) || zonas == null) return;
        // Indexes refer to this filtered, Orden-sorted list, so the range follows the project's
        // zone order, not the order of the zonas argument.
        var sortedZonas = zonas.Where(z => z.Activa).OrderBy(z => z.Orden).ToList();
        if (sortedZonas.Count == 0) return;

        var separators = new[] { " al ", " a ", " hasta ", "-" };
        // Splits on any of the separators, so "P1-P3", "P1 a P3" and "P1 hasta P3" all give two
        // terms; a name that itself contains a hyphen yields more parts and no range.
        var parts = value.Split(separators, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 2)
        {
            var term1 = parts[0].Trim();
            var term2 = parts[1].Trim();
            var idx1 = FindZoneIndex(term1, sortedZonas);
            var idx2 = FindZoneIndex(term2, sortedZonas);

            if (idx1 >= 0 && idx2 >= 0)
            {
                var start = Math.Min(idx1, idx2);
                var end = Math.Max(idx1, idx2);
                // Existing segments and their metres are discarded before the range is written.
                row.PisosTramos.Clear();
                for (int i = start; i <= end; i++)
                {
                    var z = sortedZonas[i];
                    row.PisosTramos.Add(new CircuitoPisoTramo
                    {
                        ZonaId = z.Id,
                        ZonaNombre = z.Nombre,
                        MetrosBandeja = 0,
                        MetrosTuberia = 0
                    });
                }
                onPisosChanged?.Invoke();
            }
        }
    }

    /// <summary>
    /// Returns the Orden-sorted index of the first zone matching the term, or -1. Matching is tried
    /// in three passes: an exact case-insensitive name, then one alphanumeric-only name containing
    /// or contained in the term, then equal digits when both sides are basements or both are
    /// floors.
    /// </summary>
    private int FindZoneIndex(string term, IReadOnlyList<ZonaProyecto> sortedZonas)
    {
        term = term.Trim().ToLowerInvariant();

        // Coincidencia exacta
        for (int i = 0; i < sortedZonas.Count; i++)
        {
            if (string.Equals(sortedZonas[i].Nombre, term, StringComparison.OrdinalIgnoreCase))
                return i;
        }

        bool isBasementTerm = IsBasement(term);
        bool isFloorTerm = IsFloor(term);
        var termDigits = ExtractDigits(term);

        for (int i = 0; i < sortedZonas.Count; i++)
        {
            var zName = sortedZonas[i].Nombre.ToLowerInvariant();
            // Stripping spaces and punctuation lets "P-3" compare as "p3" and "Piso 3" as "piso3".
            var normTerm = NormalizeAlphanumeric(term);
            var normZName = NormalizeAlphanumeric(zName);

            // Because containment is checked both ways and zones are visited in order, the first
            // zone that overlaps the term in either direction wins.
            if (normZName.Contains(normTerm) || normTerm.Contains(normZName))
                return i;

            // Coincidencia numérica con prefijo
            if (!string.IsNullOrEmpty(termDigits))
            {
                bool isBasementZone = IsBasement(zName);
                bool isFloorZone = IsFloor(zName);
                var zDigits = ExtractDigits(zName);

                // Example: term "sub 2" against zone "Subterráneo 2" fails the containment check
                // ("sub2" against "subterráneo2") but both extract "2" and both count as
                // basements, so the zone matches; "p3" matches "Piso 3" the same way as floors.
                if (termDigits == zDigits)
                {
                    if (isBasementTerm && isBasementZone) return i;
                    if (isFloorTerm && isFloorZone) return i;
                }
            }
        }
        return -1;
    }

    /// <summary>
    /// A string counts as a basement if it contains "sub", or starts with "s" and has at least one
    /// digit.
    /// </summary>
    private bool IsBasement(string s) => s.Contains("sub") || (s.StartsWith("s") && !string.IsNullOrEmpty(ExtractDigits(s)));
    /// <summary>
    /// A string counts as a floor if it contains "piso" or "nivel", or starts with "p" and has at
    /// least one digit.
    /// </summary>
    private bool IsFloor(string s) => s.Contains("piso") || s.Contains("nivel") || (s.StartsWith("p") && !string.IsNullOrEmpty(ExtractDigits(s)));
    /// <summary>
    /// Concatenates every digit in order, so "Piso 1 Torre 2" yields "12".
    /// </summary>
    private string ExtractDigits(string s) => new string(s.Where(char.IsDigit).ToArray());
    private string NormalizeAlphanumeric(string s) => new string(s.Where(char.IsLetterOrDigit).ToArray());

    public bool TienePisos => row.TienePisos;
    private bool pisosPopupOpen;
    /// <summary>
    /// Pure view state: it is not stored in the model, ignores the edit lock and does not call
    /// onChanged.
    /// </summary>
    public bool PisosPopupOpen
    {
        get => pisosPopupOpen;
        set
        {
            pisosPopupOpen = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Builds one quick-edit item per active zone, in Orden order, carrying over the metres of any
    /// existing segment for that zone and zero for the rest.
    /// </summary>
    public void PopulateZonaPisos(IReadOnlyList<ZonaProyecto> zonasProyecto)
    {
        // Keyed by ZonaId with ordinal comparison; ToDictionary throws if two segments share a
        // ZonaId.
        var existingTramos = row.PisosTramos.ToDictionary(t => t.ZonaId, StringComparer.Ordinal);
        ZonaPisos.Clear();
        var sorted = zonasProyecto.Where(z => z.Activa).OrderBy(z => z.Orden);
        foreach (var zona in sorted)
        {
            existingTramos.TryGetValue(zona.Id, out var tramo);
            var item = new ZonaPisoQuickItem
            {
                ZonaId = zona.Id,
                Nombre = zona.Nombre,
            };
            // Each item reports its own edits so the running total in the popup stays current.
            item.OnChanged = () => OnPropertyChanged(nameof(ZonaPisosTotal));
            item.MetrosBandeja = tramo?.MetrosBandeja ?? 0m;
            item.MetrosTuberia = tramo?.MetrosTuberia ?? 0m;
            ZonaPisos.Add(item);
        }
        // Raised once after the list is rebuilt so the total reflects the loaded metres.
        OnPropertyChanged(nameof(ZonaPisosTotal));
    }

    /// <summary>
    /// Sum of both kinds of metres over all items, active or not. Example: items with 5 + 3 and 2 +
    /// 0 metres give 10.
    /// </summary>
    public decimal ZonaPisosTotal => ZonaPisos.Sum(z => z.MetrosBandeja + z.MetrosTuberia);

    public void CommitZonaPisos()
    {
        if (!AllowEdit) return;
        // Only items reporting EsActiva become segments; the previous segment list is replaced
        // with new objects rather than edited in place.
        var activas = ZonaPisos.Where(z => z.EsActiva).ToList();
        row.PisosTramos = activas.Select(z => new CircuitoPisoTramo
        {
            ZonaId = z.ZonaId,
            ZonaNombre = z.Nombre,
            MetrosBandeja = z.MetrosBandeja,
            MetrosTuberia = z.MetrosTuberia,
        }).ToList();
        // Refreshes the row's own derived values before the owner is told, so both see the new
        // segments.
        NotifyPisosChanged();
        onPisosChanged?.Invoke();
        NotifyModelChanged();
    }

    /// <summary>
    /// Public so the owner can refresh this row after it changes the segments itself; Ubicacion is
    /// included because its text is derived from them.
    /// </summary>
    public void NotifyPisosChanged()
    {
        OnPropertyChanged(nameof(Ubicacion));
        OnPropertyChanged(nameof(TienePisos));
        OnPropertyChanged(nameof(LargoBandeja));
        OnPropertyChanged(nameof(LargoTuberia));
        OnPropertyChanged(nameof(LargoDistribucion));
        OnPropertyChanged(nameof(LargoDerivacion));
        OnPropertyChanged(nameof(TmfCantidad));
        OnPropertyChanged(nameof(TmfMedida));
    }

    public string Estado
    {
        get => row.Estado;
        set
        {
            if (!AllowEdit) return;
            if (row.Estado == value) return;
            row.Estado = value;
            OnPropertyChanged();
            // The derivation and distribution lengths come from the model, so they are re-raised
            // on any state change.
            OnPropertyChanged(nameof(LargoDerivacion));
            OnPropertyChanged(nameof(LargoDistribucion));
            onEstadoChanged?.Invoke();
            NotifyModelChanged();
        }
    }

    public decimal DistanciaTablero
    {
        get => row.DistanciaTablero;
        // Only the derivation length is re-raised here; the distance does not feed the other
        // derived values raised elsewhere.
        set { if (!AllowEdit) return; if (row.DistanciaTablero == value) return; row.DistanciaTablero = value; OnPropertyChanged(); OnPropertyChanged(nameof(LargoDerivacion)); NotifyModelChanged(); }
    }

    /// <summary>Largo total del circuito (distribución en habitaciones). Editable directamente por el usuario.</summary>
    public decimal LargoCircuito
    {
        get => row.LargoCircuito;
        set { if (!AllowEdit) return; if (row.LargoCircuito == value) return; row.LargoCircuito = value; OnPropertyChanged(); OnPropertyChanged(nameof(LargoDistribucion)); OnPropertyChanged(nameof(LargoTuberia)); OnPropertyChanged(nameof(LargoBandeja)); NotifyModelChanged(); }
    }

    /// <summary>
    /// La Fase también se guarda siempre como CODIGO (M/T/EM). Si el usuario tipea
    /// el codigo en el ComboBox editable, se normaliza. Si el codigo no coincide con
    /// ninguno valido, se mantiene el sistema actual.
    /// </summary>
    public string Fase
    {
        get => row.Sistema;
        set
        {
            if (!AllowEdit)
            {
                OnPropertyChanged();
                return;
            }
            // Unlike Tipo, only the three fixed codes are accepted; names are not translated.
            var normalized = NormalizeCode(value, FasesValidas);
            if (normalized is not null && !string.Equals(row.Sistema, normalized, StringComparison.Ordinal))
            {
                // The system is applied through the engine rather than written directly, and the
                // values that may follow from it are re-raised afterwards.
                CubicacionSCEngine.ApplySistema(row, normalized, config);
                OnPropertyChanged(nameof(NumConductores));
                OnPropertyChanged(nameof(MermaPct));
                OnPropertyChanged(nameof(LargoDerivacion));
                OnPropertyChanged(nameof(LargoDistribucion));
                NotifyModelChanged();
            }
            // Siempre refrescar para mostrar codigo normalizado aunque el sistema no haya cambiado
            OnPropertyChanged();
        }
    }

    /// <summary>Fase R/S/T asignada al circuito (opcional). Se usa en el cuadro SEC.</summary>
    public string FaseRst
    {
        get
        {
            // A stored phase wins; otherwise one is resolved from the row with the zero-based
            // position Numero - 1, so circuit 1 passes 0.
            if (!string.IsNullOrWhiteSpace(row.FaseRst))
                return row.FaseRst;

            return CuadroCargasSecEngine.ResolveCircuitPhase(row, row.Numero - 1);
        }
        set
        {
            if (!AllowEdit) return;
            // Example: " r-s-t " becomes "R-S-T"; anything outside R, S, T, R-S-T or empty is
            // dropped without a notification. Storing empty makes the getter fall back to the
            // resolved phase.
            var v = (value ?? "").Trim().ToUpperInvariant();
            if (v is not ("R" or "S" or "T" or "R-S-T" or ""))
                return;
            if (row.FaseRst == v) return;
            row.FaseRst = v;
            OnPropertyChanged();
            NotifyModelChanged();
        }
    }

    /// <summary>Potencia del circuito en vatios para el Cuadro de Cargas SEC.</summary>
    public decimal PotenciaW
    {
        get => row.PotenciaW;
        set
        {
            if (!AllowEdit) return;
            if (row.PotenciaW == value) return;
            // The equality check runs before clamping, so typing -5 over a stored 0 still stores 0
            // and raises the change.
            row.PotenciaW = Math.Max(0m, value);
            OnPropertyChanged();
            OnPropertyChanged(nameof(PotenciaEstimadaW));
            OnPropertyChanged(nameof(PotenciaEstimadaKw));
            NotifyModelChanged();
        }
    }

    public decimal PotenciaEstimadaW => CuadroCargasSecEngine.EstimateCircuitPowerW(row);

    /// <summary>
    /// Watts to kilowatts with two decimals: 1250 W shows 1.25, 1234.5 W shows 1.23.
    /// </summary>
    public decimal PotenciaEstimadaKw => Math.Round(PotenciaEstimadaW / 1000m, 2);

    /// <summary>
    /// "Tuberia" o "Bandeja".
    /// </summary>
    public string TipoRecorrido
    {
        get => row.TipoRecorrido;
        set
        {
            if (!AllowEdit) return;
            if (row.TipoRecorrido == value) return;
            row.TipoRecorrido = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(EsPorTuberia));
            OnPropertyChanged(nameof(EsPorBandeja));
            OnPropertyChanged(nameof(LargoTuberia));
            OnPropertyChanged(nameof(LargoBandeja));
            NotifyModelChanged();
        }
    }

    /// <summary>
    /// Both flags derive from row.EsPorBandeja, so exactly one of them is true at any time.
    /// </summary>
    public bool EsPorTuberia => !row.EsPorBandeja;
    public bool EsPorBandeja => row.EsPorBandeja;

    public string TipoTuberia
    {
        get => row.TipoTuberia;
        set { if (!AllowEdit) return; if (row.TipoTuberia == value) return; row.TipoTuberia = value; OnPropertyChanged(); NotifyModelChanged(); }
    }

    /// <summary>
    /// Guarda la sección con sufijo "mm" siempre (ej: "20mm"). Si el usuario pasa solo
    /// un número lo convierte. También normaliza el código para que coincida con el
    /// formato del catálogo (DiametrosTuberia) — así el combo enlaza correctamente.
    /// </summary>
    public string SeccionTuberia
    {
        get => row.SeccionTuberia;
        set
        {
            if (!AllowEdit)
            {
                OnPropertyChanged();
                return;
            }
            // Unlike the plain setters, the section is normalized before the unchanged check, so
            // "20" and "20mm" count as the same value.
            var normalized = NormalizeDiametro(value);
            if (row.SeccionTuberia != normalized)
            {
                row.SeccionTuberia = normalized;
                // The TMF columns show the primary section and box count, so they follow this
                // value; the secondary section does not affect them.
                OnPropertyChanged(nameof(TmfMedida));
                OnPropertyChanged(nameof(TmfCantidad));
                NotifyModelChanged();
            }
            OnPropertyChanged();
        }
    }

    public string TipoTuberia2
    {
        get => row.TipoTuberia2;
        set { if (!AllowEdit) return; if (row.TipoTuberia2 == value) return; row.TipoTuberia2 = value; OnPropertyChanged(); NotifyModelChanged(); }
    }

    public string SeccionTuberia2
    {
        get => row.SeccionTuberia2;
        set
        {
            if (!AllowEdit)
            {
                OnPropertyChanged();
                return;
            }
            var normalized = NormalizeDiametro(value);
            if (row.SeccionTuberia2 != normalized)
            {
                row.SeccionTuberia2 = normalized;
                NotifyModelChanged();
            }
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Appends "mm" when missing and returns the catalogue's own spelling when one matches
    /// case-insensitively. Example: "20" becomes "20mm", "20MM" becomes the catalogue's "20mm", and
    /// "25 mm" is kept as typed if absent from the catalogue. Blank input returns the current
    /// primary row.SeccionTuberia, for both callers.
    /// </summary>
    private string NormalizeDiametro(string? input)
    {
        if (string.IsNullOrWhiteSpace(input)) return row.SeccionTuberia;
        var trimmed = input.Trim();
        var candidate = trimmed.EndsWith("mm", StringComparison.OrdinalIgnoreCase) ? trimmed : trimmed + "mm";
        // Coincidencia sin distinguir mayúsculas contra el catálogo.
        return config.DiametrosTuberia.FirstOrDefault(d =>
            string.Equals(d, candidate, StringComparison.OrdinalIgnoreCase)) ?? candidate;
    }

    public string TipoBandeja
    {
        get => row.TipoBandeja;
        set { if (!AllowEdit) return; if (row.TipoBandeja == value) return; row.TipoBandeja = value; OnPropertyChanged(); NotifyModelChanged(); }
    }

    public decimal AnchoBandeja
    {
        get => row.AnchoBandeja;
        set { if (!AllowEdit) return; if (row.AnchoBandeja == value) return; row.AnchoBandeja = value; OnPropertyChanged(); NotifyModelChanged(); }
    }

    public string ConductorDerivacion
    {
        get => row.ConductorDerivacion;
        set
        {
            if (!AllowEdit) return;
            if (row.ConductorDerivacion == value) return;
            row.ConductorDerivacion = value;
            OnPropertyChanged();
            NotifyModelChanged();
        }
    }

    public string SeccionDerivacion
    {
        get => row.SeccionDerivacion;
        set { if (!AllowEdit) return; if (row.SeccionDerivacion == value) return; row.SeccionDerivacion = value; OnPropertyChanged(); NotifyModelChanged(); }
    }

    public string ConductorDistribucion
    {
        get => row.ConductorDistribucion;
        set
        {
            if (!AllowEdit) return;
            if (row.ConductorDistribucion == value) return;
            row.ConductorDistribucion = value;
            OnPropertyChanged();
            NotifyModelChanged();
        }
    }
    public string SeccionDistribucion
    {
        get => row.SeccionDistribucion;
        set
        {
            if (!AllowEdit) return;
            if (row.SeccionDistribucion == value) return;
            row.SeccionDistribucion = value;
            OnPropertyChanged();
            NotifyModelChanged();
        }
    }

    public decimal NumConductores
    {
        get => row.NumConductores;
        // The conductor count feeds both conductor lengths, so both are re-raised.
        set { if (!AllowEdit) return; if (row.NumConductores == value) return; row.NumConductores = value; OnPropertyChanged(); OnPropertyChanged(nameof(LargoDerivacion)); OnPropertyChanged(nameof(LargoDistribucion)); NotifyModelChanged(); }
    }
    public decimal MermaPct
    {
        get => row.MermaPct;
        set { if (!AllowEdit) return; if (row.MermaPct == value) return; row.MermaPct = value; OnPropertyChanged(); OnPropertyChanged(nameof(LargoDerivacion)); OnPropertyChanged(nameof(LargoDistribucion)); NotifyModelChanged(); }
    }

    public decimal Cajas58
    {
        get => row.Cajas58;
        // Each box count feeds TotalCajas, so it is re-raised with every box setter.
        set { if (!AllowEdit) return; if (row.Cajas58 == value) return; row.Cajas58 = value; OnPropertyChanged(); OnPropertyChanged(nameof(TotalCajas)); NotifyModelChanged(); }
    }

    public decimal Cajas100x100
    {
        get => row.Cajas100x100;
        set { if (!AllowEdit) return; if (row.Cajas100x100 == value) return; row.Cajas100x100 = value; OnPropertyChanged(); OnPropertyChanged(nameof(TotalCajas)); NotifyModelChanged(); }
    }

    public decimal Cajas100x65
    {
        get => row.Cajas100x65;
        set { if (!AllowEdit) return; if (row.Cajas100x65 == value) return; row.Cajas100x65 = value; OnPropertyChanged(); OnPropertyChanged(nameof(TotalCajas)); NotifyModelChanged(); }
    }

    public decimal MontajesAlumbrado
    {
        get => row.MontajesAlumbrado;
        set { if (!AllowEdit) return; if (row.MontajesAlumbrado == value) return; row.MontajesAlumbrado = value; OnPropertyChanged(); NotifyModelChanged(); }
    }

    /// <summary>
    /// Counts boxes only when there is pipe length, rounding half away from zero: 2.5 effective
    /// boxes gives 3.
    /// </summary>
    public int TmfCantidad => row.LargoTuberia > 0 ? (int)Math.Round(row.TotalCajasEfectivas, MidpointRounding.AwayFromZero) : 0;
    /// <summary>
    /// Shows a dash instead of a section when the circuit has no pipe length.
    /// </summary>
    public string TmfMedida => row.LargoTuberia > 0 ? SeccionTuberia : "—";

    public int TotalCajas => row.TotalCajas;

    public decimal TotalDucto => row.MetrosTuberia;
    /// <summary>
    /// Secondary pipe length counts only while the row reports EsActivo.
    /// </summary>
    public decimal TotalDucto2 => row.EsActivo ? row.LargoTuberia2 : 0m;
    public decimal LargoDerivacion => row.LargoDerivacion;
    public decimal LargoDistribucion => row.LargoDistribucion;

    /// <summary>
    /// Propiedades manuales de tubería y bandeja para poder editar el largo directamente
    /// en lugar de depender solo de la edición por pisos/zonas.
    /// </summary>
    public decimal LargoTuberia
    {
        get => row.LargoTuberia;
        set
        {
            if (!AllowEdit) return;
            // The getter reads LargoTuberia but the setter compares and writes MetrosTuberia, then
            // rebuilds LargoCircuito as pipe plus tray. Example: 12 m of tray and 8 m typed here
            // give LargoCircuito 20.
            if (row.MetrosTuberia != value)
            {
                row.MetrosTuberia = value;
                row.LargoCircuito = row.MetrosBandeja + row.MetrosTuberia;
                OnPropertyChanged();
                OnPropertyChanged(nameof(TotalDucto));
                OnPropertyChanged(nameof(LargoDerivacion));
                OnPropertyChanged(nameof(TmfCantidad));
                OnPropertyChanged(nameof(TmfMedida));
                NotifyModelChanged();
            }
        }
    }

    /// <summary>LargoTuberia2: largo de la tubería secundaria.</summary>
    public decimal LargoTuberia2
    {
        get => row.LargoTuberia2;
        set
        {
            if (!AllowEdit) return;
            // Written to MetrosTuberia2 and read back through LargoTuberia2; LargoCircuito is not
            // touched by the secondary pipe.
            if (row.MetrosTuberia2 != value)
            {
                row.MetrosTuberia2 = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(TotalDucto2));
                OnPropertyChanged(nameof(LargoDerivacion));
                NotifyModelChanged();
            }
        }
    }

    public decimal LargoBandeja
    {
        get => row.LargoBandeja;
        set
        {
            if (!AllowEdit) return;
            if (row.MetrosBandeja != value)
            {
                row.MetrosBandeja = value;
                // Same rebuild as the pipe setter: tray plus pipe metres become the new
                // LargoCircuito.
                row.LargoCircuito = row.MetrosBandeja + row.MetrosTuberia;
                OnPropertyChanged();
                OnPropertyChanged(nameof(LargoDistribucion));
                NotifyModelChanged();
            }
        }
    }

    // === ARTEFACTOS (N:N granular con zona) ===

    public ObservableCollection<ArtefactoScRowVm> Artefactos { get; }

    public bool TieneArtefactos => row.Artefactos.Count > 0;
    /// <summary>
    /// Math.Round on a decimal rounds half to even, so quantities summing to 2.5 show 2.
    /// </summary>
    public int ArtefactosCantidadTotal => (int)Math.Round(row.Artefactos.Sum(a => a.Cantidad));
    /// <summary>
    /// Zones with quantity zero are ignored and a null ZonaId counts as one shared "" zone.
    /// Example: items in zones Z1, Z1 and null with positive quantities count 2.
    /// </summary>
    public int ArtefactosZonasConteo => row.Artefactos.Where(a => a.Cantidad > 0).Select(a => a.ZonaId ?? "").Distinct().Count();
    /// <summary>
    /// Example: 5 units in 2 zones show "5 u · 2 z"; with no items the cell offers "+ Elementos".
    /// </summary>
    public string ArtefactosResumen => TieneArtefactos ? $"{ArtefactosCantidadTotal} u · {ArtefactosZonasConteo} z" : "+ Elementos";

    /// <summary>
    /// A non-positive quantity is stored as 1, and blank names are ignored; the model item and its
    /// wrapper are appended together so both lists stay in the same order.
    /// </summary>
    public void AddArtefacto(string nombre, string? categoria, decimal cantidad, decimal alturaBajada = 0m)
    {
        if (!AllowEdit) return;
        if (string.IsNullOrWhiteSpace(nombre)) return;
        var artefacto = new ArtefactoSCRow
        {
            Nombre = nombre.Trim(),
            Categoria = categoria,
            Cantidad = cantidad <= 0 ? 1 : cantidad,
            AlturaBajada = alturaBajada,
        };
        row.Artefactos.Add(artefacto);
        Artefactos.Add(new ArtefactoScRowVm(artefacto, canEdit, onChanged));
        NotifyArtefactosResumen();
    }

    public void RemoveArtefacto(ArtefactoScRowVm vm)
    {
        if (!AllowEdit) return;
        // Removal is by reference: the wrapper's Source must be the same object held in
        // row.Artefactos.
        row.Artefactos.Remove(vm.Source);
        Artefactos.Remove(vm);
        NotifyArtefactosResumen();
    }

    /// <summary>Sincroniza Artefactos (observable) desde row.Artefactos (modelo). Útil tras deserializar.</summary>
    public void ReloadArtefactos()
    {
        // All wrappers are rebuilt, so wrappers held elsewhere no longer mirror the list.
        Artefactos.Clear();
        foreach (var a in row.Artefactos)
            Artefactos.Add(new ArtefactoScRowVm(a, canEdit, onChanged));
        NotifyArtefactosResumen();
    }

    private void NotifyArtefactosResumen()
    {
        OnPropertyChanged(nameof(TieneArtefactos));
        OnPropertyChanged(nameof(ArtefactosCantidadTotal));
        OnPropertyChanged(nameof(ArtefactosZonasConteo));
        OnPropertyChanged(nameof(ArtefactosResumen));
        // TmfCantidad is included because the effective box count is read from the model alongside
        // the artefacts.
        OnPropertyChanged(nameof(TmfCantidad));
    }

    /// <summary>
    /// Copies the template's values onto this row, keeping its own Id and Numero. Tramos and items
    /// are deep-copied into new objects, so later edits to the template do not reach this row. The
    /// model is written directly, so no per-property notifications or onChanged callbacks fire
    /// while copying; the changed values are raised at the end and the owner is told through
    /// onPisosChanged. The caller marks the change and refreshes the board's totals.
    /// </summary>
    public void ApplyClipboardFrom(CircuitoSCRow template)
    {
        if (!AllowEdit) return;
        row.Tipo = template.Tipo;
        row.Estado = template.Estado;
        row.Descripcion = template.Descripcion;
        row.Ubicacion = template.Ubicacion;
        row.DistanciaTablero = template.DistanciaTablero;
        row.LargoCircuito = template.LargoCircuito;
        row.MetrosBandeja = template.MetrosBandeja;
        row.MetrosTuberia = template.MetrosTuberia;
        // New segment objects are built so the pasted row never shares a segment with the
        // template.
        row.PisosTramos = template.PisosTramos.Select(t => new CircuitoPisoTramo
        {
            ZonaId = t.ZonaId,
            ZonaNombre = t.ZonaNombre,
            MetrosBandeja = t.MetrosBandeja,
            MetrosTuberia = t.MetrosTuberia,
        }).ToList();
        row.TipoRecorrido = template.TipoRecorrido;
        row.TipoTuberia = template.TipoTuberia;
        row.SeccionTuberia = template.SeccionTuberia;
        row.TipoTuberia2 = template.TipoTuberia2;
        row.SeccionTuberia2 = template.SeccionTuberia2;
        row.MetrosTuberia2 = template.MetrosTuberia2;
        row.TipoBandeja = template.TipoBandeja;
        row.AnchoBandeja = template.AnchoBandeja;
        row.ConductorDerivacion = template.ConductorDerivacion;
        row.SeccionDerivacion = template.SeccionDerivacion;
        row.ConductorDistribucion = template.ConductorDistribucion;
        row.SeccionDistribucion = template.SeccionDistribucion;
        row.NumConductores = template.NumConductores;
        // Sistema is assigned directly rather than through ApplySistema, so NumConductores and
        // MermaPct come from the template as copied above and below.
        row.Sistema = template.Sistema;
        row.MermaPct = template.MermaPct;
        // A new list replaces row.Artefactos, so the existing wrappers point at the old items
        // until ReloadArtefactos rebuilds them.
        row.Artefactos = template.Artefactos.Select(a => new ArtefactoSCRow
        {
            Nombre = a.Nombre,
            Categoria = a.Categoria,
            Cantidad = a.Cantidad,
            ZonaId = a.ZonaId,
            AlturaBajada = a.AlturaBajada,
        }).ToList();
        row.SensoresMovimiento = template.SensoresMovimiento;
        row.Senaleticas = template.Senaleticas;
        row.CintaLedMts = template.CintaLedMts;
        row.MontajesAlumbrado = template.MontajesAlumbrado;
        row.Cajas58 = template.Cajas58;
        row.Cajas100x100 = template.Cajas100x100;
        row.Cajas100x65 = template.Cajas100x65;
        // Must run after row.Artefactos is replaced, otherwise the grid would keep showing the
        // previous row's items.
        ReloadArtefactos();
        // FaseRst, PotenciaW and Numero are not among the copied fields, so this row keeps its own
        // values for them.
        OnPropertyChanged(nameof(Tipo)); OnPropertyChanged(nameof(Fase));
        OnPropertyChanged(nameof(Descripcion)); OnPropertyChanged(nameof(Ubicacion));
        OnPropertyChanged(nameof(TienePisos)); OnPropertyChanged(nameof(LargoBandeja));
        OnPropertyChanged(nameof(LargoTuberia));
        OnPropertyChanged(nameof(LargoDistribucion)); OnPropertyChanged(nameof(LargoDerivacion));
        OnPropertyChanged(nameof(ConductorDistribucion)); OnPropertyChanged(nameof(SeccionDistribucion));
        OnPropertyChanged(nameof(ConductorDerivacion)); OnPropertyChanged(nameof(SeccionDerivacion));
        OnPropertyChanged(nameof(TipoTuberia)); OnPropertyChanged(nameof(SeccionTuberia));
        OnPropertyChanged(nameof(TipoTuberia2)); OnPropertyChanged(nameof(SeccionTuberia2));
        OnPropertyChanged(nameof(LargoTuberia2)); OnPropertyChanged(nameof(TotalDucto2));
        OnPropertyChanged(nameof(MontajesAlumbrado));
        OnPropertyChanged(nameof(Cajas58)); OnPropertyChanged(nameof(Cajas100x100));
        OnPropertyChanged(nameof(Cajas100x65));
        OnPropertyChanged(nameof(TmfCantidad)); OnPropertyChanged(nameof(TmfMedida));
        OnPropertyChanged(nameof(Estado)); OnPropertyChanged(nameof(EsDisponible));
        OnPropertyChanged(nameof(TipoNombre)); OnPropertyChanged(nameof(DistanciaTablero));
        OnPropertyChanged(nameof(LargoCircuito)); OnPropertyChanged(nameof(TipoRecorrido));
        OnPropertyChanged(nameof(EsPorTuberia)); OnPropertyChanged(nameof(EsPorBandeja));
        OnPropertyChanged(nameof(TipoBandeja)); OnPropertyChanged(nameof(AnchoBandeja));
        OnPropertyChanged(nameof(NumConductores)); OnPropertyChanged(nameof(MermaPct));
        OnPropertyChanged(nameof(TotalCajas)); OnPropertyChanged(nameof(TotalDucto));
        OnPropertyChanged(nameof(PotenciaEstimadaW)); OnPropertyChanged(nameof(PotenciaEstimadaKw));
        // Segments were replaced directly above, so the owner is told through the floor callback;
        // onEstadoChanged and onChanged are not invoked here.
        onPisosChanged?.Invoke();
    }
}
