// Stand-in for iText: the interactive form and its signature fields, over PDFsharp 6.2.4.
using System.Collections.Generic;
using System.Linq;
using iText.Kernel.Geom;
using iText.Kernel.Pdf;
using iText.Kernel.Pdf.Annot;
using iText.Forms.Fields;
using PS = PdfSharp.Pdf;

namespace iText.Forms
{
    public class PdfAcroForm
    {
        internal readonly PS.PdfDictionary Dictionary;
        private readonly PdfDocument document;

        private PdfAcroForm(PdfDocument document, PS.PdfDictionary dictionary)
        {
            this.document = document;
            Dictionary = dictionary;
        }

        public static PdfAcroForm GetAcroForm(PdfDocument document, bool createIfNotExist)
        {
            var catalog = document.Document.Internals.Catalog;
            var form = catalog.Elements.GetDictionary("/AcroForm");
            if (form == null)
            {
                if (!createIfNotExist)
                    return null;
                form = new PS.PdfDictionary(document.Document);
                document.Document.Internals.AddObject(form);
                form.Elements["/Fields"] = new PS.PdfArray(document.Document);
                catalog.Elements["/AcroForm"] = form.Reference;
            }
            return new PdfAcroForm(document, form);
        }

        public int GetSignatureFlags() => Dictionary.Elements.GetInteger("/SigFlags");

        internal void SetSignatureFlags(int flags) => Dictionary.Elements.SetInteger("/SigFlags", flags);

        public PdfFormField GetField(string name)
        {
            var field = Fields().FirstOrDefault(f => f.Name == name).Field;
            return field == null ? null : new PdfFormField(document, field);
        }

        /// <summary>Adds the field to /Fields and its widgets to their pages' /Annots.</summary>
        public void AddField(PdfFormField field)
        {
            FieldsArray().Elements.Add(field.Dictionary.Reference);
            foreach (var widget in field.GetWidgets())
            {
                var page = widget.Dictionary.Elements.GetDictionary("/P");
                if (page != null)
                    PdfDocument.AnnotsOf(page).Elements.Add(widget.Dictionary.Reference);
            }
        }

        /// <summary>Takes the named field out of the form and its widgets off the pages.</summary>
        public void RemoveField(string name)
        {
            // This stub's RemoveField returns nothing, unlike iText, whose RemoveField returns
            // whether the field was found and removed.
            var (_, field, parent) = Fields().FirstOrDefault(f => f.Name == name);
            if (field == null)
                return;
            Remove(parent, field);
            foreach (var widget in new PdfFormField(document, field).GetWidgets())
                foreach (var page in document.Document.Pages)
                    if (page.Elements.GetArray("/Annots") is { } annots)
                        Remove(annots, widget.Dictionary);
        }

        private static void Remove(PS.PdfArray array, PS.PdfDictionary item)
        {
            for (var i = array.Elements.Count - 1; i >= 0; i--)
                if (ReferenceEquals(array.Elements.GetDictionary(i), item))
                    array.Elements.RemoveAt(i);
        }

        private PS.PdfArray FieldsArray()
        {
            var fields = Dictionary.Elements.GetArray("/Fields");
            if (fields == null)
                Dictionary.Elements["/Fields"] = fields = new PS.PdfArray(document.Document);
            return fields;
        }

        /// <summary>Every named field with its full name (parent names joined by dots) and the array holding it.</summary>
        internal IEnumerable<(string Name, PS.PdfDictionary Field, PS.PdfArray Parent)> Fields() => Walk(FieldsArray(), null);

        private static IEnumerable<(string, PS.PdfDictionary, PS.PdfArray)> Walk(PS.PdfArray array, string prefix)
        {
            for (var i = 0; array != null && i < array.Elements.Count; i++)
            {
                var field = array.Elements.GetDictionary(i);
                var partial = field?.Elements.GetString("/T");
                if (string.IsNullOrEmpty(partial))
                    continue;
                var name = prefix == null ? partial : prefix + "." + partial;
                yield return (name, field, array);
                foreach (var kid in Walk(field.Elements.GetArray("/Kids"), name))
                    yield return kid;
            }
        }
    }

    public static class PdfFormCreator
    {
        public static PdfAcroForm GetAcroForm(PdfDocument document, bool createIfNotExist) => PdfAcroForm.GetAcroForm(document, createIfNotExist);
    }
}

namespace iText.Forms.Fields
{
    public class PdfFormField
    {
        internal readonly PS.PdfDictionary Dictionary;
        private readonly PdfDocument document;

        internal PdfFormField(PdfDocument document, PS.PdfDictionary dictionary)
        {
            this.document = document;
            Dictionary = dictionary;
        }

        /// <summary>The field itself when its widget is merged into it, else its widget kids.</summary>
        public IList<PdfWidgetAnnotation> GetWidgets()
        {
            if (Dictionary.Elements.GetName("/Subtype") == "/Widget")
                return new List<PdfWidgetAnnotation> { new(document, Dictionary) };
            var widgets = new List<PdfWidgetAnnotation>();
            var kids = Dictionary.Elements.GetArray("/Kids");
            for (var i = 0; kids != null && i < kids.Elements.Count; i++)
                if (kids.Elements.GetDictionary(i) is { } kid && kid.Elements.GetName("/Subtype") == "/Widget")
                    widgets.Add(new PdfWidgetAnnotation(document, kid));
            return widgets;
        }
    }

    public class PdfSignatureFormField : PdfFormField
    {
        internal PdfSignatureFormField(PdfDocument document, PS.PdfDictionary dictionary) : base(document, dictionary) { }
    }

    public class SignatureFormFieldBuilder
    {
        private readonly PdfDocument document;
        private readonly string name;
        /// <summary>
        /// With no widget rectangle set, this stub still makes a zero-size widget, unlike iText,
        /// which then builds the signature field without a widget.
        /// </summary>
        private Rectangle rectangle = new(0, 0, 0, 0);
        private int page = 1;

        public SignatureFormFieldBuilder(PdfDocument document, string name)
        {
            this.document = document;
            this.name = name;
        }

        public SignatureFormFieldBuilder SetWidgetRectangle(Rectangle rectangle) { this.rectangle = rectangle; return this; }

        public SignatureFormFieldBuilder SetPage(int page) { this.page = page; return this; }

        /// <summary>A signature field merged with its widget, pointing at its page.</summary>
        public PdfSignatureFormField CreateSignature()
        {
            var doc = document.Document;
            var field = new PS.PdfDictionary(doc);
            doc.Internals.AddObject(field);
            field.Elements["/FT"] = new PS.PdfName("/Sig");
            field.Elements.SetString("/T", name);
            field.Elements["/Type"] = new PS.PdfName("/Annot");
            field.Elements["/Subtype"] = new PS.PdfName("/Widget");
            var r = rectangle;
            field.Elements["/Rect"] = new PS.PdfArray(doc, new PS.PdfReal(r.X), new PS.PdfReal(r.Y), new PS.PdfReal(r.X + r.Width), new PS.PdfReal(r.Y + r.Height));
            field.Elements["/P"] = doc.Pages[page - 1].Reference;
            return new PdfSignatureFormField(document, field);
        }
    }
}
