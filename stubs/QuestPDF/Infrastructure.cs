// Stand-in for QuestPDF (not served here): the settings and infrastructure types that
// MauiProgram and Helper/PdfExportExtension name.
namespace QuestPDF
{
    using QuestPDF.Infrastructure;

    public static class Settings
    {
        // Like QuestPDF, a document cannot be generated until a licence type is chosen.
        public static LicenseType? License { get; set; }
    }
}

namespace QuestPDF.Infrastructure
{
    public enum LicenseType { Community, Professional, Enterprise }

    /// <summary>A slot in the layout tree; each fluent call fills it with one element.</summary>
    public interface IContainer
    {
        Element Child { get; set; }
    }

    public interface ITableCellContainer : IContainer { }

    public interface IDocumentContainer { }

    /// <summary>Text style; unset values come from the page's default style.</summary>
    public class TextStyle
    {
        internal float? Size;
        internal string Color;
        internal bool? Bold, Italic, Underline;

        internal TextStyle With(Action<TextStyle> change)
        {
            var copy = (TextStyle)MemberwiseClone();
            change(copy);
            return copy;
        }

        public TextStyle FontSize(float value) => With(s => s.Size = value);
    }
}
