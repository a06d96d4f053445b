// Stand-in for QuestPDF (not served here): a small layout tree. Each element measures its
// height for a given width and draws itself through PdfSharpCore; Column, Table and Padding
// split into slices so the content can break onto new pages.
using PdfSharpCore.Drawing;
using PdfSharpCore.Pdf;
using QuestPDF.Elements;
using QuestPDF.Infrastructure;

namespace QuestPDF.Infrastructure
{
    /// <summary>
    /// In this stub every element draws through PdfSharpCore graphics, whereas QuestPDF renders
    /// with SkiaSharp.
    /// </summary>
    public abstract class Element
    {
        internal abstract float Measure(LayoutContext c, float width);
        internal abstract void Draw(LayoutContext c, float x, float y, float width, float height);

        /// <summary>The width the element needs at most, for alignment.</summary>
        internal virtual float NaturalWidth(LayoutContext c, float width) => width;

        /// <summary>Vertical pieces that may go onto different pages; one piece unless overridden.</summary>
        internal virtual List<Slice> Split(LayoutContext c, float width) =>
            new() { new Slice(Measure(c, width), (x, y, h) => Draw(c, x, y, width, h)) };
    }
}

namespace QuestPDF.Elements
{
    internal record Slice(float Height, Action<float, float, float> Draw);

    internal class LayoutContext
    {
        const string FontFamily = "DejaVu Sans";
        readonly Dictionary<(float, bool, bool, bool), XFont> fonts = new();

        public XGraphics Graphics;
        public TextStyle DefaultStyle = new();

        public XFont Font(TextStyle s)
        {
            var key = (s.Size ?? DefaultStyle.Size ?? 12, s.Bold ?? false, s.Italic ?? false, s.Underline ?? false);
            if (!fonts.TryGetValue(key, out var font))
            {
                var style = (key.Item2 ? XFontStyle.Bold : 0) | (key.Item3 ? XFontStyle.Italic : 0) | (key.Item4 ? XFontStyle.Underline : 0);
                font = fonts[key] = new XFont(FontFamily, key.Item1, style, new XPdfFontOptions(PdfFontEncoding.Unicode));
            }
            return font;
        }

        public static XColor Color(string hex)
        {
            var v = Convert.ToUInt32(hex.TrimStart('#'), 16);
            return hex.Length > 7 ? XColor.FromArgb((int)v) : XColor.FromArgb(255, (int)(v >> 16) & 255, (int)(v >> 8) & 255, (int)v & 255);
        }
    }

    /// <summary>A slot that holds one child and passes everything to it (also used for Container()).</summary>
    internal class Box : Element, ITableCellContainer
    {
        public Element Child { get; set; }
        public uint Span = 1;

        internal override float Measure(LayoutContext c, float width) => Child?.Measure(c, width) ?? 0;
        internal override void Draw(LayoutContext c, float x, float y, float width, float height) => Child?.Draw(c, x, y, width, height);
        internal override float NaturalWidth(LayoutContext c, float width) => Child?.NaturalWidth(c, width) ?? 0;
        internal override List<Slice> Split(LayoutContext c, float width) => Child?.Split(c, width) ?? new();
    }

    internal class Padding : Box
    {
        public float Left, Top, Right, Bottom;

        internal override float Measure(LayoutContext c, float width) => Top + Bottom + base.Measure(c, width - Left - Right);
        internal override void Draw(LayoutContext c, float x, float y, float width, float height) =>
            base.Draw(c, x + Left, y + Top, width - Left - Right, height - Top - Bottom);
        internal override float NaturalWidth(LayoutContext c, float width) => Left + Right + base.NaturalWidth(c, width - Left - Right);

        /// <summary>
        /// When content breaks across pages, this stub puts the top padding only on the first piece
        /// and the bottom padding only on the last. QuestPDF applies the full padding on every
        /// page.
        /// </summary>
        internal override List<Slice> Split(LayoutContext c, float width)
        {
            var inner = base.Split(c, width - Left - Right);
            if (inner.Count == 0)
                return new() { new Slice(Top + Bottom, (x, y, h) => { }) };
            var slices = new List<Slice>();
            for (int i = 0; i < inner.Count; i++)
            {
                var s = inner[i];
                float top = i == 0 ? Top : 0, bottom = i == inner.Count - 1 ? Bottom : 0;
                slices.Add(new Slice(s.Height + top + bottom, (x, y, h) => s.Draw(x + Left, y + top, h - top - bottom)));
            }
            return slices;
        }
    }

    internal class Background : Box
    {
        public string Color;

        /// <summary>
        /// Here the content under a background is one piece that cannot continue on the next page.
        /// QuestPDF lets it span pages and paints the background on each one.
        /// </summary>
        internal override List<Slice> Split(LayoutContext c, float width) =>
            new() { new Slice(Measure(c, width), (x, y, h) => Draw(c, x, y, width, h)) };

        internal override void Draw(LayoutContext c, float x, float y, float width, float height)
        {
            c.Graphics.DrawRectangle(new XSolidBrush(LayoutContext.Color(Color)), x, y, width, height);
            base.Draw(c, x, y, width, height);
        }
    }

    internal class Border : Box
    {
        public float Bottom;
        public string Color = "#000000";

        /// <summary>
        /// As with Background, bordered content stays one piece here, whereas QuestPDF can carry it
        /// onto following pages.
        /// </summary>
        internal override List<Slice> Split(LayoutContext c, float width) =>
            new() { new Slice(Measure(c, width), (x, y, h) => Draw(c, x, y, width, h)) };

        internal override float Measure(LayoutContext c, float width) => base.Measure(c, width) + Bottom;

        internal override void Draw(LayoutContext c, float x, float y, float width, float height)
        {
            base.Draw(c, x, y, width, height - Bottom);
            if (Bottom > 0)
                c.Graphics.DrawLine(new XPen(LayoutContext.Color(Color), Bottom), x, y + height - Bottom / 2, x + width, y + height - Bottom / 2);
        }
    }

    internal class Align : Box
    {
        public float Position; // 0 left, 0.5 centre, 1 right

        /// <summary>
        /// Aligned content is also one piece here, unlike QuestPDF, where it can break across
        /// pages.
        /// </summary>
        internal override List<Slice> Split(LayoutContext c, float width) =>
            new() { new Slice(Measure(c, width), (x, y, h) => Draw(c, x, y, width, h)) };

        internal override float Measure(LayoutContext c, float width) => base.Measure(c, base.NaturalWidth(c, width));

        internal override void Draw(LayoutContext c, float x, float y, float width, float height)
        {
            var inner = base.NaturalWidth(c, width);
            base.Draw(c, x + (width - inner) * Position, y, inner, height);
        }

        internal override float NaturalWidth(LayoutContext c, float width) => width;
    }

    internal class Line : Element, ILine
    {
        public float Size;
        public string Color = "#000000";

        internal override float Measure(LayoutContext c, float width) => Size;

        internal override void Draw(LayoutContext c, float x, float y, float width, float height) =>
            c.Graphics.DrawLine(new XPen(LayoutContext.Color(Color), Size), x, y + Size / 2, x + width, y + Size / 2);
    }

    internal class TextBlock : Element
    {
        public string Text = "";
        public TextStyle Style = new();
        public float Alignment;

        XFont FontIn(LayoutContext c) => c.Font(Style);

        /// <summary>Wraps the text into lines no wider than the width, breaking words only when one alone is too wide.</summary>
        List<string> Lines(LayoutContext c, float width)
        {
            var font = FontIn(c);
            double W(string s) => c.Graphics.MeasureString(s, font).Width;
            var lines = new List<string>();
            foreach (var paragraph in Text.Replace("\r\n", "\n").Split('\n'))
            {
                var line = "";
                foreach (var word in paragraph.Split(' '))
                {
                    var candidate = line.Length == 0 ? word : line + " " + word;
                    if (W(candidate) <= width || candidate.Length == 0)
                    {
                        line = candidate;
                        continue;
                    }
                    if (line.Length > 0)
                        lines.Add(line);
                    line = word;
                    while (line.Length > 1 && W(line) > width)
                    {
                        int n = line.Length - 1;
                        while (n > 1 && W(line[..n]) > width)
                            n--;
                        lines.Add(line[..n]);
                        line = line[n..];
                    }
                }
                lines.Add(line);
            }
            return lines;
        }

        internal override float Measure(LayoutContext c, float width) => Lines(c, width).Count * (float)FontIn(c).GetHeight();

        internal override float NaturalWidth(LayoutContext c, float width) =>
            Math.Min(width, Lines(c, width).Select(l => (float)c.Graphics.MeasureString(l, FontIn(c)).Width).DefaultIfEmpty(0).Max());

        internal override void Draw(LayoutContext c, float x, float y, float width, float height)
        {
            var font = FontIn(c);
            var brush = new XSolidBrush(LayoutContext.Color(Style.Color ?? c.DefaultStyle.Color ?? "#000000"));
            var lineHeight = font.GetHeight();
            foreach (var line in Lines(c, width))
            {
                var offset = (width - c.Graphics.MeasureString(line, font).Width) * Alignment;
                c.Graphics.DrawString(line, font, brush, x + offset, y, XStringFormats.TopLeft);
                y += (float)lineHeight;
            }
        }
    }

    internal class Column : Element
    {
        public readonly List<Box> Items = new();

        internal override float Measure(LayoutContext c, float width) => Items.Sum(i => i.Measure(c, width));

        internal override void Draw(LayoutContext c, float x, float y, float width, float height)
        {
            foreach (var item in Items)
            {
                var h = item.Measure(c, width);
                item.Draw(c, x, y, width, h);
                y += h;
            }
        }

        internal override List<Slice> Split(LayoutContext c, float width) => Items.SelectMany(i => i.Split(c, width)).ToList();
    }

    /// <summary>Column widths shared by Row and Table: constant ones first, relative ones share the rest.</summary>
    internal class ColumnWidths
    {
        public readonly List<(float Constant, float Relative)> Columns = new();

        public float[] For(float width)
        {
            var free = Math.Max(0, width - Columns.Sum(d => d.Constant));
            var parts = Columns.Sum(d => d.Relative);
            return Columns.Select(d => d.Constant + (parts > 0 ? free * d.Relative / parts : 0)).ToArray();
        }
    }

    /// <summary>
    /// Row does not override Split, so a whole row is one piece in this stub, while QuestPDF can
    /// page a row's items.
    /// </summary>
    internal class Row : Element
    {
        public readonly ColumnWidths Widths = new();
        public readonly List<Box> Items = new();

        internal override float Measure(LayoutContext c, float width)
        {
            var widths = Widths.For(width);
            return Items.Select((item, i) => item.Measure(c, widths[i])).DefaultIfEmpty(0).Max();
        }

        internal override void Draw(LayoutContext c, float x, float y, float width, float height)
        {
            var widths = Widths.For(width);
            for (int i = 0; i < Items.Count; i++)
            {
                Items[i].Draw(c, x, y, widths[i], height);
                x += widths[i];
            }
        }
    }

    internal class Table : Element
    {
        public readonly ColumnWidths Widths = new();
        public readonly List<Box> Cells = new();

        /// <summary>Places the cells left to right; a cell that does not fit in what is left of a row starts the next.</summary>
        List<List<(Box Cell, int Column)>> Rows()
        {
            var rows = new List<List<(Box, int)>>();
            int count = Widths.Columns.Count, column = count;
            foreach (var cell in count == 0 ? new List<Box>() : Cells)
            {
                var span = (int)Math.Min(Math.Max(cell.Span, 1), count);
                if (column + span > count)
                {
                    rows.Add(new());
                    column = 0;
                }
                rows[^1].Add((cell, column));
                column += span;
            }
            return rows;
        }

        internal override float Measure(LayoutContext c, float width) => Split(c, width).Sum(s => s.Height);

        internal override void Draw(LayoutContext c, float x, float y, float width, float height)
        {
            foreach (var slice in Split(c, width))
            {
                slice.Draw(x, y, slice.Height);
                y += slice.Height;
            }
        }

        internal override List<Slice> Split(LayoutContext c, float width)
        {
            var widths = Widths.For(width);
            var slices = new List<Slice>();
            foreach (var row in Rows())
            {
                var placed = row.Select(r =>
                {
                    var left = widths.Take(r.Column).Sum();
                    var w = widths.Skip(r.Column).Take((int)Math.Max(r.Cell.Span, 1)).Sum();
                    return (r.Cell, Left: left, Width: w);
                }).ToList();
                var height = placed.Select(p => p.Cell.Measure(c, p.Width)).DefaultIfEmpty(0).Max();
                slices.Add(new Slice(height, (x, y, h) =>
                {
                    foreach (var p in placed)
                        p.Cell.Draw(c, x + p.Left, y, p.Width, h);
                }));
            }
            return slices;
        }
    }
}
