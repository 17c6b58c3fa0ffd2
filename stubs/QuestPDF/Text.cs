// Stand-in for QuestPDF: text styles, spans and the text element that wraps words and "\n" breaks to its width.
using System.Text.RegularExpressions;
using PdfSharpCore.Drawing;
using QuestPDF.Fluent;

namespace QuestPDF.Infrastructure
{
    // Unset values fall back to the page's default style.
    public sealed record TextStyle
    {
        internal float? Size;
        internal bool? IsBold, IsItalic;
        internal string? Color;

        public TextStyle FontSize(float size) => this with { Size = size };
    }

    internal sealed class TextElement : Element
    {
        public readonly List<TextSpanDescriptor> Spans = new();

        private sealed record Run(string Text, XFont Font, XBrush Brush);
        private sealed record Line(List<Run> Runs, float Width, float Height);

        public override float Height(LayoutContext ctx, float width) => Lines(ctx, width).Sum(l => l.Height);

        public override float NaturalWidth(LayoutContext ctx, float width) =>
            Math.Min(width, Lines(ctx, width).Select(l => l.Width).DefaultIfEmpty(0).Max());

        public override void Draw(LayoutContext ctx, float x, float y, float width, float height)
        {
            foreach (var line in Lines(ctx, width))
            {
                var runX = x;
                foreach (var run in line.Runs)
                {
                    ctx.G!.DrawString(run.Text, run.Font, run.Brush, runX, y, XStringFormats.TopLeft);
                    runX += Measure(ctx, run.Text, run.Font);
                }
                y += line.Height;
            }
        }

        private static float Measure(LayoutContext ctx, string text, XFont font) => (float)ctx.G!.MeasureString(text, font).Width;

        // Splits the spans into words (each keeping its trailing spaces) and fills lines up to the width.
        private List<Line> Lines(LayoutContext ctx, float width)
        {
            var lines = new List<Line>();
            var runs = new List<Run>();
            var d = ctx.DefaultStyle;
            var emptyLineHeight = (float)ctx.Font(d.Size ?? 12, d.IsBold ?? false, d.IsItalic ?? false).GetHeight();
            float lineWidth = 0, lineHeight = 0;

            void EndLine()
            {
                if (runs.Count > 0)
                {
                    var last = runs[^1];
                    lineWidth -= Measure(ctx, last.Text, last.Font);
                    runs[^1] = last with { Text = last.Text.TrimEnd() };
                    lineWidth += Measure(ctx, runs[^1].Text, last.Font);
                }
                lines.Add(new Line(runs, lineWidth, runs.Count > 0 ? lineHeight : emptyLineHeight));
                runs = new List<Run>();
                lineWidth = lineHeight = 0;
            }

            foreach (var span in Spans)
            {
                var s = span.Style;
                var font = ctx.Font(s.Size ?? d.Size ?? 12, s.IsBold ?? d.IsBold ?? false, s.IsItalic ?? d.IsItalic ?? false);
                var brush = new XSolidBrush(LayoutContext.Color(s.Color ?? d.Color ?? "#000000"));
                var paragraphs = span.Text.Split('\n');
                for (var p = 0; p < paragraphs.Length; p++)
                {
                    if (p > 0) EndLine();
                    foreach (Match match in Regex.Matches(paragraphs[p], @"\s*\S+\s*"))
                    {
                        var word = match.Value;
                        // A word wider than a whole line is cut where it stops fitting.
                        while (word.Length > 1 && Measure(ctx, word.TrimEnd(), font) > width)
                        {
                            var n = word.Length - 1;
                            while (n > 1 && Measure(ctx, word[..n], font) > width) n--;
                            if (runs.Count > 0) EndLine();
                            Add(word[..n]);
                            EndLine();
                            word = word[n..];
                        }
                        if (runs.Count > 0 && lineWidth + Measure(ctx, word.TrimEnd(), font) > width) EndLine();
                        Add(word);
                    }

                    void Add(string text)
                    {
                        runs.Add(new Run(text, font, brush));
                        lineWidth += Measure(ctx, text, font);
                        lineHeight = Math.Max(lineHeight, (float)font.GetHeight());
                    }
                }
            }
            if (runs.Count > 0 || lines.Count > 0) EndLine();
            return lines;
        }
    }
}

namespace QuestPDF.Fluent
{
    using QuestPDF.Infrastructure;

    /// <summary>
    /// Only Span exists here. QuestPDF's TextDescriptor also offers alignment, Line, page-number
    /// spans and a default text style.
    /// </summary>
    public sealed class TextDescriptor
    {
        private readonly TextElement _element;

        internal TextDescriptor(TextElement element) => _element = element;

        public TextSpanDescriptor Span(string text)
        {
            var span = new TextSpanDescriptor(text);
            _element.Spans.Add(span);
            return span;
        }
    }

    /// <summary>
    /// Only size, bold, italic and colour can be set. QuestPDF's span descriptor also offers font
    /// family, underline, strikethrough, background colour, line height and letter spacing.
    /// </summary>
    public sealed class TextSpanDescriptor
    {
        internal readonly string Text;
        internal TextStyle Style = new();

        internal TextSpanDescriptor(string text) => Text = text;

        public TextSpanDescriptor FontSize(float size) { Style = Style with { Size = size }; return this; }
        public TextSpanDescriptor Bold() { Style = Style with { IsBold = true }; return this; }
        public TextSpanDescriptor Italic() { Style = Style with { IsItalic = true }; return this; }
        public TextSpanDescriptor FontColor(string color) { Style = Style with { Color = color }; return this; }
    }
}
