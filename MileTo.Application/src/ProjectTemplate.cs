using System;
using System.Collections.Generic;

namespace MileTo;

/// <summary>
/// Una fila/partida dentro de una plantilla. Sin forcePartidaId: las instancias
/// de la plantilla siempre reciben un Guid nuevo al aplicarse (evita colisiones
/// de PartidaId entre varias plantillas).
/// </summary>
public sealed class ProjectTemplateItemRow
{
    public string Item { get; init; } = "";
    public string Descripcion { get; init; } = "";
    public bool EsTitulo { get; init; }
    public string Unidad { get; init; } = "GL";
    public decimal Cantidad { get; init; } = 1m;
    public int NivelJerarquico { get; init; } = 1;

    public ProjectTemplateItemRow() { }

    public ProjectTemplateItemRow(
        string item,
        string descripcion,
        bool esTitulo = false,
        string unidad = "GL",
        decimal cantidad = 1m,
        int nivel = 1)
    {
        Item = item;
        Descripcion = descripcion;
        EsTitulo = esTitulo;
        Unidad = unidad;
        Cantidad = cantidad;
        NivelJerarquico = nivel;
    }
}

/// <summary>
/// Plantilla editable de partidas/jerarquía: base para crear obras nuevas.
/// </summary>
public sealed class ProjectTemplate
{
    public string Id { get; init; } = "";
    public string Nombre { get; init; } = "";
    public string Subtitulo { get; init; } = "";
    public string Descripcion { get; init; } = "";
    public string NormaSec { get; init; } = "";
    public string Icono { get; init; } = "📋";
    public bool EsEnBlanco { get; init; }
    public IReadOnlyList<ProjectTemplateItemRow> Filas { get; init; } = Array.Empty<ProjectTemplateItemRow>();

    public int PartidasCount => Filas?.Count ?? 0;

    /// <summary>
    /// Genera las filas de itemizado de una nueva obra a partir de la plantilla,
    /// normalizando jerarquía y asignando un Guid nuevo a cada partida.
    /// </summary>
    public List<ItemizadoRow> CreateInstanceRows()
    {
        var rows = new List<ItemizadoRow>();
        if (EsEnBlanco || Filas == null || Filas.Count == 0)
            return rows;

        // Rows before the first title attach to parent "1".
        var currentParentId = "1";
        foreach (var source in Filas)
        {
            var row = new ItemizadoRow
            {
                PartidaId = Guid.NewGuid(),
                Item = source.Item,
                Descripcion = source.Descripcion,
                Unidad = source.Unidad,
                CantidadOriginal = source.Cantidad,
                Cantidad = source.EsTitulo ? 0m : source.Cantidad,
                EsTitulo = source.EsTitulo,
                NivelJerarquico = source.NivelJerarquico,
                WBSCode = ItemizadoHierarchyRules.NormalizeIdFromItem(source.Item)
            };

            // A title becomes the parent for every following non-title row until the next title.
            if (source.EsTitulo)
            {
                currentParentId = ItemizadoHierarchyRules.NormalizeTitleId(source.Item);
                row.Id = currentParentId;
                row.ParentId = "";
            }
            else
            {
                row.ParentId = currentParentId;
                // Child ids are derived from rows already added, so row order in the template
                // decides numbering.
                row.Id = ItemizadoHierarchyRules.NextChildId(rows, currentParentId);
            }

            rows.Add(row);
        }

        return rows;
    }

    public override string ToString() => $"{Icono} {Nombre}";
}
