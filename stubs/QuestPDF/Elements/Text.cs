// Stand-in replacement for QuestPDF (not served by the registry): lays content out onto PDF pages through PDFsharp.
using PdfSharp.Drawing;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace QuestPDF.Elements;

/// <summary>A run of text with its own style; page-number runs read their text when drawn.</summary>
internal sealed class TextSpan
{
    public string Text = "";
    public Func<string>? Dynamic;
    public TextStyle Style = TextStyle.Empty;
}

internal enum TextAlign { Left, Center, Right, Justify }

/// <summary>A laid-out piece of one line: a word or a gap, in one font.</summary>
internal sealed class Fragment
{
    public required string Text;
    public required XFont Font;
    public required XColor Color;
    public required float LetterSpacing;
    public required float Ascent, Descent, LineHeight;
    public float Width;
    public bool IsSpace;
}

internal sealed class TextLine
{
    public readonly List<Fragment> Fragments = new();
    public float Width, Height, Baseline;
    public bool EndsParagraph;
}

/// <summary>A paragraph of spans, wrapped by width at spaces and breaking across pages between lines.</summary>
internal sealed class TextBlock : Element
{
    public readonly List<TextSpan> Spans = new();
    public TextStyle DefaultStyle = TextStyle.Empty;
    public TextAlign Align;
    private readonly Dictionary<float, List<TextLine>> wrapped = new();

    public override float Measure(float width) => TextLines.Height(Layout(width));

    public override float PreferredWidth(float maxWidth, float maxHeight) => TextLines.Widest(Layout(maxWidth));

    public override void Draw(float x, float y, float width, float height) => TextLines.DrawLines(Layout(width), Align, x, y, width);

    public override (Element? Head, Element? Tail) Split(float width, float height) => TextLines.SplitLines(this, Layout(width), Align, height);

    private List<TextLine> Layout(float width)
    {
        if (wrapped.TryGetValue(width, out var lines)) return lines;
        lines = Wrap(width);
        // Page numbers change from page to page, so their lines are wrapped anew each time.
        if (Spans.All(s => s.Dynamic is null)) wrapped[width] = lines;
        return lines;
    }

    private List<TextLine> Wrap(float width)
    {
        var lines = new List<TextLine>();
        var line = new TextLine();
        Fragment? last = null;
        var gfx = LayoutContext.Gfx;

        void Flush(bool endsParagraph)
        {
            while (line.Fragments.Count > 0 && line.Fragments[^1].IsSpace) line.Fragments.RemoveAt(line.Fragments.Count - 1);
            line.EndsParagraph = endsParagraph;
            line.Width = line.Fragments.Sum(f => f.Width);
            var metrics = line.Fragments.Count > 0 ? line.Fragments : last is null ? new List<Fragment>() : new List<Fragment> { last };
            foreach (var f in metrics)
            {
                line.Height = Math.Max(line.Height, f.LineHeight);
                line.Baseline = Math.Max(line.Baseline, (f.LineHeight - f.Ascent - f.Descent) / 2 + f.Ascent);
            }
            lines.Add(line);
            line = new TextLine();
        }

        foreach (var span in Spans)
        {
            var style = TextStyle.Empty.Merge(LayoutContext.PageStyle).Merge(DefaultStyle).Merge(span.Style);
            var size = style.Size ?? 12f;
            var font = LayoutContext.Font(style.Family, size, style.Bold ?? false, style.Italic ?? false);
            var unitsPerEm = (float)font.Metrics.UnitsPerEm;
            var ascent = (float)font.Metrics.Ascent * size / unitsPerEm;
            var descent = Math.Abs((float)font.Metrics.Descent) * size / unitsPerEm;
            var lineHeight = style.LineHeight is { } factor ? factor * size : (float)font.GetHeight();
            var color = (style.Color ?? Colors.Black).ToXColor();
            var spacing = (style.LetterSpacing ?? 0) * size;

            Fragment Make(string text, bool isSpace) => new()
            {
                Text = text, Font = font, Color = color, LetterSpacing = spacing,
                Ascent = ascent, Descent = descent, LineHeight = lineHeight, IsSpace = isSpace,
                Width = TextLines.MeasureWidth(gfx, text, font, spacing)
            };

            var text = (span.Dynamic?.Invoke() ?? span.Text ?? "").Replace("\r", "");
            last = Make("", false);
            foreach (var token in Tokens(text))
            {
                if (token == "\n")
                {
                    Flush(true);
                    continue;
                }
                if (token[0] == ' ' || token[0] == '\t')
                {
                    if (line.Fragments.Count == 0 && lines.Count > 0 && !lines[^1].EndsParagraph) continue;
                    line.Fragments.Add(Make(token.Replace('\t', ' '), true));
                    continue;
                }
                var word = Make(token, false);
                var lineWidth = line.Fragments.Sum(f => f.Width);
                if (lineWidth + word.Width <= width + 0.05f) { line.Fragments.Add(word); continue; }
                if (line.Fragments.Any(f => !f.IsSpace))
                {
                    Flush(false);
                    if (word.Width <= width + 0.05f) { line.Fragments.Add(word); continue; }
                }
                // A word wider than the whole line is cut where the line ends.
                var rest = token;
                while (rest.Length > 0)
                {
                    var used = line.Fragments.Sum(f => f.Width);
                    var take = 1;
                    while (take < rest.Length && used + TextLines.MeasureWidth(gfx, rest[..(take + 1)], font, spacing) <= width + 0.05f) take++;
                    line.Fragments.Add(Make(rest[..take], false));
                    rest = rest[take..];
                    if (rest.Length > 0) Flush(false);
                }
            }
        }
        if (line.Fragments.Count > 0) Flush(true);
        return lines;
    }

    private static IEnumerable<string> Tokens(string text)
    {
        var start = 0;
        while (start < text.Length)
        {
            var c = text[start];
            if (c == '\n') { yield return "\n"; start++; continue; }
            var space = c == ' ' || c == '\t';
            var end = start + 1;
            while (end < text.Length && text[end] != '\n' && (text[end] == ' ' || text[end] == '\t') == space) end++;
            yield return text[start..end];
            start = end;
        }
    }
}

/// <summary>Lines already wrapped: what is left of a paragraph split across pages.</summary>
internal sealed class TextLines : Element
{
    private readonly List<TextLine> lines;
    private readonly TextAlign align;

    public TextLines(List<TextLine> lines, TextAlign align)
    {
        this.lines = lines;
        this.align = align;
    }

    public override float Measure(float width) => Height(lines);

    public override float PreferredWidth(float maxWidth, float maxHeight) => Math.Min(maxWidth, Widest(lines));

    public override void Draw(float x, float y, float width, float height) => DrawLines(lines, align, x, y, width);

    public override (Element? Head, Element? Tail) Split(float width, float height) => SplitLines(this, lines, align, height);

    internal static float Height(List<TextLine> lines) => lines.Sum(l => l.Height);

    internal static float Widest(List<TextLine> lines) => lines.Count == 0 ? 0 : lines.Max(l => l.Width);

    internal static float MeasureWidth(XGraphics gfx, string text, XFont font, float letterSpacing)
    {
        if (text.Length == 0) return 0;
        if (letterSpacing == 0) return (float)gfx.MeasureString(text, font).Width;
        return text.Sum(c => (float)gfx.MeasureString(c.ToString(), font).Width + letterSpacing);
    }

    internal static (Element? Head, Element? Tail) SplitLines(Element whole, List<TextLine> lines, TextAlign align, float height)
    {
        var fit = 0;
        float used = 0;
        while (fit < lines.Count && used + lines[fit].Height <= height + Epsilon) used += lines[fit++].Height;
        if (fit == lines.Count) return (whole, null);
        if (fit == 0)
        {
            if (!LayoutContext.Force) return (null, whole);
            fit = 1;
        }
        return (new TextLines(lines.Take(fit).ToList(), align), new TextLines(lines.Skip(fit).ToList(), align));
    }

    internal static void DrawLines(List<TextLine> lines, TextAlign align, float x, float y, float width)
    {
        var gfx = LayoutContext.Gfx;
        foreach (var line in lines)
        {
            var extra = width - line.Width;
            var cx = x + align switch { TextAlign.Center => extra / 2, TextAlign.Right => extra, _ => 0 };
            var gaps = line.Fragments.Count(f => f.IsSpace);
            var stretch = align == TextAlign.Justify && !line.EndsParagraph && gaps > 0 && extra > 0 ? extra / gaps : 0;
            var baseline = y + line.Baseline;
            foreach (var f in line.Fragments)
            {
                if (f.IsSpace)
                {
                    cx += f.Width + stretch;
                    continue;
                }
                var brush = new XSolidBrush(f.Color);
                if (f.LetterSpacing == 0)
                {
                    gfx.DrawString(f.Text, f.Font, brush, cx, baseline, XStringFormats.BaseLineLeft);
                }
                else
                {
                    var charX = cx;
                    foreach (var c in f.Text)
                    {
                        var s = c.ToString();
                        gfx.DrawString(s, f.Font, brush, charX, baseline, XStringFormats.BaseLineLeft);
                        charX += (float)gfx.MeasureString(s, f.Font).Width + f.LetterSpacing;
                    }
                }
                cx += f.Width;
            }
            y += line.Height;
        }
    }
}
