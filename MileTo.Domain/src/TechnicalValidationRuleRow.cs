/*
 * Describes one technical validation rule: the field and text to look for, an expected unit, a
 * material code fragment, a severity and an active flag.
 */
using System;

namespace MileTo;

public sealed class TechnicalValidationRuleRow
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Nombre { get; set; } = "Regla técnica";
    public string Campo { get; set; } = "Descripcion";
    public string Contiene { get; set; } = "";
    public string UnidadEsperada { get; set; } = "";
    public string CodigoMaterialContiene { get; set; } = "";
    public string Severidad { get; set; } = "Advertencia";
    public bool Activa { get; set; } = true;
}
