// Stand-in for ActiveReports 6's DataDynamics.ActiveReports.Document (the report document renderer and its
// printing), with only the members AR6Bridge calls. A printer is a folder under STANDIN_PRINTERS (default
// <temp>/standin-printers); printing writes the document bytes as one new job file in it.
using System;
using System.IO;

namespace DataDynamics.ActiveReports.Document
{
    public class Document
    {
        private byte[] content;

        public PagesCollection Pages { get; } = new PagesCollection();
        public Printer Printer { get; } = new Printer();

        public void Load(Stream stream)
        {
            var ms = new MemoryStream();
            stream.CopyTo(ms);
            if (ms.Length == 0)
                throw new InvalidDataException("The document is empty or corrupt.");
            content = ms.ToArray();
            // The stand-in can't read the document format: a document that loads counts as one page.
            Pages.Count = 1;
        }

        public bool Print(bool showPrintDialog, bool showPrintProgressDialog, bool usePrintingThread)
        {
            string root = Environment.GetEnvironmentVariable("STANDIN_PRINTERS");
            if (string.IsNullOrEmpty(root))
                root = Path.Combine(Path.GetTempPath(), "standin-printers");
            string dir = Path.Combine(root, Printer.PrinterName ?? "");
            if (content == null || string.IsNullOrEmpty(Printer.PrinterName) || !Directory.Exists(dir))
                return false;
            File.WriteAllBytes(Path.Combine(dir, Guid.NewGuid().ToString("N") + ".job"), content);
            return true;
        }
    }

    public class PagesCollection
    {
        public int Count { get; internal set; }
    }

    public class Printer
    {
        public string PrinterName { get; set; }
    }
}
