// Stand-in for QuestPDF (not served here): page sizes and the colour palette PdfExportExtension uses.
namespace QuestPDF.Helpers
{
    public class PageSize
    {
        public float Width { get; }
        public float Height { get; }

        public PageSize(float width, float height)
        {
            Width = width;
            Height = height;
        }
    }

    public static class PageSizes
    {
        public static PageSize A4 => new PageSize(595.4f, 842f);

        public static PageSize Landscape(this PageSize size) =>
            new PageSize(Math.Max(size.Width, size.Height), Math.Min(size.Width, size.Height));
    }

    public static class Colors
    {
        public const string White = "#FFFFFF";
        public const string Black = "#000000";

        public static class Blue
        {
            public const string Medium = "#2196F3";
        }

        public static class Green
        {
            public const string Medium = "#4CAF50";
        }

        public static class Grey
        {
            public const string Lighten3 = "#EEEEEE";
            public const string Lighten2 = "#E0E0E0";
            public const string Darken1 = "#757575";
            public const string Darken2 = "#616161";
        }
    }
}
