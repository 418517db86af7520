using System.Collections.Generic;

namespace MileTo.Wpf.Shell;

/// <summary>
/// Representa un paso ordenado de un procedimiento en el Centro de Ayuda.
/// </summary>
/// <param name="Number">Número consecutivo del paso (ej. "1", "2", "3").</param>
/// <param name="Title">Título breve del paso.</param>
/// <param name="Description">Descripción en lenguaje natural y ergonómico.</param>
/// <param name="Hint">Sugerencia o tip contextual para este paso (opcional).</param>
public record HelpStep(string Number, string Title, string Description, string? Hint = null);

/// <summary>
/// Modelo representante de un tópico de ayuda profesional en Tormetor.Electrical.App.
/// </summary>
public class HelpTopic
{
    /// <summary>
    /// Identificador único del tópico de ayuda (ej. "PROJECTS_DASHBOARD", "CONTROL_PANEL_COST").
    /// </summary>
    public required string Id { get; init; }

    /// <summary>
    /// Categoría editorial del tópico (ej. "Panel de Control", "Itemizado WBS", "Oferta Comercial FIDIC").
    /// </summary>
    public required string Category { get; init; }

    /// <summary>
    /// Título legible del tópico en la navegación lateral.
    /// </summary>
    public required string Title { get; init; }

    /// <summary>
    /// Atajo de teclado asociado (si aplica). Vacío si no hay atajo rápido directo.
    /// </summary>
    public required string Shortcut { get; init; }

    /// <summary>
    /// Subtítulo descriptivo breve mostrado en el encabezado premium del tópico.
    /// </summary>
    public required string Subtitle { get; init; }

    /// <summary>
    /// Pictograma o icono representativo (emoji) del tópico.
    /// </summary>
    public required string Icon { get; init; }

    /// <summary>
    /// Definición conceptual del tópico: qué es y para qué sirve.
    /// </summary>
    public required string WhatIsIt { get; init; }

    /// <summary>
    /// Situaciones prácticas y escenarios de uso comunes en obras eléctricas reales.
    /// </summary>
    public required string WhenToUse { get; init; }

    /// <summary>
    /// Título de la historia de éxito ilustrativa.
    /// </summary>
    public required string RealExampleTitle { get; init; }

    /// <summary>
    /// Caso de éxito detallado de una obra real (ej. Oficina montaje o Malla 4000).
    /// </summary>
    public required string RealExampleStory { get; init; }

    /// <summary>
    /// Lista ordenada de pasos para resolver el proceso en Tormetor.Electrical.App.
    /// </summary>
    public required List<HelpStep> Steps { get; init; }

    /// <summary>
    /// Sugerencia editorial o tip avanzado para el Estimador o Jefe de Proyecto.
    /// </summary>
    public required string EstimatorTip { get; init; }

    /// <summary>
    /// Errores comunes del sistema y del criterio del cubicador que se deben evitar.
    /// </summary>
    public required string CommonMistakes { get; init; }
}
