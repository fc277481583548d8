// Stand-in for iText 7 (not served by the package registry here): reading, writing and merging
// PDF documents, handed on to PDFsharp. PDFsharp cannot append an incremental update, so a
// document is always written whole, in append mode too.
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;

using PS = PdfSharp.Pdf;

namespace iText.Kernel.Pdf
{
    public class PdfReader : IDisposable
    {
        internal readonly byte[] Bytes;

        // The file is read at once, so no lock is kept on it.
        public PdfReader(string filename)
        {
            Bytes = File.ReadAllBytes(filename);
            if (PS.IO.PdfReader.TestPdfFile(Bytes) == 0) { throw new IOException(filename + " is not a PDF file."); }
        }

        public void Dispose() { }
    }

    public class PdfWriter : IDisposable
    {
        internal readonly string Filename;

        public PdfWriter(string filename)
        {
            Filename = filename;
        }

        public void Dispose() { }
    }

    public class StampingProperties
    {
        public StampingProperties UseAppendMode()
        {
            return this;
        }
    }

    public class PdfDocument : IDisposable
    {
        internal readonly PS.PdfDocument Document;
        private PdfWriter _writer;

        public PdfDocument(PdfReader reader, PdfWriter writer = null, StampingProperties properties = null)
        {
            // PDFsharp imports pages only from a document opened for import.
            var mode = writer == null ? PS.IO.PdfDocumentOpenMode.Import : PS.IO.PdfDocumentOpenMode.Modify;
            try
            {
                Document = PS.IO.PdfReader.Open(new MemoryStream(reader.Bytes), mode);
            }
            catch (Exception e) when (e is not IOException)
            {
                throw new IOException(e.Message, e);
            }
            _writer = writer;
        }

        public int GetNumberOfPages()
        {
            return Document.PageCount;
        }

        // Writes the document once; later calls do nothing.
        public void Close()
        {
            if (_writer == null) { return; }
            // PDFsharp's own deflate ends a stream short of what stricter readers expect, so each
            // compressed stream is deflated again with .NET's, and new ones are left plain.
            Document.Options.CompressContentStreams = false;
            foreach (var dictionary in Document.Internals.GetAllObjects().OfType<PS.PdfDictionary>())
            {
                if (dictionary.Stream == null || !dictionary.Stream.TryUncompress()) { continue; }
                var deflated = new MemoryStream();
                using (var zlib = new ZLibStream(deflated, CompressionLevel.Optimal))
                {
                    zlib.Write(dictionary.Stream.Value);
                }
                dictionary.Stream.Value = deflated.ToArray();
                dictionary.Elements["/Filter"] = new PS.PdfName("/FlateDecode");
            }
            Document.Save(_writer.Filename);
            _writer = null;
        }

        public void Dispose()
        {
            Close();
        }
    }

    public class PdfName
    {
        public static readonly PdfName Resources = new PdfName("/Resources");

        internal readonly string Key;

        private PdfName(string key)
        {
            Key = key;
        }
    }

    public class PdfDictionary
    {
        internal readonly PS.PdfDictionary Dictionary;

        internal PdfDictionary(PS.PdfDictionary dictionary)
        {
            Dictionary = dictionary;
        }

        internal static PdfDictionary Wrap(PS.PdfDictionary dictionary)
        {
            if (dictionary == null) { return null; }
            return dictionary.Stream != null ? new PdfStream(dictionary) : new PdfDictionary(dictionary);
        }

        public PdfDictionary GetAsDictionary(PdfName key)
        {
            return Wrap(Dictionary.Elements.GetDictionary(key.Key));
        }
    }

    public class PdfStream : PdfDictionary
    {
        internal PdfStream(PS.PdfDictionary dictionary) : base(dictionary) { }

        public byte[] GetBytes()
        {
            return Dictionary.Stream.UnfilteredValue;
        }
    }

    public class PdfArray
    {
        internal readonly PS.PdfArray Array;

        internal PdfArray(PS.PdfArray array)
        {
            Array = array;
        }

        public Geom.Rectangle ToRectangle()
        {
            return Geom.Rectangle.FromArray(Array);
        }
    }

    public class PdfResources
    {
        internal readonly PS.PdfDictionary Dictionary;

        public PdfResources(PdfDictionary dictionary)
        {
            Dictionary = dictionary.Dictionary;
        }

        public PdfResources()
        {
            Dictionary = new PS.PdfDictionary();
        }
    }
}

namespace iText.Kernel.Geom
{
    public class Rectangle
    {
        internal readonly double X, Y, Width, Height;

        internal Rectangle(double x, double y, double width, double height)
        {
            X = x;
            Y = y;
            Width = width;
            Height = height;
        }

        // A PDF rectangle [x1 y1 x2 y2] names two opposite corners in either order.
        internal static Rectangle FromArray(PS.PdfArray array)
        {
            double x1 = array.Elements.GetReal(0), y1 = array.Elements.GetReal(1);
            double x2 = array.Elements.GetReal(2), y2 = array.Elements.GetReal(3);
            return new Rectangle(Math.Min(x1, x2), Math.Min(y1, y2), Math.Abs(x2 - x1), Math.Abs(y2 - y1));
        }
    }
}

namespace iText.Kernel.Utils
{
    using iText.Kernel.Pdf;

    public class PdfMerger
    {
        private readonly PdfDocument _destination;

        public PdfMerger(PdfDocument destination)
        {
            _destination = destination;
        }

        // Appends pages fromPage to toPage (1-based, both included) of source, in order.
        public PdfMerger Merge(PdfDocument source, int fromPage, int toPage)
        {
            for (int i = fromPage; i <= toPage; i++)
            {
                _destination.Document.AddPage(source.Document.Pages[i - 1]);
            }
            return this;
        }

        public void Close()
        {
            _destination.Close();
        }
    }
}
