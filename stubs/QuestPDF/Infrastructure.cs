// Stand-in for the QuestPDF library, which no registry here serves. Only the fluent members that
// DorneLor's Printing classes call exist. Documents are laid out by a small engine (Fluent.cs) and
// written as real PDF files through PDFsharp; page images are drawn through WPF on Windows.
namespace QuestPDF
{
    public static class Settings
    {
        public static Infrastructure.LicenseType? License { get; set; }
    }
}

namespace QuestPDF.Infrastructure
{
    public enum LicenseType { Community, Professional, Enterprise }

    public enum Unit { Point, Millimetre, Centimetre, Inch }

    public enum ImageFormat { Png }

    public class ImageGenerationSettings
    {
        public ImageFormat ImageFormat { get; set; } = ImageFormat.Png;
        public int RasterDpi { get; set; } = 144;
    }

    /// <summary>A slot that takes one child element; the fluent extensions fill it.</summary>
    public interface IContainer
    {
        Fluent.Element? Child { get; set; }
    }

    public interface IDocumentContainer
    {
        void Page(Action<Fluent.PageDescriptor> handler);
    }

    public record PageSize(float Width, float Height);

    public class TextStyle
    {
        internal float? Size;
        internal bool? IsBold;
        internal string? Color;
        internal string? Family;

        public static TextStyle Default => new();

        public TextStyle FontSize(float size) => With(s => s.Size = size);
        public TextStyle FontColor(string color) => With(s => s.Color = color);
        public TextStyle FontFamily(string family) => With(s => s.Family = family);
        public TextStyle Bold() => With(s => s.IsBold = true);
        public TextStyle SemiBold() => Bold();

        private TextStyle With(Action<TextStyle> change)
        {
            var copy = (TextStyle)MemberwiseClone();
            change(copy);
            return copy;
        }

        /// <summary>This style's values over the parent's.</summary>
        internal TextStyle Over(TextStyle parent) => new()
        {
            Size = Size ?? parent.Size, IsBold = IsBold ?? parent.IsBold, Color = Color ?? parent.Color, Family = Family ?? parent.Family
        };
    }
}

namespace QuestPDF.Helpers
{
    public static class PageSizes
    {
        public static readonly Infrastructure.PageSize A4 = new(595.28f, 841.89f);
        public static readonly Infrastructure.PageSize A5 = new(419.53f, 595.28f);
    }
}
