// Stand-in for the PDFView4NET library (not served here), with only the members the kiosk calls:
// Load reads a PDF (anything else fails) and Print spools it to the queue of its PDFPrintSettings.
// It knows no valid licence key, so whatever SerialNumber holds it prints as an unlicensed copy
// does: every job is marked as printed by an evaluation copy (its name begins with
// "[PDFView4NET evaluation] " and the spooled file ends with an evaluation notice comment).
using System.Printing;
using System.Text;
using O2S.Components.PDFView4NET.Printing;

namespace O2S.Components.PDFView4NET
{
    public class PDFDocument
    {
        private const string EvaluationMark = "[PDFView4NET evaluation] ";
        private byte[] _content;

        public string SerialNumber { get; set; }
        public bool PrerenderDocumentPages { get; set; }
        public bool IncrementalLoad { get; set; }

        public void Load(Stream stream)
        {
            using var copy = new MemoryStream();
            stream.CopyTo(copy);
            var content = copy.ToArray();
            var head = Encoding.ASCII.GetString(content, 0, Math.Min(content.Length, 1024));
            var tail = Encoding.ASCII.GetString(content, Math.Max(0, content.Length - 1024), Math.Min(content.Length, 1024));
            if (!head.Contains("%PDF-") || !tail.Contains("%%EOF"))
                throw new InvalidDataException("The stream does not hold a PDF document.");
            _content = content;
        }

        public void Print(PDFPrintSettings settings)
        {
            if (_content is null)
                throw new InvalidOperationException("No document is loaded.");
            var file = Path.GetTempFileName();
            try
            {
                File.WriteAllBytes(file, _content.Concat(Encoding.ASCII.GetBytes("\n% Printed by an unlicensed evaluation copy of PDFView4NET\n")).ToArray());
                settings.PrintQueue.AddJob(EvaluationMark + "Document", file, false);
            }
            finally
            {
                File.Delete(file);
            }
        }
    }
}

namespace O2S.Components.PDFView4NET.Printing
{
    public class PDFPrintSettings
    {
        public PDFPrintSettings(PrintQueue printQueue)
        {
            PrintQueue = printQueue;
        }

        public PrintQueue PrintQueue { get; }
    }
}
