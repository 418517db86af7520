/*
 * Validation contract with two entry points: a whole ProjectFileData, or its project info,
 * itemized, material, takeoff and template collections passed separately.
 */
using System.Collections.Generic;
using MileTo;

namespace MileTo;

public interface IValidationService
{
    BudgetValidationResult ValidateProject(ProjectFileData project);
    BudgetValidationResult ValidateBudget(
        ProjectInfoRow proyecto,
        IEnumerable<ItemizadoRow> itemizado,
        IEnumerable<MaterialRow> materiales,
        IEnumerable<CubicacionRow> cubicacion,
        IEnumerable<TemplateRow> plantillas);
}
