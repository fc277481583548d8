/*
 * Holds one merge list entry: a PDF path and its position as text.
 */
using System;

namespace UtilitatPdf
{
    public class PdfInfo
    {
        public string FileName { get; set; }
        public string Index { get; set; }

        public PdfInfo(string filename)
        {
            FileName = filename;
        }
    }
}
