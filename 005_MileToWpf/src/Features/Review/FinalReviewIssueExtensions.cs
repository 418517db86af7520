namespace MileTo.Wpf.Features.Review;

internal static class FinalReviewIssueExtensions
{
    /// <summary>
    /// Spanish display labels for review categories. Any value not listed, including one added to
    /// the enum later, shows the generic "Revisión" rather than throwing, so new categories need a
    /// line here to get their own label.
    /// </summary>
    public static string CategoryTextFor(FinalReviewCategory category) => category switch
    {
        FinalReviewCategory.empty_item => "Partida vacía",
        FinalReviewCategory.missing_material_price => "Material sin precio",
        FinalReviewCategory.missing_area => "Área no asignada",
        FinalReviewCategory.partida_sin_apu => "Partida sin APU",
        FinalReviewCategory.zero_quantity => "Cantidad cero",
        FinalReviewCategory.uf_no_configurada => "UF / moneda no configurada",
        FinalReviewCategory.negative_margin => "Margen negativo",
        FinalReviewCategory.zero_sale => "Total venta cero",
        FinalReviewCategory.iva_inconsistente => "IVA inconsistente",
        FinalReviewCategory.apu_incompleto => "APU incompleto",
        FinalReviewCategory.modelo_comercial_incompleto => "Modelo comercial incompleto",
        FinalReviewCategory.trazabilidad_incompleta => "Trazabilidad de precio",
        FinalReviewCategory.markup_invalido => "Markup inválido",
        FinalReviewCategory.pendiente_mandante => "Pendiente del mandante",
        FinalReviewCategory.bim_sin_medida => "Medición sin registro de plano",
        FinalReviewCategory.cut_date_missing => "Fecha de corte no definida",
        FinalReviewCategory.error_en_formula => "Error en fórmula",
        FinalReviewCategory.sin_valorizacion_global => "Sin valorización global",
        FinalReviewCategory.familia_sin_factor_presentacion => "Familia sin factor de presentación",
        _ => "Revisión"
    };
}
