// Stand-in for QuestPDF (not served here): the fluent API that Helper/PdfExportExtension calls,
// building the layout tree of Elements.cs and writing it as a PDF through PdfSharpCore.
using PdfSharpCore.Drawing;
using PdfSharpCore.Pdf;
using QuestPDF.Elements;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace QuestPDF.Infrastructure
{
    public interface ILine { }
}

namespace QuestPDF.Fluent
{
    public class Document : IDocumentContainer
    {
        readonly List<PageDescriptor> pages = new();

        public static Document Create(Action<IDocumentContainer> handler)
        {
            var document = new Document();
            handler(document);
            return document;
        }

        internal void Add(PageDescriptor page) => pages.Add(page);

        /// <summary>
        /// Lays each page's content out top to bottom, starting a new page whenever the next piece
        /// does not fit, with the header and footer repeated on every page.
        /// </summary>
        public void GeneratePdf(Stream stream)
        {
            if (Settings.License == null)
                throw new Exception("QuestPDF license type is not set. Set QuestPDF.Settings.License before generating a document.");

            var pdf = new PdfDocument();
            foreach (var page in pages)
            {
                var context = new LayoutContext { DefaultStyle = page.Style };
                float margin = page.MarginSize, width = page.PageSize.Width - 2 * margin;
                using (context.Graphics = XGraphics.CreateMeasureContext(new XSize(page.PageSize.Width, page.PageSize.Height), XGraphicsUnit.Point, XPageDirection.Downwards))
                {
                    var header = page.HeaderSlot.Split(context, width);
                    var footer = page.FooterSlot.Split(context, width);
                    var content = page.ContentSlot.Split(context, width);
                    float headerHeight = header.Sum(s => s.Height), footerHeight = footer.Sum(s => s.Height);
                    var space = page.PageSize.Height - 2 * margin - headerHeight - footerHeight;

                    var sheets = new List<List<Slice>> { new() };
                    float used = 0;
                    foreach (var slice in content)
                    {
                        // A slice taller than the space left on an empty page still goes onto that
                        // page and runs past the footer area, unlike QuestPDF, which throws a
                        // layout exception when content can never fit on a page.
                        if (used + slice.Height > space && sheets[^1].Count > 0)
                        {
                            sheets.Add(new());
                            used = 0;
                        }
                        sheets[^1].Add(slice);
                        used += slice.Height;
                    }

                    foreach (var sheet in sheets)
                    {
                        var pdfPage = pdf.AddPage();
                        pdfPage.Width = XUnit.FromPoint(page.PageSize.Width);
                        pdfPage.Height = XUnit.FromPoint(page.PageSize.Height);
                        using var graphics = XGraphics.FromPdfPage(pdfPage);
                        context.Graphics = graphics;
                        if (page.Color != null)
                            graphics.DrawRectangle(new XSolidBrush(LayoutContext.Color(page.Color)), 0, 0, page.PageSize.Width, page.PageSize.Height);

                        void Place(IEnumerable<Slice> slices, float y)
                        {
                            foreach (var slice in slices)
                            {
                                slice.Draw(margin, y, slice.Height);
                                y += slice.Height;
                            }
                        }
                        Place(header, margin);
                        Place(sheet, margin + headerHeight);
                        Place(footer, page.PageSize.Height - margin - footerHeight);
                    }
                }
            }
            pdf.Save(stream, false);
        }
    }

    public class PageDescriptor
    {
        internal PageSize PageSize = PageSizes.A4;
        internal float MarginSize;
        internal string Color;
        internal TextStyle Style = new();
        internal readonly Box HeaderSlot = new(), ContentSlot = new(), FooterSlot = new();

        public void Size(PageSize pageSize) => PageSize = pageSize;
        public void Margin(float value) => MarginSize = value;
        public void PageColor(string color) => Color = color;
        public void DefaultTextStyle(Func<TextStyle, TextStyle> handler) => Style = handler(Style);
        public IContainer Header() => HeaderSlot;
        public IContainer Content() => ContentSlot;
        public IContainer Footer() => FooterSlot;
    }

    public static class PageExtensions
    {
        public static void Page(this IDocumentContainer document, Action<PageDescriptor> handler)
        {
            var page = new PageDescriptor();
            handler(page);
            ((Document)document).Add(page);
        }
    }

    public class ColumnDescriptor
    {
        internal readonly Column Column = new();

        public IContainer Item()
        {
            var item = new Box();
            Column.Items.Add(item);
            return item;
        }
    }

    public class RowDescriptor
    {
        internal readonly Row Row = new();

        IContainer Add(float constant, float relative)
        {
            Row.Widths.Columns.Add((constant, relative));
            var item = new Box();
            Row.Items.Add(item);
            return item;
        }

        public IContainer RelativeColumn(float size = 1) => Add(0, size);
        public IContainer ConstantColumn(float size) => Add(size, 0);
    }

    public class TableColumnsDefinitionDescriptor
    {
        internal readonly ColumnWidths Widths;

        internal TableColumnsDefinitionDescriptor(ColumnWidths widths) => Widths = widths;

        public void ConstantColumn(float size) => Widths.Columns.Add((size, 0));
        public void RelativeColumn(float size = 1) => Widths.Columns.Add((0, size));
    }

    public class TableDescriptor
    {
        internal readonly Table Table = new();

        public void ColumnsDefinition(Action<TableColumnsDefinitionDescriptor> handler) =>
            handler(new TableColumnsDefinitionDescriptor(Table.Widths));

        public ITableCellContainer Cell()
        {
            var cell = new Box();
            Table.Cells.Add(cell);
            return cell;
        }
    }

    public class TextBlockDescriptor
    {
        readonly TextBlock block;

        internal TextBlockDescriptor(TextBlock block) => this.block = block;

        TextBlockDescriptor Style(Action<TextStyle> change)
        {
            change(block.Style);
            return this;
        }

        public TextBlockDescriptor Bold() => Style(s => s.Bold = true);
        /// <summary>
        /// In this stub SemiBold gives the same bold weight as Bold, unlike QuestPDF, where
        /// SemiBold is a lighter weight (600) than Bold (700).
        /// </summary>
        public TextBlockDescriptor SemiBold() => Style(s => s.Bold = true);
        public TextBlockDescriptor Italic() => Style(s => s.Italic = true);
        public TextBlockDescriptor Underline() => Style(s => s.Underline = true);
        public TextBlockDescriptor FontSize(float value) => Style(s => s.Size = value);
        public TextBlockDescriptor FontColor(string color) => Style(s => s.Color = color);

        public TextBlockDescriptor AlignCenter()
        {
            block.Alignment = 0.5f;
            return this;
        }
    }

    public static class ElementExtensions
    {
        static T Add<T>(IContainer parent, T element) where T : Element
        {
            parent.Child = element;
            return element;
        }

        public static IContainer Container(this IContainer parent) => Add(parent, new Box());

        public static IContainer Element(this IContainer parent, Func<IContainer, IContainer> handler) => handler(parent);

        public static IContainer Padding(this IContainer parent, float value) =>
            Add(parent, new Elements.Padding { Left = value, Top = value, Right = value, Bottom = value });

        public static IContainer PaddingTop(this IContainer parent, float value) => Add(parent, new Elements.Padding { Top = value });
        public static IContainer PaddingBottom(this IContainer parent, float value) => Add(parent, new Elements.Padding { Bottom = value });
        public static IContainer PaddingVertical(this IContainer parent, float value) => Add(parent, new Elements.Padding { Top = value, Bottom = value });

        public static IContainer AlignRight(this IContainer parent) => Add(parent, new Align { Position = 1 });
        public static IContainer AlignCenter(this IContainer parent) => Add(parent, new Align { Position = 0.5f });

        public static IContainer Background(this IContainer parent, string color) => Add(parent, new Elements.Background { Color = color });

        // Border calls chained one after another change the same border, as in QuestPDF.
        static Border Border(IContainer parent) => parent as Border ?? Add(parent, new Border());

        public static IContainer BorderBottom(this IContainer parent, float value)
        {
            var border = Border(parent);
            border.Bottom = value;
            return border;
        }

        public static IContainer BorderColor(this IContainer parent, string color)
        {
            var border = Border(parent);
            border.Color = color;
            return border;
        }

        public static ITableCellContainer ColumnSpan(this ITableCellContainer cell, uint columns)
        {
            ((Box)cell).Span = columns;
            return cell;
        }

        public static ILine LineHorizontal(this IContainer parent, float size) => Add(parent, new Line { Size = size });

        public static ILine LineColor(this ILine line, string color)
        {
            ((Line)line).Color = color;
            return line;
        }

        public static TextBlockDescriptor Text(this IContainer parent, string text) =>
            new TextBlockDescriptor(Add(parent, new TextBlock { Text = text ?? "" }));

        public static void Column(this IContainer parent, Action<ColumnDescriptor> handler)
        {
            var descriptor = new ColumnDescriptor();
            handler(descriptor);
            Add(parent, descriptor.Column);
        }

        public static void Row(this IContainer parent, Action<RowDescriptor> handler)
        {
            var descriptor = new RowDescriptor();
            handler(descriptor);
            Add(parent, descriptor.Row);
        }

        public static void Table(this IContainer parent, Action<TableDescriptor> handler)
        {
            var descriptor = new TableDescriptor();
            handler(descriptor);
            Add(parent, descriptor.Table);
        }
    }
}
