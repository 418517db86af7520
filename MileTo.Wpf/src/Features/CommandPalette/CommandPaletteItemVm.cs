/*
 * Holds one palette result. Every property is fixed at construction except Score, which the engine
 * may overwrite. Category decides the badge label and colours. Colours come from application
 * resources when a brush with the expected key exists, otherwise from frozen fallback brushes.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Media;

namespace MileTo.Wpf.Features.CommandPalette;

public sealed class CommandPaletteItemVm
{
    /// <summary>
    /// Fallback brushes are frozen, which makes them read-only so one shared instance can serve
    /// every item and thread.
    /// </summary>
    private static readonly SolidColorBrush PurpleBg = CreateFrozenBrush(239, 234, 250);
    private static readonly SolidColorBrush PurpleFg = CreateFrozenBrush(107, 79, 168);
    private static readonly SolidColorBrush BlueBg = CreateFrozenBrush(234, 241, 255);
    private static readonly SolidColorBrush BlueFg = CreateFrozenBrush(37, 99, 176);
    private static readonly SolidColorBrush GreenBg = CreateFrozenBrush(234, 248, 239);
    private static readonly SolidColorBrush GreenFg = CreateFrozenBrush(21, 128, 61);
    private static readonly SolidColorBrush AmberBg = CreateFrozenBrush(251, 241, 221);
    private static readonly SolidColorBrush AmberFg = CreateFrozenBrush(154, 106, 16);
    private static readonly SolidColorBrush CyanBg = CreateFrozenBrush(232, 239, 250);
    private static readonly SolidColorBrush CyanFg = CreateFrozenBrush(8, 145, 178);
    private static readonly SolidColorBrush IndigoBg = CreateFrozenBrush(237, 233, 254);
    private static readonly SolidColorBrush IndigoFg = CreateFrozenBrush(109, 40, 217);

    private static SolidColorBrush CreateFrozenBrush(byte r, byte g, byte b)
    {
        var b2 = new SolidColorBrush(Color.FromRgb(r, g, b));
        b2.Freeze();
        return b2;
    }

    /// <summary>
    /// Returns the fallback when there is no current Application, the key is not found, the
    /// resource is not a Brush, or the lookup throws.
    /// </summary>
    private static Brush Res(string key, Brush fallback)
    {
        try
        {
            if (System.Windows.Application.Current?.TryFindResource(key) is Brush b) return b;
        }
        catch { }
        return fallback;
    }

    /// <summary>
    /// By default an item is not a hero action, has an empty badge and scores 0; the engine passes
    /// its per-source bonus through score.
    /// </summary>
    public CommandPaletteItemVm(string title, string subtitle, string shortcut, CommandPaletteCategory category, Func<Task> executeAsync, string icon = "\uE71D", bool isHeroAction = false, string heroBadge = "", int score = 0)
    {
        Title = title;
        Subtitle = subtitle;
        Shortcut = shortcut;
        Category = category;
        ExecuteAsync = executeAsync;
        Icon = icon;
        IsHeroAction = isHeroAction;
        HeroBadge = heroBadge;
        Score = score;
    }

    public string Title { get; }
    public string Subtitle { get; }
    public string Shortcut { get; }
    public CommandPaletteCategory Category { get; }
    public Func<Task> ExecuteAsync { get; }
    public string Icon { get; }
    public bool IsHeroAction { get; }
    public string HeroBadge { get; }
    /// <summary>
    /// Settable so the engine can assign a fuzzy score to items built before scoring.
    /// </summary>
    public int Score { get; set; }

    /// <summary>
    /// Any unlisted category, including All, shows "General".
    /// </summary>
    public string CategoryLabel => Category switch
    {
        CommandPaletteCategory.Actions => "⚡ Acción",
        CommandPaletteCategory.Navigation => "Módulo",
        CommandPaletteCategory.Partidas => "Partida",
        CommandPaletteCategory.Cubicacion => "Cubicación",
        CommandPaletteCategory.Apu => "APU",
        CommandPaletteCategory.TablerosSc => "Tablero SC",
        CommandPaletteCategory.Materiales => "Banco Insumos",
        _ => "General"
    };

    /// <summary>
    /// Resolved on every read with no caching, so a changed resource is picked up the next time the
    /// binding reads it. TablerosSc reuses the Navigation colours, and Materiales uses the same
    /// resource keys as Actions, differing only in its fallback.
    /// </summary>
    public Brush CategoryBadgeBrush => Category switch
    {
        CommandPaletteCategory.Actions => Res("Brush.PurpleSoft", PurpleBg),
        CommandPaletteCategory.Navigation => Res("Brush.BlueSoft", BlueBg),
        CommandPaletteCategory.Partidas => Res("Brush.GreenSoft", GreenBg),
        CommandPaletteCategory.Cubicacion => Res("Brush.AmberSoft", AmberBg),
        CommandPaletteCategory.Apu => Res("Brush.InfoBg", CyanBg),
        CommandPaletteCategory.TablerosSc => Res("Brush.BlueSoft", BlueBg),
        CommandPaletteCategory.Materiales => Res("Brush.PurpleSoft", IndigoBg),
        _ => Res("Brush.Surface2", BlueBg)
    };

    public Brush CategoryBadgeForeground => Category switch
    {
        CommandPaletteCategory.Actions => Res("Brush.Purple", PurpleFg),
        CommandPaletteCategory.Navigation => Res("Brush.BlueDark", BlueFg),
        CommandPaletteCategory.Partidas => Res("Brush.SuccessDark", GreenFg),
        CommandPaletteCategory.Cubicacion => Res("Brush.AmberRisk", AmberFg),
        CommandPaletteCategory.Apu => Res("Brush.Info", CyanFg),
        CommandPaletteCategory.TablerosSc => Res("Brush.BlueDark", BlueFg),
        CommandPaletteCategory.Materiales => Res("Brush.Purple", IndigoFg),
        _ => Res("Brush.Ink3", BlueFg)
    };
}
