/*
 * Maps a family name to a resource type code, either EQ or MAT.
 */
using System;

namespace MileTo;

public static class TipoRecursoFamilia
{
    public const string Equipo = "EQ";
    public const string Material = "MAT";

    /// <summary>
    /// After normalizing, a family whose canonical key is PROTECCIONES is material; one whose
    /// natural target is TABLEROS or EQUIPOS is equipment; any other family is material.
    /// </summary>
    public static bool EsFamiliaEquipo(string? familia)
    {
        var f = FamilyPresentationDefaults.Normalize(familia);
        if (ElectricalFamilyCatalog.ClaveCanonica(f) == "PROTECCIONES")
            return false;
        var target = FamilyPresentationDefaults.NaturalCanonicalTarget(f);
        return target == "TABLEROS"
            || target == "EQUIPOS";
    }

    public static string Resolver(string? familia) => EsFamiliaEquipo(familia) ? Equipo : Material;
}
