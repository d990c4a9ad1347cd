// Stand-in for iText: documents, pages and PDF objects over PDFsharp 6.2.4.
// PDFsharp rewrites the whole file on save, so append mode keeps no earlier revision: a signature
// made before a later change no longer covers the rewritten bytes.
using System.Collections.Generic;
using System.IO;
using PdfSharp.Pdf.IO;
using PS = PdfSharp.Pdf;

namespace iText.Kernel.Geom
{
    public class Rectangle
    {
        internal readonly float X, Y, Width, Height;

        public Rectangle(float x, float y, float width, float height)
        {
            X = x; Y = y; Width = width; Height = height;
        }

        public float GetLeft() => X;
        public float GetTop() => Y + Height;
        public float GetWidth() => Width;
        public float GetHeight() => Height;
    }
}

namespace iText.Kernel.Pdf
{
    using iText.Kernel.Geom;

    public class PdfName
    {
        public static readonly PdfName Filter = new("Filter");
        public static readonly PdfName SubFilter = new("SubFilter");
        public static readonly PdfName Adobe_PPKLite = new("Adobe.PPKLite");
        public static readonly PdfName Adbe_pkcs7_detached = new("adbe.pkcs7.detached");

        internal PdfName(string name) => Value = "/" + name;

        internal string Value { get; }
    }

    public class PdfDictionary
    {
        internal readonly PS.PdfDictionary Dictionary;

        internal PdfDictionary(PS.PdfDictionary dictionary) => Dictionary = dictionary;

        public void Put(PdfName key, PdfName value) => Dictionary.Elements[key.Value] = new PS.PdfName(value.Value);
    }

    public class PdfArray
    {
        internal readonly PS.PdfArray Array;

        internal PdfArray(PS.PdfArray array) => Array = array;

        public Rectangle ToRectangle()
        {
            var e = Array.Elements;
            float x1 = (float)e.GetReal(0), y1 = (float)e.GetReal(1), x2 = (float)e.GetReal(2), y2 = (float)e.GetReal(3);
            return new Rectangle(System.Math.Min(x1, x2), System.Math.Min(y1, y2), System.Math.Abs(x2 - x1), System.Math.Abs(y2 - y1));
        }
    }

    public class PdfReader
    {
        internal readonly byte[] Bytes;

        /// <summary>Copies the bytes, so the caller may dispose the stream at once.</summary>
        public PdfReader(Stream stream)
        {
            var copy = new MemoryStream();
            stream.CopyTo(copy);
            Bytes = copy.ToArray();
        }
    }

    public class PdfWriter
    {
        internal readonly Stream Stream;

        public PdfWriter(Stream stream) => Stream = stream;
    }

    public class StampingProperties
    {
        public StampingProperties UseAppendMode() => this;

        public StampingProperties PreserveEncryption() => this;
    }

    public class PdfPage
    {
        internal readonly PS.PdfPage Page;

        internal PdfPage(PS.PdfPage page) => Page = page;

        public Rectangle GetPageSize()
        {
            var box = Page.MediaBox;
            return new Rectangle((float)box.X1, (float)box.Y1, (float)box.Width, (float)box.Height);
        }
    }

    public class PdfDocument
    {
        internal readonly PS.PdfDocument Document;
        /// <summary>The bytes as read, which deferred signing fills in place.</summary>
        internal readonly byte[] Bytes;
        private readonly PdfWriter writer;

        public PdfDocument(PdfReader reader) : this(reader, null, null) { }

        public PdfDocument(PdfReader reader, PdfWriter writer, StampingProperties properties)
        {
            Bytes = reader.Bytes;
            Document = PdfSharp.Pdf.IO.PdfReader.Open(new MemoryStream(Bytes), PdfDocumentOpenMode.Modify);
            this.writer = writer;
        }

        public int GetNumberOfPages() => Document.PageCount;

        public PdfPage GetPage(int pageNumber) => new PdfPage(Document.Pages[pageNumber - 1]);

        public int GetPageNumber(PdfPage page)
        {
            for (var i = 0; i < Document.PageCount; i++)
                if (ReferenceEquals(Document.Pages[i], page.Page))
                    return i + 1;
            return -1;
        }

        /// <summary>Writes the document to the writer, when there is one.</summary>
        public void Close()
        {
            if (writer != null)
                Document.Save(writer.Stream, false);
        }

        internal byte[] Save()
        {
            var stream = new MemoryStream();
            Document.Save(stream, false);
            return stream.ToArray();
        }

        /// <summary>The page whose /Annots holds the annotation, or null.</summary>
        internal PdfPage FindPage(PS.PdfDictionary annotation)
        {
            foreach (var page in Document.Pages)
            {
                var annots = page.Elements.GetArray("/Annots");
                for (var i = 0; annots != null && i < annots.Elements.Count; i++)
                    if (ReferenceEquals(annots.Elements.GetDictionary(i), annotation))
                        return new PdfPage(page);
            }
            return null;
        }

        internal static PS.PdfArray AnnotsOf(PS.PdfDictionary page)
        {
            var annots = page.Elements.GetArray("/Annots");
            if (annots == null)
                page.Elements["/Annots"] = annots = new PS.PdfArray(page.Owner);
            return annots;
        }
    }
}

namespace iText.Kernel.Pdf.Annot
{
    public abstract class PdfAnnotation
    {
        public static readonly PdfName HIGHLIGHT_OUTLINE = new("O");
        public const int PRINT = 4;

        internal readonly PS.PdfDictionary Dictionary;

        internal PdfAnnotation(PS.PdfDictionary dictionary) => Dictionary = dictionary;

        public PdfAnnotation SetFlags(int flags)
        {
            Dictionary.Elements.SetInteger("/F", flags);
            return this;
        }

        public PdfArray GetRectangle() => new PdfArray(Dictionary.Elements.GetArray("/Rect"));
    }

    public class PdfWidgetAnnotation : PdfAnnotation
    {
        private readonly PdfDocument document;

        internal PdfWidgetAnnotation(PdfDocument document, PS.PdfDictionary dictionary) : base(dictionary) => this.document = document;

        public PdfWidgetAnnotation SetHighlightMode(PdfName mode)
        {
            Dictionary.Elements["/H"] = new PS.PdfName(mode.Value);
            return this;
        }

        public PdfPage GetPage() => document.FindPage(Dictionary);
    }
}
