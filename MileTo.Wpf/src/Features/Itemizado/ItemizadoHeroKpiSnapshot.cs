/*
 * Immutable record holding display-ready values for a KPI bar. It carries formatted cost, offer
 * and margin texts, and a three-way Materiales, ManoObra and Otros split with amounts, percentages
 * and GridLength sizes. It also holds partida and capítulo counts, a completion percentage and
 * health badge texts.
 */
using System.Windows;

namespace MileTo.Wpf.Features.Itemizado;

public sealed record ItemizadoHeroKpiSnapshot(
    string DirectCostText,
    string TotalOfferText,
    string MarginText,
    decimal MaterialesClp,
    decimal ManoObraClp,
    decimal OtrosClp,
    double MaterialesPct,
    double ManoObraPct,
    double OtrosPct,
    string MaterialesText,
    string ManoObraText,
    string OtrosText,
    string MaterialesPctText,
    string ManoObraPctText,
    string OtrosPctText,
    GridLength MaterialesGridLength,
    GridLength ManoObraGridLength,
    GridLength OtrosGridLength,
    int TotalPartidas,
    int Completas,
    int Incompletas,
    int SinPrecio,
    int Capitulos,
    int CompletionPct,
    string HealthBadgeText,
    string HealthBadgeKind,
    string HealthDescriptionText);
