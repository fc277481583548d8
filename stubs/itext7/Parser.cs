// Stand-in for iText 7 (not served by the package registry here): text extraction from a content
// stream, parsed by PDFsharp's content reader.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

using iText.Kernel.Pdf.Canvas.Parser.Listener;
using PdfSharp.Pdf.Content;
using PdfSharp.Pdf.Content.Objects;
using PS = PdfSharp.Pdf;

namespace iText.Kernel.Pdf.Canvas.Parser
{
    public class PdfCanvasProcessor
    {
        private readonly ITextExtractionStrategy _strategy;
        private bool _newLine;
        private double _lineY;

        public PdfCanvasProcessor(ITextExtractionStrategy strategy)
        {
            _strategy = strategy;
        }

        public void ProcessContent(byte[] contentBytes, PdfResources resources)
        {
            Process(contentBytes, resources.Dictionary);
        }

        // Hands the strategy the text that Tj, TJ, ' and " show, read through the font that Tf
        // selected; a form drawn with Do is read in turn with its own resources.
        private void Process(byte[] contentBytes, PS.PdfDictionary resources)
        {
            Func<string, string> decode = Decoder(null);
            foreach (var op in ContentReader.ReadContent(contentBytes).OfType<COperator>())
            {
                var operands = op.Operands;
                switch (op.Name)
                {
                    case "Tf":
                        decode = Decoder(Resource(resources, "/Font", operands[0]));
                        break;
                    case "BT":
                        _lineY = 0;
                        break;
                    case "Td":
                    case "TD":
                        MoveTo(_lineY + Number(operands[1]));
                        break;
                    case "Tm":
                        MoveTo(Number(operands[5]));
                        break;
                    case "T*":
                    case "'":
                    case "\"":
                        _newLine = true;
                        break;
                    case "Do":
                        var form = Resource(resources, "/XObject", operands[0]);
                        if (form?.Elements.GetName("/Subtype") == "/Form")
                        {
                            Process(form.Stream.UnfilteredValue, form.Elements.GetDictionary("/Resources") ?? resources);
                        }
                        break;
                }
                if (op.Name is "Tj" or "TJ" or "'" or "\"")
                {
                    var shown = operands[operands.Count - 1];
                    var strings = shown is CArray array ? array.OfType<CString>() : new[] { (CString)shown };
                    _strategy.EventOccurred(string.Concat(strings.Select(s => decode(s.Value))), _newLine);
                    _newLine = false;
                }
            }
        }

        private void MoveTo(double y)
        {
            _newLine |= y != _lineY;
            _lineY = y;
        }

        private static double Number(CObject number)
        {
            return number is CInteger integer ? integer.Value : ((CReal)number).Value;
        }

        private static PS.PdfDictionary Resource(PS.PdfDictionary resources, string kind, CObject name)
        {
            return resources.Elements.GetDictionary(kind)?.Elements.GetDictionary(((CName)name).Name);
        }

        // A string's characters are its bytes. Read through the font's /ToUnicode CMap where it has
        // one (two bytes a code for a Type0 font), else one byte a character in WinAnsi.
        private static Func<string, string> Decoder(PS.PdfDictionary font)
        {
            var toUnicode = font?.Elements.GetDictionary("/ToUnicode");
            if (toUnicode?.Stream == null)
            {
                // Without a /ToUnicode map, this stub reads every font as WinAnsi and ignores the
                // font's /Encoding and /Differences, which iText applies when decoding.
                return s => Layout.Canvas.WinAnsi.GetString(Encoding.Latin1.GetBytes(s));
            }

            int width = font.Elements.GetName("/Subtype") == "/Type0" ? 2 : 1;
            var map = ReadCMap(Encoding.Latin1.GetString(toUnicode.Stream.UnfilteredValue));
            return s =>
            {
                var text = new StringBuilder();
                for (int i = 0; i + width <= s.Length; i += width)
                {
                    int code = width == 2 ? s[i] << 8 | s[i + 1] : s[i];
                    text.Append(map.GetValueOrDefault(code, ""));
                }
                return text.ToString();
            };
        }

        // The bfchar and bfrange entries of a ToUnicode CMap, by character code.
        private static Dictionary<int, string> ReadCMap(string cmap)
        {
            var map = new Dictionary<int, string>();
            foreach (Match block in Regex.Matches(cmap, @"beginbf(char|range)(.*?)endbf\1", RegexOptions.Singleline))
            {
                string pattern = block.Groups[1].Value == "char" ? @"<(\w+)>\s*()(<\w*>)" : @"<(\w+)>\s*<(\w+)>\s*(<\w*>|\[[^\]]*\])";
                foreach (Match entry in Regex.Matches(block.Groups[2].Value, pattern))
                {
                    int low = Convert.ToInt32(entry.Groups[1].Value, 16);
                    int high = entry.Groups[2].Length > 0 ? Convert.ToInt32(entry.Groups[2].Value, 16) : low;
                    var targets = Regex.Matches(entry.Groups[3].Value, @"<(\w*)>").Select(m => Utf16(m.Groups[1].Value)).ToList();
                    for (int code = low; code <= high; code++)
                    {
                        // One target counts up from its last character; an array gives one target a code.
                        string target = targets.Count == 1 ? targets[0] : targets.ElementAtOrDefault(code - low) ?? "";
                        map[code] = targets.Count == 1 && target.Length > 0
                            ? target[..^1] + (char)(target[^1] + code - low) : target;
                    }
                }
            }
            return map;
        }

        private static string Utf16(string hex)
        {
            return Encoding.BigEndianUnicode.GetString(Convert.FromHexString(hex));
        }
    }
}

namespace iText.Kernel.Pdf.Canvas.Parser.Listener
{
    public interface ITextExtractionStrategy
    {
        // Called with each piece of text shown, and whether it starts on another line.
        void EventOccurred(string text, bool newLine);

        string GetResultantText();
    }

    public class SimpleTextExtractionStrategy : ITextExtractionStrategy
    {
        private readonly StringBuilder _result = new StringBuilder();

        public void EventOccurred(string text, bool newLine)
        {
            // Only a line change adds anything between pieces here, whereas iText's
            // SimpleTextExtractionStrategy also inserts a space where the gap between chunks on a
            // line is wide enough.
            if (newLine && _result.Length > 0) { _result.Append('\n'); }
            _result.Append(text);
        }

        public string GetResultantText()
        {
            return _result.ToString();
        }
    }
}
