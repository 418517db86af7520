/*
 * Helpers for templates that nest other templates: spotting item lines that point to another
 * template, resolving the name they point to, checking whether a new reference would close a loop,
 * choosing a free template name and merging quantity rows. WouldCreateCycle follows links using
 * IsTemplateReference and TemplateReferenceName, so those two methods decide which lines count as
 * links. Every name comparison ignores case.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MileTo;

public static class TemplateRules
{
    public static bool IsTemplateReference(TemplateItemRow item)
    {
        if (item == null)
        {
            return false;
        }

        // Null fields count as empty. Clase and Tipo are trimmed before the case-insensitive
        // match, so " tpl " also counts.
        return string.Equals((item.Clase ?? "").Trim(), "PLANTILLA", StringComparison.OrdinalIgnoreCase)
               || string.Equals((item.Tipo ?? "").Trim(), "TPL", StringComparison.OrdinalIgnoreCase);
    }

    public static string TemplateReferenceName(TemplateItemRow item)
    {
        if (item == null)
        {
            return "";
        }

        // SubPlantilla wins over Codigo, so an empty return means neither field holds a name.
        var referenced = (item.SubPlantilla ?? "").Trim();
        if (string.IsNullOrWhiteSpace(referenced))
        {
            referenced = (item.Codigo ?? "").Trim();
        }

        return referenced;
    }

    public static bool WouldCreateCycle(string parentTemplateName, string childTemplateName, IReadOnlyList<TemplateRow> plantillas)
    {
        ArgumentNullException.ThrowIfNull(plantillas);

        var parent = (parentTemplateName ?? "").Trim();
        var child = (childTemplateName ?? "").Trim();
        // A blank name on either side returns false instead of throwing.
        if (string.IsNullOrWhiteSpace(parent) || string.IsNullOrWhiteSpace(child))
        {
            return false;
        }

        // Referencing the same template is the minimal recursive loop.
        if (string.Equals(parent, child, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Depth-first search that starts at the child and follows references. Reaching the parent
        // means the new parent-to-child link would close a loop. Example: B already references A,
        // and A now wants to add B. Then parent is A and child is B, Visit(B) finds the line
        // pointing to A, and the result is true.
        bool Visit(string name)
        {
            if (string.Equals(name, parent, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // The visited set stops the search from looping on cycles that exist already but do
            // not pass through the parent.
            if (!visited.Add(name))
            {
                return false;
            }

            var tpl = plantillas.FirstOrDefault(p => string.Equals(p.Nombre.Trim(), name.Trim(), StringComparison.OrdinalIgnoreCase));
            // A referenced name with no matching template is treated as a dead end, not an error.
            if (tpl == null)
            {
                return false;
            }

            foreach (var line in tpl.Items.Where(IsTemplateReference))
            {
                var next = TemplateReferenceName(line);
                if (!string.IsNullOrWhiteSpace(next) && Visit(next))
                {
                    return true;
                }
            }

            return false;
        }

        return Visit(child);
    }

    public static string UniqueTemplateName(string baseName, IReadOnlyList<TemplateRow> plantillas)
    {
        ArgumentNullException.ThrowIfNull(plantillas);

        var candidate = baseName ?? "";
        var suffix = 2;
        // Existing names are trimmed before comparing. If "Base" and "Base 2" both exist, the loop
        // returns "Base 3".
        while (plantillas.Any(p => string.Equals(p.Nombre.Trim(), candidate, StringComparison.OrdinalIgnoreCase)))
        {
            candidate = $"{baseName} {suffix}";
            suffix++;
        }

        return candidate;
    }

    public static List<CubicacionRow> MergeRows(IEnumerable<CubicacionRow> rows)
    {
        ArgumentNullException.ThrowIfNull(rows);

        // Rows merge when code, type, unit and area match after trimming and ignoring case, and
        // both unit prices are equal. Rows that share a code but differ in price stay separate.
        // Quantities are summed, and every other field comes from the first row of the group.
        return rows
            .GroupBy(x => (
                Codigo: (x.Codigo ?? "").Trim().ToUpperInvariant(),
                Tipo: (x.Tipo ?? "").Trim().ToUpperInvariant(),
                Unidad: (x.Unidad ?? "").Trim().ToUpperInvariant(),
                Area: (x.Area ?? "").Trim().ToUpperInvariant(),
                MatUf: x.MatUf,
                MoUf: x.MoUf))
            .Select(g =>
            {
                var first = g.First();
                return new CubicacionRow
                {
                    ItemId = first.ItemId,
                    Tipo = first.Tipo,
                    Codigo = first.Codigo,
                    Descripcion = first.Descripcion,
                    Unidad = first.Unidad,
                    Cantidad = g.Sum(x => x.Cantidad),
                    MatUf = first.MatUf,
                    MoUf = first.MoUf,
                    Area = first.Area
                };
            })
            .OrderBy(x => x.Tipo)
            .ThenBy(x => x.Codigo)
            .ToList();
    }
}
