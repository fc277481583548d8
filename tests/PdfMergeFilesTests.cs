/*
 * Checks PdfMergeFiles against PDFs built on the fly in a temporary folder, which xUnit's per-test
 * instance creates and Dispose deletes. Pages of several files are appended in the order the files
 * were added, one file is copied byte for byte, and an empty target or a missing source throws.
 */
using System;
using System.IO;
using System.Linq;

using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using UtilitatPdf;
using Xunit;

namespace UtilitatPdf.Tests
{
    public class PdfMergeFilesTests : IDisposable
    {
        private readonly string _folder = Directory.CreateTempSubdirectory().FullName;

        public void Dispose()
        {
            Directory.Delete(_folder, true);
        }

        // A PDF with one page of each of the given widths.
        private string MakePdf(string name, params int[] widths)
        {
            var document = new PdfDocument();
            foreach (var width in widths)
            {
                document.AddPage().Width = PdfSharp.Drawing.XUnit.FromPoint(width);
            }
            string path = Path.Combine(_folder, name);
            document.Save(path);
            return path;
        }

        // As MergeFile_Button_Click drives it: AddFile for each listed file, then Copy.
        [Fact]
        public void MergesAllPagesOfTheFilesInOrder()
        {
            string target = Path.Combine(_folder, "fusionat.pdf");
            var merge = new PdfMergeFiles(target, true);
            merge.AddFile(MakePdf("a.pdf", 200));
            merge.AddFile(MakePdf("b.pdf", 300, 310));
            merge.AddFile(MakePdf("c.pdf", 400));
            merge.Copy();

            var result = PdfReader.Open(target, PdfDocumentOpenMode.Import);
            // Page widths are rounded to whole points and mark where each page came from: 200,
            // then 300 and 310, then 400 mean a, both pages of b, then c.
            Assert.Equal(new[] { 200.0, 300.0, 310.0, 400.0 }, result.Pages.Cast<PdfPage>().Select(p => Math.Round(p.Width.Point)));
        }

        [Fact]
        public void OneFileIsCopiedAsItIs()
        {
            string source = MakePdf("a.pdf", 200);
            string target = Path.Combine(_folder, "copia.pdf");
            var merge = new PdfMergeFiles(target);
            merge.AddFile(source);
            merge.Copy();

            // Equal bytes show that the single source reached the target unchanged rather than
            // re-saved.
            Assert.Equal(File.ReadAllBytes(source), File.ReadAllBytes(target));
        }

        [Fact]
        public void AnEmptyTargetOrAMissingFileThrows()
        {
            // Assert.Throws wants the exact type, so the empty target must throw Exception itself,
            // while the missing file must throw IOException from AddFile, before Copy.
            Assert.Throws<Exception>(() => new PdfMergeFiles(""));

            var merge = new PdfMergeFiles(Path.Combine(_folder, "x.pdf"));
            merge.AddFile(MakePdf("a.pdf", 200));
            Assert.Throws<IOException>(() => merge.AddFile(Path.Combine(_folder, "no-hi-es.pdf")));
        }
    }
}
