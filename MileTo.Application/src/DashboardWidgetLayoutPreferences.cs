/*
 * Holds dashboard layout settings: an on-by-default flag, an ordered list of seven widget names,
 * and per-widget heights that start empty.
 */
namespace MileTo;

public sealed class DashboardWidgetLayoutPreferences
{
    public bool Enabled { get; set; } = true;

    public List<string> WidgetOrder { get; set; } = new()
    {
        "Alertas",
        "KPIs",
        "TopPartidas",
        "MaterialesCriticos",
        "Areas",
        "Revision",
        "Sensibilidad"
    };

    public Dictionary<string, int> WidgetHeights { get; set; } = new();
}
