/*
 * Defines a fixed set of scopes for unsaved project changes, each pairing a lowercase key with a
 * ProjectSessionChangeKind and a flag for whether it marks the project dirty. Parse maps loose
 * strings, including Spanish and English aliases, onto the shared instances through a
 * case-insensitive key table. Keys it does not know get a fresh scope of kind Unknown. Equality
 * and hashing depend only on the key, ignoring case, so two separately parsed unknown scopes with
 * the same key compare equal.
 */
using System;
using System.Collections.Generic;

namespace MileTo;

/// <summary>
/// Bandera tipada por dominio para marcar proyecto con cambios sin guardar.
/// Evita dispersión de strings ("itemizado", "qty", etc.) en distintas partes de la app.
/// </summary>
public sealed class ProjectDirtyScope : IEquatable<ProjectDirtyScope>
{
    public static ProjectDirtyScope ProjectInfo { get; } = new("project_info", ProjectSessionChangeKind.ProjectInfo);
    public static ProjectDirtyScope Itemizado { get; } = new("itemizado", ProjectSessionChangeKind.Itemizado);
    public static ProjectDirtyScope Materiales { get; } = new("materiales", ProjectSessionChangeKind.Materiales);
    public static ProjectDirtyScope Cubicacion { get; } = new("cubicacion", ProjectSessionChangeKind.Cubicacion);
    /// <summary>
    /// Several scopes, this one among them, have no kind of their own and report
    /// ProjectSessionChangeKind.Unknown; only the key tells them apart.
    /// </summary>
    public static ProjectDirtyScope CubicacionSc { get; } = new("cubicacion_sc", ProjectSessionChangeKind.Unknown);
    public static ProjectDirtyScope Plantillas { get; } = new("plantillas", ProjectSessionChangeKind.Plantillas);
    public static ProjectDirtyScope ConjuntosElectricos { get; } = new("conjuntos_electricos", ProjectSessionChangeKind.Unknown);
    public static ProjectDirtyScope Apu { get; } = new("apu", ProjectSessionChangeKind.Apu);
    public static ProjectDirtyScope OrdenesCambio { get; } = new("ordenes_cambio", ProjectSessionChangeKind.OrdenesCambio);
    public static ProjectDirtyScope Versiones { get; } = new("versiones", ProjectSessionChangeKind.Versiones);
    public static ProjectDirtyScope QtyHeaders { get; } = new("qty_headers", ProjectSessionChangeKind.QtyHeaders);
    public static ProjectDirtyScope Zonas { get; } = new("zonas", ProjectSessionChangeKind.Zonas);
    public static ProjectDirtyScope Solicitudes { get; } = new("solicitudes", ProjectSessionChangeKind.Unknown);
    public static ProjectDirtyScope Epp { get; } = new("epp", ProjectSessionChangeKind.Unknown);
    public static ProjectDirtyScope ClosingPolicy { get; } = new("closing_policy", ProjectSessionChangeKind.Unknown);
    public static ProjectDirtyScope GastosOperacionales { get; } = new("gastos_operacionales", ProjectSessionChangeKind.Unknown);
    public static ProjectDirtyScope NegotiatedDiscounts { get; } = new("negotiated_discounts", ProjectSessionChangeKind.Unknown);
    public static ProjectDirtyScope StaffingPlan { get; } = new("staffing_plan", ProjectSessionChangeKind.Unknown);
    public static ProjectDirtyScope EstadosPago { get; } = new("estados_pago", ProjectSessionChangeKind.Unknown);
    /// <summary>
    /// Saved and Reset are the only scopes built with TracksDirty false.
    /// </summary>
    public static ProjectDirtyScope Saved { get; } = new("saved", ProjectSessionChangeKind.Saved, tracksDirty: false);
    public static ProjectDirtyScope Reset { get; } = new("reset", ProjectSessionChangeKind.Reset, tracksDirty: false);

    /// <summary>
    /// Maps each key to its shared instance, ignoring case, so Parse returns the same object for a
    /// known key. It must stay below the properties above, because static initializers run in
    /// textual order; if it were placed earlier, those properties would still be null here and
    /// reading .Key would throw.
    /// </summary>
    private static readonly Dictionary<string, ProjectDirtyScope> ByKey =
        new(StringComparer.OrdinalIgnoreCase)
        {
            [ProjectInfo.Key] = ProjectInfo,
            [Itemizado.Key] = Itemizado,
            [Materiales.Key] = Materiales,
            [Cubicacion.Key] = Cubicacion,
            [CubicacionSc.Key] = CubicacionSc,
            [Plantillas.Key] = Plantillas,
            [ConjuntosElectricos.Key] = ConjuntosElectricos,
            [Apu.Key] = Apu,
            [OrdenesCambio.Key] = OrdenesCambio,
            [Versiones.Key] = Versiones,
            [QtyHeaders.Key] = QtyHeaders,
            [Zonas.Key] = Zonas,
            [Solicitudes.Key] = Solicitudes,
            [Epp.Key] = Epp,
            [ClosingPolicy.Key] = ClosingPolicy,
            [GastosOperacionales.Key] = GastosOperacionales,
            [NegotiatedDiscounts.Key] = NegotiatedDiscounts,
            [StaffingPlan.Key] = StaffingPlan,
            [EstadosPago.Key] = EstadosPago,
            [Saved.Key] = Saved,
            [Reset.Key] = Reset
        };

    /// <summary>
    /// The constructor is private, so instances come only from the static properties or from Parse.
    /// </summary>
    private ProjectDirtyScope(string key, ProjectSessionChangeKind changeKind, bool tracksDirty = true)
    {
        Key = key;
        ChangeKind = changeKind;
        TracksDirty = tracksDirty;
    }

    public string Key { get; }
    public ProjectSessionChangeKind ChangeKind { get; }
    public bool TracksDirty { get; }

    /// <summary>
    /// Convierte strings ya existentes en código a scopes tipados.
    /// </summary>
    public static ProjectDirtyScope Parse(string? raw)
    {
        // Null, empty or whitespace input yields ProjectInfo instead of an error.
        if (string.IsNullOrWhiteSpace(raw))
            return ProjectInfo;

        // Trimming and lowercasing first lets " APU " match the same case as "apu".
        var normalized = raw.Trim().ToLowerInvariant();
        // Turns aliases into canonical keys. For example, "Templates" becomes "templates", which
        // maps to the Plantillas key. "calc" maps to "calculadora", which has no entry in ByKey
        // and so becomes a new Unknown scope. Any string not listed passes through as its
        // normalized form.
        var canonicalKey = normalized switch
        {
            "plantillas" or "template" or "templates" => Plantillas.Key,
            "conjuntos" or "conjuntos_electricos" => ConjuntosElectricos.Key,
            "hoja_costo" or "apu" or "apus" => Apu.Key,
            "ordenes" or "ordenes_cambio" or "change_orders" => OrdenesCambio.Key,
            "versions" or "versiones" or "version" => Versiones.Key,
            "qty" or "qty_headers" or "cantidad_headers" => QtyHeaders.Key,
            "calc" or "calculadora" => "calculadora",
            "materiales" or "material" => Materiales.Key,
            "itemizado" or "item" => Itemizado.Key,
            "cubicacion" or "cubicación" => Cubicacion.Key,
            "csc" or "c.sc" or "cubicacion_sc" => CubicacionSc.Key,
            "reset" => Reset.Key,
            "saved" => Saved.Key,
            "proyecto" or "project" or "project_info" => ProjectInfo.Key,
            "epp" => Epp.Key,
            "solicitudes" => Solicitudes.Key,
            "closing_policy" => ClosingPolicy.Key,
            "zonas" => Zonas.Key,
            "gastos_operacionales" or "go" => GastosOperacionales.Key,
            "descuentos" or "negotiated_discounts" => NegotiatedDiscounts.Key,
            "staffing" or "staffing_plan" => StaffingPlan.Key,
            "estados_pago" or "estados de pago" => EstadosPago.Key,
            _ => normalized
        };

        // Known keys return the shared instance, keeping its ChangeKind and TracksDirty.
        if (ByKey.TryGetValue(canonicalKey, out var known))
            return known;

        // Compatibilidad: permite scopes explícitos no previstos sin romper llamados históricos.
        return new ProjectDirtyScope(canonicalKey, ProjectSessionChangeKind.Unknown);
    }

    public static bool TryParse(string? raw, out ProjectDirtyScope scope)
    {
        // Parse never fails and never returns null, so this always reports success.
        scope = Parse(raw);
        return true;
    }

    public bool Equals(ProjectDirtyScope? other) =>
        other is not null &&
        string.Equals(Key, other.Key, StringComparison.OrdinalIgnoreCase);

    public override bool Equals(object? obj) => obj is ProjectDirtyScope other && Equals(other);

    /// <summary>
    /// Uses the same case-insensitive comparer as Equals, so equal scopes hash alike in
    /// dictionaries and sets.
    /// </summary>
    public override int GetHashCode() => StringComparer.OrdinalIgnoreCase.GetHashCode(Key);

    public override string ToString() => Key;
}
