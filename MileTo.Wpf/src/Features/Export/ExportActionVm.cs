/*
 * Describes one file action as a tile on the export step, holding its texts, command, primary flag
 * and icon. The constructor settles the icon label and both icon brushes once, so every property
 * is read-only afterwards. If the caller passes no icon text, the label comes from keywords in the
 * button text. Each label then picks a theme brush pair. Any label other than "PDF", "XLS" or
 * "DOC", including "ZIP" and "EXP", gets the neutral pair.
 */
using System;
using System.Windows.Input;
using System.Windows.Media;

namespace MileTo.Wpf.Features.Export;

/// <summary>One clickable file action in the "Exportar y generar documentos" step.</summary>
public sealed class ExportActionVm
{
    private const string IconPdf = "PDF";
    private const string IconExcel = "XLS";
    private const string IconWord = "DOC";
    private const string IconZip = "ZIP";
    private const string IconDefault = "EXP";

    public ExportActionVm(string title, string description, string buttonText, ICommand command, bool primary = false, string iconText = "")
    {
        Title = title;
        Description = description;
        ButtonText = buttonText;
        Command = command;
        Primary = primary;
        // A blank iconText falls back to DeriveIcon. In that case buttonText must not be null,
        // because DeriveIcon calls ToUpperInvariant on it.
        IconText = string.IsNullOrWhiteSpace(iconText) ? DeriveIcon(buttonText) : iconText;
        // The switch compares exact, case-sensitive text, so a caller-supplied "pdf" or any
        // unknown label gets the neutral Canvas/Ink3 pair. Only the three constants get colored
        // brushes.
        IconBackground = IconText switch
        {
            IconPdf => ThemeOrFallback("Brush.BlueSoft", "#EAF1FF"),
            IconExcel => ThemeOrFallback("Brush.GreenSoft", "#EAF8EF"),
            IconWord => ThemeOrFallback("Brush.AmberSoft", "#FFF5DD"),
            _ => ThemeOrFallback("Brush.Canvas", "#F3F5F8"),
        };
        IconForeground = IconText switch
        {
            IconPdf => ThemeOrFallback("Brush.Blue", "#2563EB"),
            IconExcel => ThemeOrFallback("Brush.Green", "#15803D"),
            IconWord => ThemeOrFallback("Brush.Amber", "#B45309"),
            _ => ThemeOrFallback("Brush.Ink3", "#66758A"),
        };
    }

    public string Title { get; }
    public string Description { get; }
    public string ButtonText { get; }
    public ICommand Command { get; }
    public bool Primary { get; }

    /// <summary>Glyph shown in the rounded icon tile, e.g. "PDF", "XLS", "DOC".</summary>
    public string IconText { get; }

    public Brush IconBackground { get; }
    public Brush IconForeground { get; }

    // Brushes come from the theme palette, with a frozen fallback color when the key is missing.
    private static Brush ThemeOrFallback(string resourceKey, string fallbackHex)
    {
        if (System.Windows.Application.Current?.TryFindResource(resourceKey) is Brush themed)
            return themed;
        var fallback = new SolidColorBrush((Color)ColorConverter.ConvertFromString(fallbackHex));
        fallback.Freeze();
        return fallback;
    }

    /// <summary>
    /// Matching runs on the upper-cased text in a fixed order, and the first hit wins. For example,
    /// "Exportar PDF y Excel" gives "PDF" and "Generar planilla xlsx" gives "XLS". Text with none
    /// of the keywords gives "EXP".
    /// </summary>
    private static string DeriveIcon(string buttonText)
    {
        var upper = buttonText.ToUpperInvariant();
        
        if (upper.Contains("PDF"))
        {
            return IconPdf;
        }
        if (upper.Contains("EXCEL") || upper.Contains("XLS"))
        {
            return IconExcel;
        }
        if (upper.Contains("DOCX") || upper.Contains("DOC"))
        {
            return IconWord;
        }
        if (upper.Contains("ZIP"))
        {
            return IconZip;
        }
        return IconDefault;
    }
}
