// Stand-in for QuestPDF: licence setting, document, page setup and the page-by-page layout pass.
using PdfSharpCore.Drawing;
using PdfSharpCore.Pdf;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace QuestPDF
{
    public static class Settings
    {
        /// <summary>
        /// This stub makes no licence check: GeneratePdf works whether or not License is set,
        /// unlike QuestPDF, which throws when no licence type has been chosen.
        /// </summary>
        public static LicenseType License { get; set; }
    }
}

namespace QuestPDF.Infrastructure
{
    /// <summary>
    /// This stub defines only Community; QuestPDF also has Professional and Enterprise.
    /// </summary>
    public enum LicenseType { Community }

    public interface IDocumentContainer
    {
        void Page(Action<PageDescriptor> handler);
    }
}

namespace QuestPDF.Helpers
{
    public readonly record struct PageSize(float Width, float Height)
    {
        public PageSize Landscape() => new(Height, Width);
    }

    public static class PageSizes
    {
        public static PageSize A4 => new(595.28f, 841.89f);
    }
}

namespace QuestPDF.Fluent
{
    public sealed class Document : IDocumentContainer
    {
        private readonly List<PageDescriptor> _pages = new();

        public static Document Create(Action<IDocumentContainer> handler)
        {
            var document = new Document();
            handler(document);
            return document;
        }

        void IDocumentContainer.Page(Action<PageDescriptor> handler)
        {
            var page = new PageDescriptor();
            handler(page);
            _pages.Add(page);
        }

        public byte[] GeneratePdf()
        {
            using var pdf = new PdfDocument();
            foreach (var page in _pages)
            {
                var ctx = new LayoutContext(pdf, page);
                ctx.NewPage();
                page.ContentSlot.Flow(ctx, page.MarginSize, page.PageSize.Width - 2 * page.MarginSize);
                ctx.G?.Dispose();
            }
            using var stream = new MemoryStream();
            pdf.Save(stream);
            return stream.ToArray();
        }
    }

    public sealed class PageDescriptor
    {
        internal PageSize PageSize = PageSizes.A4;
        internal float MarginSize;
        internal TextStyle TextStyle = new();
        internal readonly Container HeaderSlot = new(), ContentSlot = new(), FooterSlot = new();

        public void Size(PageSize size) => PageSize = size;
        public void Margin(float value) => MarginSize = value;
        public void DefaultTextStyle(Func<TextStyle, TextStyle> handler) => TextStyle = handler(TextStyle);
        public IContainer Header() => HeaderSlot;
        public IContainer Content() => ContentSlot;
        public IContainer Footer() => FooterSlot;
    }
}

namespace QuestPDF.Infrastructure
{
    // Carries the current PDF page and the vertical cursor while content flows down the pages.
    internal sealed class LayoutContext
    {
        private const string FontFamily = "DejaVu Sans";
        private readonly PdfDocument _pdf;
        private readonly PageDescriptor _page;
        private readonly Dictionary<(float, bool, bool), XFont> _fonts = new();

        public XGraphics? G;
        public float Y, Top, Bottom;

        public LayoutContext(PdfDocument pdf, PageDescriptor page)
        {
            _pdf = pdf;
            _page = page;
        }

        public TextStyle DefaultStyle => _page.TextStyle;

        // Starts a page, paints header and footer on it and puts the cursor under the header.
        public void NewPage()
        {
            G?.Dispose();
            var pdfPage = _pdf.AddPage();
            pdfPage.Width = XUnit.FromPoint(_page.PageSize.Width);
            pdfPage.Height = XUnit.FromPoint(_page.PageSize.Height);
            G = XGraphics.FromPdfPage(pdfPage);

            var m = _page.MarginSize;
            var width = _page.PageSize.Width - 2 * m;
            var headerHeight = _page.HeaderSlot.Height(this, width);
            var footerHeight = _page.FooterSlot.Height(this, width);
            _page.HeaderSlot.Draw(this, m, m, width, headerHeight);
            _page.FooterSlot.Draw(this, m, _page.PageSize.Height - m - footerHeight, width, footerHeight);

            Top = Y = m + headerHeight;
            Bottom = _page.PageSize.Height - m - footerHeight;
        }

        // Returns where a block of the given height goes, moving to a new page if it would pass
        // the bottom (unless the page is still empty).
        public float Reserve(float height)
        {
            // A block taller than an empty page is placed anyway and runs past the bottom margin
            // in this stub, whereas QuestPDF throws a layout exception for content that can never
            // fit.
            if (Y + height > Bottom && Y > Top) NewPage();
            var y = Y;
            Y += height;
            return y;
        }

        public XFont Font(float size, bool bold, bool italic)
        {
            if (!_fonts.TryGetValue((size, bold, italic), out var font))
            {
                var style = bold && italic ? XFontStyle.BoldItalic
                    : bold ? XFontStyle.Bold
                    : italic ? XFontStyle.Italic
                    : XFontStyle.Regular;
                font = new XFont(FontFamily, size, style, new XPdfFontOptions(PdfFontEncoding.Unicode));
                _fonts[(size, bold, italic)] = font;
            }
            return font;
        }

        public static XColor Color(string hex)
        {
            var v = Convert.ToInt32(hex.TrimStart('#'), 16);
            return XColor.FromArgb((v >> 16) & 0xFF, (v >> 8) & 0xFF, v & 0xFF);
        }
    }
}
