// Stand-in for iText: the signature appearance. Drawing is a renderer's part, so these classes
// hold what they are given and draw nothing.
using iText.IO.Image;
using iText.Kernel.Font;
using iText.Layout.Borders;
using iText.Layout.Element;
using iText.Layout.Properties;

namespace iText.IO.Image
{
    public class ImageData
    {
        internal ImageData(byte[] bytes) => Bytes = bytes;

        internal byte[] Bytes { get; }
    }

    public static class ImageDataFactory
    {
        public static ImageData Create(byte[] bytes) => new ImageData(bytes);
    }
}

namespace iText.Kernel.Font
{
    public class PdfFont
    {
        /// <summary>
        /// Nothing is drawn, so no glyph metrics are read: every character counts as half an em
        /// (500 of the 1000 glyph units).
        /// </summary>
        public int GetWidth(string text) => 500 * (text?.Length ?? 0);
    }

    public static class PdfFontFactory
    {
        public enum EmbeddingStrategy { PREFER_EMBEDDED }

        public static PdfFont CreateFont(byte[] fontProgram, string encoding, EmbeddingStrategy strategy) => new PdfFont();
    }
}

namespace iText.Layout.Borders
{
    public class Border
    {
        public static readonly Border NO_BORDER = null;
    }
}

namespace iText.Layout.Properties
{
    public enum HorizontalAlignment { LEFT }

    public enum ObjectFit { FILL }
}

namespace iText.Layout.Element
{
    public class Image
    {
        public Image(ImageData data) => Data = data;

        public ImageData Data { get; }
        public bool AutoScale { get; private set; }
        public ObjectFit? Fit { get; private set; }

        public Image SetAutoScale(bool autoScale) { AutoScale = autoScale; return this; }
        public Image SetObjectFit(ObjectFit fit) { Fit = fit; return this; }
        public Image SetMargins(float top, float right, float bottom, float left) => this;
        public Image SetPaddings(float top, float right, float bottom, float left) => this;
    }

    public class Paragraph
    {
        public string Text { get; private set; }
        public Image Image { get; private set; }
        public PdfFont Font { get; private set; }
        public float FontSize { get; private set; }

        public Paragraph SetMargin(float margin) => this;
        public Paragraph SetPadding(float padding) => this;
        public Paragraph SetFont(PdfFont font) { Font = font; return this; }
        public Paragraph SetFontSize(float size) { FontSize = size; return this; }
        public Paragraph Add(string text) { Text = text; return this; }
        public Paragraph Add(Image image) { Image = image; return this; }
    }

    public class Div
    {
        public Paragraph Paragraph { get; private set; }

        public Div SetFillAvailableArea(bool fill) => this;
        public Div SetMargin(float margin) => this;
        public Div Add(Paragraph paragraph) { Paragraph = paragraph; return this; }
    }
}

namespace iText.Forms.Form.Element
{
    public class SignatureFieldAppearance
    {
        public SignatureFieldAppearance(string id) => Id = id;

        public string Id { get; }
        public float Height { get; private set; }
        public Div Content { get; private set; }

        public SignatureFieldAppearance SetBorder(Border border) => this;
        public SignatureFieldAppearance SetHeight(float height) { Height = height; return this; }
        public SignatureFieldAppearance SetHorizontalAlignment(HorizontalAlignment alignment) => this;
        public void SetContent(Div content) => Content = content;
    }
}
