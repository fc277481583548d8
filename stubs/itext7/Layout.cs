// Stand-in for iText 7 (not served by the package registry here): widget annotations, form
// XObjects and the layout of a cell of paragraphs in one, handed on to PDFsharp's objects.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using iText.Kernel.Geom;
using iText.Kernel.Pdf;
using PS = PdfSharp.Pdf;

namespace iText.Kernel.Pdf.Annot
{
    public class PdfWidgetAnnotation
    {
        internal readonly PS.PdfDictionary Dictionary;

        internal PdfWidgetAnnotation(PS.PdfDictionary dictionary)
        {
            Dictionary = dictionary;
        }

        public PdfArray GetRectangle()
        {
            return new PdfArray(Dictionary.Elements.GetArray("/Rect"));
        }

        public void SetRectangle(PdfArray rect)
        {
            Dictionary.Elements["/Rect"] = rect.Array;
        }

        // A stream, or a dictionary of appearance states; null where there is none.
        public PdfDictionary GetNormalAppearanceObject()
        {
            return PdfDictionary.Wrap(Dictionary.Elements.GetDictionary("/AP")?.Elements.GetDictionary("/N"));
        }

        public void SetNormalAppearance(PdfDictionary appearance)
        {
            var ap = Dictionary.Elements.GetDictionary("/AP");
            if (ap == null) { Dictionary.Elements["/AP"] = ap = new PS.PdfDictionary(Dictionary.Owner); }
            ap.Elements["/N"] = appearance.Dictionary.Reference;
        }
    }
}

namespace iText.Kernel.Pdf.Xobject
{
    public class PdfFormXObject
    {
        internal readonly Rectangle BBox;
        internal readonly PS.PdfDictionary Dictionary = new PS.PdfDictionary();

        public PdfFormXObject(Rectangle bbox)
        {
            BBox = bbox;
            Dictionary.Elements["/Type"] = new PS.PdfName("/XObject");
            Dictionary.Elements["/Subtype"] = new PS.PdfName("/Form");
            Dictionary.Elements["/BBox"] = new PS.PdfArray(null, new PS.PdfReal(bbox.X), new PS.PdfReal(bbox.Y),
                new PS.PdfReal(bbox.X + bbox.Width), new PS.PdfReal(bbox.Y + bbox.Height));
        }

        public PdfStream GetPdfObject()
        {
            return new PdfStream(Dictionary);
        }
    }
}

namespace iText.Layout
{
    using iText.Kernel.Pdf.Xobject;
    using iText.Layout.Element;

    public class Canvas
    {
        // Helvetica's widths, in thousandths of the font size, of the characters ' ' to '~'.
        private static readonly int[] HelveticaWidths =
        {
            278, 278, 355, 556, 556, 889, 667, 191, 333, 333, 389, 584, 278, 333, 278, 278,
            556, 556, 556, 556, 556, 556, 556, 556, 556, 556, 278, 278, 584, 584, 584, 556,
            1015, 667, 667, 722, 722, 667, 611, 778, 722, 278, 500, 667, 556, 833, 722, 778,
            667, 778, 722, 667, 611, 722, 667, 944, 667, 667, 611, 278, 278, 278, 469, 556,
            333, 556, 556, 500, 556, 556, 278, 556, 556, 222, 222, 500, 222, 833, 556, 556,
            556, 556, 333, 500, 278, 556, 500, 722, 500, 500, 500, 334, 260, 334, 584
        };

        internal static readonly Encoding WinAnsi = CodePagesEncodingProvider.Instance.GetEncoding(1252);

        private readonly PdfFormXObject _xObject;

        public Canvas(PdfFormXObject xObject, PdfDocument pdfDocument)
        {
            _xObject = xObject;
            pdfDocument.Document.Internals.AddObject(xObject.Dictionary);
        }

        // Draws the cell's paragraphs from the top left of the form, in Helvetica, each line
        // wrapped at spaces to the form's width.
        public void Add(Cell cell)
        {
            // In this stub the cell gets no border or padding, and each line steps down 1.2 times
            // the font size, unlike iText, whose Cell has a thin default border and padding and
            // whose own renderer lays out the paragraphs.
            var box = _xObject.BBox;
            var content = new StringBuilder("BT\n");
            double y = box.Y + box.Height;
            foreach (var paragraph in cell.Paragraphs)
            {
                float size = paragraph.FontSize;
                foreach (var line in Wrap(paragraph.Text, box.Width * 1000 / size))
                {
                    y -= size;
                    string text = line.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)");
                    content.Append(FormattableString.Invariant($"/Helv {size} Tf 1 0 0 1 {box.X} {y} Tm ({text}) Tj\n"));
                    y -= size * 0.2;
                }
            }
            content.Append("ET");

            var helvetica = new PS.PdfDictionary();
            helvetica.Elements["/Type"] = new PS.PdfName("/Font");
            helvetica.Elements["/Subtype"] = new PS.PdfName("/Type1");
            helvetica.Elements["/BaseFont"] = new PS.PdfName("/Helvetica");
            helvetica.Elements["/Encoding"] = new PS.PdfName("/WinAnsiEncoding");
            var fonts = new PS.PdfDictionary();
            fonts.Elements["/Helv"] = helvetica;
            var resources = new PS.PdfDictionary();
            resources.Elements["/Font"] = fonts;
            _xObject.Dictionary.Elements["/Resources"] = resources;
            _xObject.Dictionary.CreateStream(WinAnsi.GetBytes(content.ToString()));
        }

        // Splits text into lines no wider than width (in thousandths of the font size); a word
        // wider than that stands alone on its line. A character past '~' counts as wide as a digit.
        private static IEnumerable<string> Wrap(string text, double width)
        {
            string line = null;
            foreach (var word in text.Split(' '))
            {
                string longer = line == null ? word : line + " " + word;
                if (line != null && longer.Sum(c => c >= ' ' && c <= '~' ? HelveticaWidths[c - ' '] : 556) > width)
                {
                    yield return line;
                    longer = word;
                }
                line = longer;
            }
            yield return line;
        }
    }
}

namespace iText.Layout.Element
{
    public class Cell
    {
        internal readonly List<Paragraph> Paragraphs = new List<Paragraph>();

        public Cell Add(Paragraph paragraph)
        {
            Paragraphs.Add(paragraph);
            return this;
        }
    }

    public class Paragraph
    {
        internal readonly string Text;
        internal float FontSize = 12;

        public Paragraph(string text)
        {
            Text = text;
        }

        public Paragraph SetFontSize(float fontSize)
        {
            FontSize = fontSize;
            return this;
        }
    }
}
