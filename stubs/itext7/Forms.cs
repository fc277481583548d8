// Stand-in for iText 7 (not served by the package registry here): the interactive form of a
// document and its flattening, on PDFsharp's objects.
using System;
using System.Collections.Generic;
using System.Linq;

using iText.Forms.Fields;
using iText.Kernel.Geom;
using iText.Kernel.Pdf;
using iText.Kernel.Pdf.Annot;
using PS = PdfSharp.Pdf;

namespace iText.Forms
{
    public class PdfAcroForm
    {
        private readonly PS.PdfDocument _document;
        private readonly PS.PdfArray _fields;
        private readonly HashSet<string> _fieldsToFlatten = new HashSet<string>();

        private PdfAcroForm(PS.PdfDocument document, PS.PdfDictionary form)
        {
            _document = document;
            _fields = form.Elements.GetArray("/Fields");
            if (_fields == null) { form.Elements["/Fields"] = _fields = new PS.PdfArray(document); }
        }

        // Null where the document has no form and createIfNotExist is false.
        public static PdfAcroForm GetAcroForm(PdfDocument document, bool createIfNotExist)
        {
            var catalog = document.Document.Internals.Catalog;
            var form = catalog.Elements.GetDictionary("/AcroForm");
            if (form == null && !createIfNotExist) { return null; }
            if (form == null) { catalog.Elements["/AcroForm"] = form = new PS.PdfDictionary(document.Document); }
            return new PdfAcroForm(document.Document, form);
        }

        // The terminal field of that full name, or null.
        public PdfFormField GetField(string name)
        {
            PdfFormField found = null;
            Walk((fieldName, field) =>
            {
                if (fieldName == name) { found = new PdfFormField(field); }
                return false;
            });
            return found;
        }

        public void PartialFormFlattening(string fieldName)
        {
            _fieldsToFlatten.Add(fieldName);
        }

        // Flattens the fields marked by PartialFormFlattening, then every other field of the form.
        public void FlattenFields()
        {
            Flatten(_fieldsToFlatten.Contains);
            Flatten(name => true);
        }

        // Calls visit for each terminal field with its full name; a field for which it returns
        // true leaves the form, and so does a parent field left with no kids.
        internal void Walk(Func<string, PS.PdfDictionary, bool> visit)
        {
            Walk(_fields, null, visit);
        }

        private static bool Walk(PS.PdfArray kids, string parent, Func<string, PS.PdfDictionary, bool> visit)
        {
            foreach (var item in kids.Elements.ToArray())
            {
                var field = Resolve(item);
                if (field == null || !field.Elements.ContainsKey("/T")) { continue; }
                string name = (parent == null ? "" : parent + ".") + field.Elements.GetString("/T");
                var children = field.Elements.GetArray("/Kids");
                bool hasFieldKids = children != null && children.Elements.Any(k => Resolve(k)?.Elements.ContainsKey("/T") == true);
                if (hasFieldKids ? Walk(children, name, visit) : visit(name, field))
                {
                    kids.Elements.Remove(item);
                }
            }
            return kids.Elements.Count == 0;
        }

        internal static PS.PdfDictionary Resolve(PS.PdfItem item)
        {
            return ((item as PS.Advanced.PdfReference)?.Value ?? item) as PS.PdfDictionary;
        }

        // Draws each visible widget of the chosen fields onto its page, then takes the widgets
        // off their pages and the fields out of the form.
        private void Flatten(Func<string, bool> chosen)
        {
            var widgets = new HashSet<PS.PdfDictionary>();
            Walk((name, field) =>
            {
                if (!chosen(name)) { return false; }
                widgets.UnionWith(new PdfFormField(field).GetWidgets().Select(w => w.Dictionary));
                return true;
            });

            foreach (var page in _document.Pages)
            {
                var annots = page.Elements.GetArray("/Annots");
                foreach (var item in annots?.Elements.ToArray() ?? System.Array.Empty<PS.PdfItem>())
                {
                    var widget = Resolve(item);
                    if (widget == null || !widgets.Contains(widget)) { continue; }
                    annots.Elements.Remove(item);

                    var appearance = widget.Elements.GetDictionary("/AP")?.Elements.GetDictionary("/N");
                    if (appearance != null && appearance.Stream == null && widget.Elements.ContainsKey("/AS"))
                    {
                        appearance = appearance.Elements.GetDictionary(widget.Elements.GetName("/AS"));
                    }
                    bool hidden = (widget.Elements.GetInteger("/F") & 2) != 0;
                    if (appearance?.Stream != null && !hidden)
                    {
                        Draw(page, appearance, Rectangle.FromArray(widget.Elements.GetArray("/Rect")));
                    }
                }
            }
        }

        // Draws the appearance at rect, mapping its /BBox, through its /Matrix, onto rect, above the
        // page's content, which is kept in a state of its own.
        private void Draw(PS.PdfPage page, PS.PdfDictionary appearance, Rectangle rect)
        {
            double[] b = Reals(appearance.Elements.GetArray("/BBox"));
            var matrix = appearance.Elements.GetArray("/Matrix");
            double[] m = matrix == null ? new double[] { 1, 0, 0, 1, 0, 0 } : Reals(matrix);
            var xs = new List<double>();
            var ys = new List<double>();
            foreach (var (x, y) in new[] { (b[0], b[1]), (b[2], b[1]), (b[0], b[3]), (b[2], b[3]) })
            {
                xs.Add(m[0] * x + m[2] * y + m[4]);
                ys.Add(m[1] * x + m[3] * y + m[5]);
            }
            double sx = rect.Width / (xs.Max() - xs.Min()), sy = rect.Height / (ys.Max() - ys.Min());

            var xObjects = page.Resources.Elements.GetDictionary("/XObject");
            if (xObjects == null) { page.Resources.Elements["/XObject"] = xObjects = new PS.PdfDictionary(_document); }
            int n = 0;
            while (xObjects.Elements.ContainsKey("/Flat" + n)) { n++; }
            xObjects.Elements["/Flat" + n] = appearance.Reference;

            page.Contents.PrependContent().CreateStream(Layout.Canvas.WinAnsi.GetBytes("q\n"));
            string draw = FormattableString.Invariant($"\nQ q {sx} 0 0 {sy} {rect.X - xs.Min() * sx} {rect.Y - ys.Min() * sy} cm /Flat{n} Do Q");
            page.Contents.AppendContent().CreateStream(Layout.Canvas.WinAnsi.GetBytes(draw));
        }

        private static double[] Reals(PS.PdfArray array)
        {
            return Enumerable.Range(0, array.Elements.Count).Select(array.Elements.GetReal).ToArray();
        }
    }
}

namespace iText.Forms.Fields
{
    public class PdfFormField
    {
        internal readonly PS.PdfDictionary Dictionary;

        internal PdfFormField(PS.PdfDictionary dictionary)
        {
            Dictionary = dictionary;
        }

        // The field itself where field and widget are one dictionary, else its widget kids.
        public IList<PdfWidgetAnnotation> GetWidgets()
        {
            if (Dictionary.Elements.GetName("/Subtype") == "/Widget")
            {
                return new List<PdfWidgetAnnotation> { new PdfWidgetAnnotation(Dictionary) };
            }
            var kids = Dictionary.Elements.GetArray("/Kids")?.Elements ?? Enumerable.Empty<PS.PdfItem>();
            return kids.Select(PdfAcroForm.Resolve).Where(k => k?.Elements.GetName("/Subtype") == "/Widget")
                .Select(k => new PdfWidgetAnnotation(k)).ToList();
        }

        // The stand-in writes the whole document, so there is nothing to record here.
        public void SetModified() { }
    }
}
