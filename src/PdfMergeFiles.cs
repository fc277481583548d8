/*
 * Merges PDFs pairwise through a chain of temporary files, then copies the last one to the target
 * path. The constructor fixes the target, and each AddFile after the first merges the running
 * result with the new file into a fresh temp file. Copy must come last. Temp results are deleted
 * once read, but the caller's input files are not.
 */
using System;
using System.IO;

using iText.Kernel.Pdf;
using iText.Kernel.Utils;

namespace UtilitatPdf
{
    public class PdfMergeFiles
    {
        private PdfDocument _pdfDocument;
        private PdfDocument _pdfDocument2;
        private PdfMerger _pdfMerger;
        private bool _mergeOK = false;
        /// <summary>
        /// True once _tmpFile points at a temp result rather than a caller's input, which decides
        /// whether it may be deleted.
        /// </summary>
        private bool _tmpIsMerged = false;

        private string _newTmpFile = string.Empty;
        private string _tmpFile = string.Empty;
        private string _tmpFile2 = string.Empty;
        private string _FinalPdfFile = string.Empty;

        /// <summary>
        /// Every intermediate result goes here, and is deleted once the next step or Copy has read it.
        /// </summary>
        private static string tmpFolder = Path.GetTempPath();

        //Constructor
        public PdfMergeFiles(string FinalPdfFile, bool DeleteIfExists = true)
        {
            // An empty target is rejected before any file is touched.
            if (string.IsNullOrEmpty(FinalPdfFile)) { throw new Exception(); }

            _FinalPdfFile = FinalPdfFile;

            if (DeleteIfExists)
            {
                if (new FileInfo(_FinalPdfFile).Exists) { File.Delete(_FinalPdfFile); }
            }
        }

        public bool AddFile(string PdfFilename)
        {
            checkVars(PdfFilename);

            if (_mergeOK)
            {
                // Trace for A, B, C: AddFile(A) stores A; AddFile(B) merges A and B into T1;
                // AddFile(C) merges T1 and C into T2 and deletes T1; Copy writes T2 and deletes
                // it.
                _newTmpFile = tmpFolder + Guid.NewGuid().ToString() + "tmpfile.pdf";

                try
                {
                    // Append mode keeps the running result's bytes and adds the merged pages after
                    // them.
                    _pdfDocument = new PdfDocument(new PdfReader(_tmpFile), new PdfWriter(_newTmpFile), new StampingProperties().UseAppendMode());
                    _pdfDocument2 = new PdfDocument(new PdfReader(_tmpFile2));

                    _pdfMerger = new PdfMerger(_pdfDocument);
                    // Every page of the second file, from 1 to its page count, goes to the end.
                    _pdfMerger.Merge(_pdfDocument2, 1, _pdfDocument2.GetNumberOfPages());

                    Close();
                    if (_tmpIsMerged) { File.Delete(_tmpFile); }
                    _tmpIsMerged = true;
                }
                catch (IOException e)
                {
                    throw new IOException();
                }
                catch (Exception e)
                {
                    throw new Exception();
                }
                finally
                {
                    // Releases the files when a step failed too; a second Close does nothing.
                    Close();
                    _tmpFile = _newTmpFile;
                    _tmpFile2 = string.Empty;
                    _newTmpFile = string.Empty;
                    _mergeOK = false;
                }
            }

            return true;
        }

        public void Copy()
        {
            // After a single AddFile, _tmpFile is still the input file, which is copied but not
            // deleted.
            File.Copy(_tmpFile, _FinalPdfFile);
            if (_tmpIsMerged) { File.Delete(_tmpFile); }
        }

        // Força alliberar recurs pdfDocument i pdfMerger
        private void Close()
        {
            _pdfDocument?.Close();
            _pdfDocument2?.Close();
            _pdfMerger?.Close();
        }

        private void checkVars(string file)
        {
            // The first path fills _tmpFile, and later paths fill _tmpFile2, which the merge step
            // then clears.
            if (string.IsNullOrEmpty(_tmpFile))
            {
                _tmpFile = file;
            }
            else
            {
                _tmpFile2 = file;
            }

            if (!string.IsNullOrEmpty(_tmpFile) && !string.IsNullOrEmpty(_tmpFile2))
            {
                _mergeOK = true;
            }
        }
    }
}
