/*
 * Checks a loaded budget project and gathers every finding into one BudgetValidationResult instead
 * of throwing. Each finding carries a severity, a section name, a code, a message and, where
 * available, a target identifier. ValidateProject runs ValidateBudget over the project info,
 * itemizado, materiales, cubicación and plantillas, then adds version and APU findings to that
 * same result. Later sections cross-check earlier lists: cubicación lines against itemizado Ids
 * and material codes, plantillas against material codes and template names, and APUs against
 * itemizado Ids. Every lookup and duplicate set ignores case, so the first occurrence passes and
 * each later repeat is reported.
 */
namespace MileTo;

public sealed class ValidationService : IValidationService
{
    public BudgetValidationResult ValidateProject(ProjectFileData? project)
    {
        // A null project yields a result with this single error, and no other check runs.
        if (project is null)
        {
            var empty = new BudgetValidationResult();
            empty.Add(BudgetValidationSeverity.Error, "Proyecto", "VAL-PRJ-000", "El proyecto no puede ser nulo.");
            return empty;
        }

        // ValidateBudget creates the result and the next two calls append to it, so findings come
        // out in this order: budget sections, then versions, then APUs.
        var result = ValidateBudget(project.Proyecto, project.Itemizado, project.Materiales, project.Cubicacion, project.Plantillas);

        ValidateVersions(project.Versiones, result);
        ValidateApus(project.Apus, project.Itemizado, result);

        return result;
    }

    public BudgetValidationResult ValidateBudget(
        ProjectInfoRow proyecto,
        IEnumerable<ItemizadoRow> itemizado,
        IEnumerable<MaterialRow> materiales,
        IEnumerable<CubicacionRow> cubicacion,
        IEnumerable<TemplateRow> plantillas)
    {
        var result = new BudgetValidationResult();
        // Null collections become empty lists. ToList lets each list be counted and read more than
        // once, since ValidateCubicacion and ValidatePlantillas read items and mats again.
        var items = (itemizado ?? Enumerable.Empty<ItemizadoRow>()).ToList();
        var mats = (materiales ?? Enumerable.Empty<MaterialRow>()).ToList();
        var cub = (cubicacion ?? Enumerable.Empty<CubicacionRow>()).ToList();
        var tpls = (plantillas ?? Enumerable.Empty<TemplateRow>()).ToList();

        // A null proyecto is replaced by a default row, so the project-info checks still run
        // instead of dereferencing null.
        ValidateProjectInfo(proyecto ?? new ProjectInfoRow(), result);
        ValidateItemizado(items, result);
        ValidateMateriales(mats, result);
        ValidateCubicacion(cub, items, mats, result);
        ValidatePlantillas(tpls, mats, result);

        // Plantillas are not counted here, so a project that holds only templates still gets
        // VAL-PRJ-EMPTY.
        if (items.Count == 0 && mats.Count == 0 && cub.Count == 0)
        {
            result.Add(BudgetValidationSeverity.Warning, "Proyecto", "VAL-PRJ-EMPTY", "El proyecto está vacío. No hay itemizado, materiales ni cubicación.");
        }

        return result;
    }

    private static void ValidateApus(
        IEnumerable<ApuRow>? apus,
        IEnumerable<ItemizadoRow>? itemizado,
        BudgetValidationResult result)
    {
        var apuList = (apus ?? Enumerable.Empty<ApuRow>()).ToList();
        // With no APUs this section adds nothing.
        if (apuList.Count == 0)
        {
            return;
        }

        // The set holds non-blank itemizado Ids as stored and is used only for the existence check
        // below.
        var itemIds = (itemizado ?? Enumerable.Empty<ItemizadoRow>())
            .Select(x => x.Id)
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var apu in apuList)
        {
            // When the APU has no Id, its ItemId becomes the finding's target so the row can still
            // be located.
            var target = string.IsNullOrWhiteSpace(apu.Id) ? apu.ItemId : apu.Id;

            // A blank Id is an error. Otherwise the trimmed Id goes into seen, and HashSet.Add
            // returns false on a repeat, so "A1" and " a1 " count as duplicates.
            if (string.IsNullOrWhiteSpace(apu.Id))
            {
                result.Add(BudgetValidationSeverity.Error, "APU", "VAL-APU-ROW-001", "APU sin Id persistente.", target);
            }
            else if (!seen.Add(apu.Id.Trim()))
            {
                result.Add(BudgetValidationSeverity.Error, "APU", "VAL-APU-ROW-002", "APU duplicado: " + apu.Id, target);
            }

            // The missing-partida check runs only when the project has at least one item Id. With
            // an empty itemizado, no APU gets VAL-APU-ROW-004.
            if (string.IsNullOrWhiteSpace(apu.ItemId))
            {
                result.Add(BudgetValidationSeverity.Error, "APU", "VAL-APU-ROW-003", "APU sin partida asociada.", target);
            }
            else if (itemIds.Count > 0 && !itemIds.Contains(apu.ItemId))
            {
                result.Add(BudgetValidationSeverity.Warning, "APU", "VAL-APU-ROW-004", "APU asociado a partida inexistente: " + apu.ItemId, target);
            }

            if (string.IsNullOrWhiteSpace(apu.Descripcion))
            {
                result.Add(BudgetValidationSeverity.Warning, "APU", "VAL-APU-ROW-005", "APU sin descripción.", target);
            }

            if (string.IsNullOrWhiteSpace(apu.Unidad))
            {
                result.Add(BudgetValidationSeverity.Warning, "APU", "VAL-APU-ROW-006", "APU sin unidad.", target);
            }

            // A null resource list is reported the same way as an empty one.
            if (apu.Recursos is null || apu.Recursos.Count == 0)
            {
                result.Add(BudgetValidationSeverity.Error, "APU", "VAL-APU-ROW-007", "APU sin recursos.", target);
            }

            // Both bounds are inclusive: 0 and 30 pass, while -1 or 30.5 warn. The imprevistos
            // check below works the same way with 20 as the upper bound.
            if (apu.HerramientasPct < 0 || apu.HerramientasPct > 30)
            {
                result.Add(BudgetValidationSeverity.Warning, "APU", "VAL-APU-ROW-008", "% de herramientas fuera de rango recomendado 0–30%.", target);
            }

            if (apu.ImprevistosAlzaPct < 0 || apu.ImprevistosAlzaPct > 20)
            {
                result.Add(BudgetValidationSeverity.Warning, "APU", "VAL-APU-ROW-009", "% de imprevistos fuera de rango recomendado 0–20%.", target);
            }

            // A null Recursos is read as an empty sequence, so the loop is skipped after
            // VAL-APU-ROW-007 instead of failing.
            foreach (var resource in apu.Recursos ?? Enumerable.Empty<ApuRecursoRow>())
            {
                if (string.IsNullOrWhiteSpace(resource.Descripcion))
                {
                    result.Add(BudgetValidationSeverity.Error, "APU", "VAL-APU-RES-010", "Recurso APU sin descripción.", target);
                }

                if (string.IsNullOrWhiteSpace(resource.Unidad))
                {
                    result.Add(BudgetValidationSeverity.Warning, "APU", "VAL-APU-RES-011", $"Recurso {resource.Descripcion} sin unidad.", target);
                }

                // A Rendimiento of zero is an error, but a PrecioUf of zero is accepted; only a
                // negative price is flagged.
                if (resource.Rendimiento <= 0)
                {
                    result.Add(BudgetValidationSeverity.Error, "APU", "VAL-APU-RES-012", $"Recurso {resource.Descripcion} tiene rendimiento menor o igual a cero.", target);
                }

                if (resource.PrecioUf < 0)
                {
                    result.Add(BudgetValidationSeverity.Error, "APU", "VAL-APU-RES-013", $"Recurso {resource.Descripcion} tiene precio negativo.", target);
                }
            }
        }
    }

    private static void ValidateProjectInfo(ProjectInfoRow proyecto, BudgetValidationResult result)
    {
        // The placeholder name is compared after trimming and ignoring case, so "  proyecto SIN
        // nombre " also warns. The client check below works the same way.
        if (string.IsNullOrWhiteSpace(proyecto.Nombre) ||
            proyecto.Nombre.Trim().Equals("Proyecto sin nombre", StringComparison.OrdinalIgnoreCase))
        {
            result.Add(BudgetValidationSeverity.Warning, "Proyecto", "VAL-PRJ-001", "El proyecto no tiene nombre real.");
        }

        if (string.IsNullOrWhiteSpace(proyecto.Cliente) ||
            proyecto.Cliente.Trim().Equals("Cliente sin nombre", StringComparison.OrdinalIgnoreCase))
        {
            result.Add(BudgetValidationSeverity.Warning, "Proyecto", "VAL-PRJ-002", "El proyecto no tiene cliente definido.");
        }

        if (proyecto.GastosGeneralesPct < 0)
        {
            result.Add(BudgetValidationSeverity.Error, "Proyecto", "VAL-PRJ-003", "El porcentaje de gastos generales no puede ser negativo.");
        }

        if (proyecto.UtilidadPct < 0)
        {
            result.Add(BudgetValidationSeverity.Error, "Proyecto", "VAL-PRJ-004", "El porcentaje de utilidad no puede ser negativo.");
        }

        // Zero square metres is accepted; only a negative value is an error.
        if (proyecto.MetrosCuadrados < 0)
        {
            result.Add(BudgetValidationSeverity.Error, "Proyecto", "VAL-PRJ-005", "Los m² no pueden ser negativos.");
        }

        // A blank currency is treated as CLP and so never triggers VAL-PRJ-006. Otherwise the
        // value is trimmed and upper-cased, so " usd" counts as USD. The error message shows the
        // raw value.
        var moneda = string.IsNullOrWhiteSpace(proyecto.MonedaPresupuesto)
            ? "CLP"
            : proyecto.MonedaPresupuesto.Trim().ToUpperInvariant();

        if (moneda is not "UF" and not "CLP" and not "USD")
        {
            result.Add(BudgetValidationSeverity.Error, "Proyecto", "VAL-PRJ-006", "Moneda no soportada: " + proyecto.MonedaPresupuesto);
        }

        // Only USD needs conversion settings. Each non-positive value, UF in CLP or USD/CLP rate,
        // adds its own error, so a USD project missing both gets two. UF and CLP need neither.
        if (moneda == "USD" && proyecto.ValorUfClp <= 0)
        {
            result.Add(BudgetValidationSeverity.Error, "Proyecto", "VAL-PRJ-007", "Para USD debes configurar valor UF en CLP.");
        }

        if (moneda == "USD" && proyecto.TipoCambioUsdClp <= 0)
        {
            result.Add(BudgetValidationSeverity.Error, "Proyecto", "VAL-PRJ-008", "Para USD debes configurar tipo de cambio USD/CLP.");
        }
    }

    private static void ValidateItemizado(IReadOnlyList<ItemizadoRow> itemizado, BudgetValidationResult result)
    {
        var priceItemCodes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var item in itemizado)
        {
            // When the Id is blank, the Item field becomes the target.
            var target = string.IsNullOrWhiteSpace(item.Id) ? item.Item : item.Id;

            if (string.IsNullOrWhiteSpace(item.Id))
            {
                result.Add(BudgetValidationSeverity.Error, "Itemizado", "VAL-ITM-001", "Partida sin Id interno.", target);
            }
            else if (!priceItemCodes.Add(item.Id.Trim()))
            {
                result.Add(BudgetValidationSeverity.Error, "Itemizado", "VAL-ITM-002", "Id de partida duplicado: " + item.Id, target);
            }

            // Title rows still need a unique Id but skip the description, unit and quantity
            // checks.
            if (!item.EsTitulo)
            {
                if (string.IsNullOrWhiteSpace(item.Descripcion))
                {
                    result.Add(BudgetValidationSeverity.Error, "Itemizado", "VAL-ITM-003", "Partida sin descripción.", target);
                }

                if (string.IsNullOrWhiteSpace(item.Unidad))
                {
                    result.Add(BudgetValidationSeverity.Warning, "Itemizado", "VAL-ITM-004", "Partida sin unidad.", target);
                }

                // Only a negative quantity warns; zero is accepted for partidas, unlike cubicación
                // lines.
                if (item.Cantidad < 0)
                {
                    result.Add(BudgetValidationSeverity.Warning, "Itemizado", "VAL-ITM-005", "Partida con cantidad negativa.", target);
                }
            }
        }
    }

    private static void ValidateMateriales(IReadOnlyList<MaterialRow> materiales, BudgetValidationResult result)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var mat in materiales)
        {
            var code = mat.Codigo?.Trim() ?? "";

            // A material with no code gets one error and no target. The continue skips its other
            // checks and keeps it out of the duplicate set.
            if (string.IsNullOrWhiteSpace(code))
            {
                result.Add(BudgetValidationSeverity.Error, "Materiales", "VAL-MAT-001", "Material sin código.");
                continue;
            }

            if (!seen.Add(code))
            {
                result.Add(BudgetValidationSeverity.Error, "Materiales", "VAL-MAT-002", "Código de material duplicado: " + code, code);
            }

            if (string.IsNullOrWhiteSpace(mat.Descripcion))
            {
                result.Add(BudgetValidationSeverity.Warning, "Materiales", "VAL-MAT-003", "Material sin descripción.", code);
            }

            if (string.IsNullOrWhiteSpace(mat.Unidad))
            {
                result.Add(BudgetValidationSeverity.Warning, "Materiales", "VAL-MAT-004", "Material sin unidad.", code);
            }

            // Either price below zero is an error, and both at zero is a warning. For example,
            // MatUf 0 and MoUf 5 passes both checks.
            if (mat.MatUf < 0 || mat.MoUf < 0)
            {
                result.Add(BudgetValidationSeverity.Error, "Materiales", "VAL-MAT-005", "Material con precio negativo.", code);
            }

            if (mat.MatUf == 0 && mat.MoUf == 0)
            {
                result.Add(BudgetValidationSeverity.Warning, "Materiales", "VAL-MAT-006", "Material sin precio de material ni mano de obra.", code);
            }
        }
    }

    private static void ValidateCubicacion(
        IReadOnlyList<CubicacionRow> cubicacion,
        IReadOnlyList<ItemizadoRow> itemizado,
        IReadOnlyList<MaterialRow> materiales,
        BudgetValidationResult result)
    {
        // The lookup sets are built once per call from non-blank values and are not trimmed.
        var priceItemCodes = itemizado.Select(x => x.Id).Where(x => !string.IsNullOrWhiteSpace(x)).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var materialCodes = materiales.Select(x => x.Codigo).Where(x => !string.IsNullOrWhiteSpace(x)).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var lineIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var line in cubicacion)
        {
            var target = string.IsNullOrWhiteSpace(line.Id) ? line.Codigo : line.Id;

            // A missing line Id is only a warning here, whereas a missing Id in itemizado or APU
            // rows is an error.
            if (string.IsNullOrWhiteSpace(line.Id))
            {
                result.Add(BudgetValidationSeverity.Warning, "Cubicación", "VAL-CUB-001", "Línea de cubicación sin Id persistente.", target);
            }
            else if (!lineIds.Add(line.Id.Trim()))
            {
                result.Add(BudgetValidationSeverity.Error, "Cubicación", "VAL-CUB-002", "Id de línea duplicado: " + line.Id, target);
            }

            // An unknown partida is an error here but only a warning for APUs. Like there, it is
            // checked only when the itemizado has at least one Id.
            if (string.IsNullOrWhiteSpace(line.ItemId))
            {
                result.Add(BudgetValidationSeverity.Error, "Cubicación", "VAL-CUB-003", "Línea sin partida asociada.", target);
            }
            else if (priceItemCodes.Count > 0 && !priceItemCodes.Contains(line.ItemId))
            {
                result.Add(BudgetValidationSeverity.Error, "Cubicación", "VAL-CUB-004", "La partida asociada no existe: " + line.ItemId, target);
            }

            if (string.IsNullOrWhiteSpace(line.Codigo))
            {
                result.Add(BudgetValidationSeverity.Error, "Cubicación", "VAL-CUB-005", "Línea sin código de recurso.", target);
            }
            else if (materialCodes.Count > 0 && !materialCodes.Contains(line.Codigo))
            {
                result.Add(BudgetValidationSeverity.Warning, "Cubicación", "VAL-CUB-006", "Recurso no existe en lista de precios: " + line.Codigo, target);
            }

            if (string.IsNullOrWhiteSpace(line.Unidad))
            {
                result.Add(BudgetValidationSeverity.Warning, "Cubicación", "VAL-CUB-007", "Línea sin unidad.", target);
            }

            // Zero warns, a negative value is Info because it is read as a discount or adjustment,
            // and a positive value adds nothing.
            if (line.Cantidad == 0)
            {
                result.Add(BudgetValidationSeverity.Warning, "Cubicación", "VAL-CUB-008", "Línea con cantidad cero.", target);
            }
            else if (line.Cantidad < 0)
            {
                result.Add(BudgetValidationSeverity.Info, "Cubicación", "VAL-CUB-009", "Línea con cantidad negativa. Se asume descuento o ajuste.", target);
            }

            if (line.MatUf < 0 || line.MoUf < 0)
            {
                result.Add(BudgetValidationSeverity.Error, "Cubicación", "VAL-CUB-010", "Línea con costo unitario negativo.", target);
            }

            // Both unit costs at zero warns even when the quantity is non-zero.
            if (line.MatUf == 0 && line.MoUf == 0)
            {
                result.Add(BudgetValidationSeverity.Warning, "Cubicación", "VAL-CUB-011", "Línea sin valorización material ni mano de obra.", target);
            }

            if (string.IsNullOrWhiteSpace(line.Area))
            {
                result.Add(BudgetValidationSeverity.Info, "Cubicación", "VAL-CUB-012", "Línea sin área. Se recomienda usar 'General' o área real.", target);
            }
        }
    }

    private static void ValidatePlantillas(
        IReadOnlyList<TemplateRow> plantillas,
        IReadOnlyList<MaterialRow> materiales,
        BudgetValidationResult result)
    {
        // templateNames is filled from all templates before the loop, so a sub-template can point
        // to one listed later, or to itself.
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var materialCodes = materiales.Select(x => x.Codigo).Where(x => !string.IsNullOrWhiteSpace(x)).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var templateNames = plantillas.Select(x => x.Nombre).Where(x => !string.IsNullOrWhiteSpace(x)).ToHashSet(StringComparer.OrdinalIgnoreCase);

        foreach (var template in plantillas)
        {
            // A template with no name gets one error, and continue leaves its items unchecked.
            var name = template.Nombre?.Trim() ?? "";
            if (string.IsNullOrWhiteSpace(name))
            {
                result.Add(BudgetValidationSeverity.Error, "Plantillas", "VAL-TPL-001", "Plantilla sin nombre.");
                continue;
            }

            if (!names.Add(name))
            {
                result.Add(BudgetValidationSeverity.Error, "Plantillas", "VAL-TPL-002", "Nombre de plantilla duplicado: " + name, name);
            }

            // Null Items is treated as an empty list and gives the same warning.
            var items = template.Items ?? new List<TemplateItemRow>();
            if (items.Count == 0)
            {
                result.Add(BudgetValidationSeverity.Warning, "Plantillas", "VAL-TPL-003", "Plantilla sin recursos.", name);
            }

            foreach (var item in items)
            {
                // A blank Clase defaults to MATERIAL. Any class other than PLANTILLA, after
                // trimming and upper-casing, goes through the code check.
                var type = string.IsNullOrWhiteSpace(item.Clase) ? "MATERIAL" : item.Clase.Trim().ToUpperInvariant();

                // The factor and minimum checks run per item, so a template with three negative
                // factors gets three findings.
                if (item.Factor < 0)
                {
                    result.Add(BudgetValidationSeverity.Error, "Plantillas", "VAL-TPL-004", "Plantilla con factor negativo.", name);
                }

                if (item.Minimo < 0)
                {
                    result.Add(BudgetValidationSeverity.Error, "Plantillas", "VAL-TPL-005", "Plantilla con mínimo negativo.", name);
                }

                // Unlike material codes, sub-template names are checked even when the set is
                // empty, so any reference in a project whose templates all lack names warns.
                if (type == "PLANTILLA")
                {
                    if (string.IsNullOrWhiteSpace(item.SubPlantilla))
                    {
                        result.Add(BudgetValidationSeverity.Error, "Plantillas", "VAL-TPL-006", "Sub-plantilla sin nombre destino.", name);
                    }
                    else if (!templateNames.Contains(item.SubPlantilla))
                    {
                        result.Add(BudgetValidationSeverity.Warning, "Plantillas", "VAL-TPL-007", "Sub-plantilla no existe: " + item.SubPlantilla, name);
                    }
                }
                else
                {
                    if (string.IsNullOrWhiteSpace(item.Codigo))
                    {
                        result.Add(BudgetValidationSeverity.Error, "Plantillas", "VAL-TPL-008", "Recurso de plantilla sin código.", name);
                    }
                    else if (materialCodes.Count > 0 && !materialCodes.Contains(item.Codigo))
                    {
                        result.Add(BudgetValidationSeverity.Warning, "Plantillas", "VAL-TPL-009", "Material de plantilla no existe en lista de precios: " + item.Codigo, name);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Every version finding is a warning and targets version.Id; a null sequence adds nothing.
    /// </summary>
    private static void ValidateVersions(IEnumerable<BudgetVersionRow>? versions, BudgetValidationResult result)
    {
        var versionCodes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var version in versions ?? Enumerable.Empty<BudgetVersionRow>())
        {
            // Codes are trimmed before the duplicate check, so "v1" and " V1 " collide.
            var code = version.Codigo?.Trim() ?? "";

            if (string.IsNullOrWhiteSpace(code))
            {
                result.Add(BudgetValidationSeverity.Warning, "Versiones", "VAL-VER-001", "Versión sin código.", version.Id);
            }
            else if (!versionCodes.Add(code))
            {
                result.Add(BudgetValidationSeverity.Warning, "Versiones", "VAL-VER-002", "Código de versión duplicado: " + code, version.Id);
            }

            if (version.Snapshot is null)
            {
                result.Add(BudgetValidationSeverity.Warning, "Versiones", "VAL-VER-003", "Versión sin snapshot guardado.", version.Id);
            }
        }
    }
}
