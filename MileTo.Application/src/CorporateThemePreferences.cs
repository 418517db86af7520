/*
 * Holds corporate theme settings: an off-by-default enable flag, display and company names, a logo
 * path, three hex colors and a font family.
 */
namespace MileTo;

public sealed class CorporateThemePreferences
{
    public bool Enabled { get; set; }

    public string Name { get; set; } = "Corporativo";

    public string CompanyName { get; set; } = "";

    public string LogoPath { get; set; } = "";

    public string PrimaryHex { get; set; } = "#0C3B5E";

    public string AccentHex { get; set; } = "#0F6CBD";

    public string BackgroundHex { get; set; } = "#F7F9FC";

    public string FontFamily { get; set; } = "Segoe UI";
}
