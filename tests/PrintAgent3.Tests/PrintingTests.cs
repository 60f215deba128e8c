/*
 * Exercises the printing helpers against the CUPS queues on the test machine. One is a raw label
 * queue that writes a single output file, and the other is a PDF queue that writes files into a
 * pdf folder; both live under PrinterOut. Printed wraps each print. It records the PDFs already
 * present and deletes the label output, then polls until lpstat shows an empty queue and the new
 * output exists. The tests then count markers in that output: ZPL graphic recalls for labels, and
 * page objects for PDFs.
 */
using PELDERIX.ServerConnection.Helpers;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace PELDERIX.ServerConnection.Tests
{
    /// <summary>
    /// Prints on the stand-in CUPS queues of stubs/printers.sh and reads what they wrote.
    /// </summary>
    public class PrintingTests
    {
        public const string LabelPrinter = "Zebra_Label";
        public const string PdfPrinter = "Label_PDF";
        /// <summary>
        /// The environment variable overrides the default folder.
        /// </summary>
        public static readonly string PrinterOut = Environment.GetEnvironmentVariable("PA3_PRINTER_OUT") ?? "/var/tmp/pa3-printers";
        public static string LabelOut => Path.Combine(PrinterOut, LabelPrinter + ".out");

        public static byte[] Png(int width, int height)
        {
            using (var bitmap = new Bitmap(width, height))
            using (var g = Graphics.FromImage(bitmap))
            using (var stream = new MemoryStream())
            {
                // 203 dpi.
                bitmap.SetResolution(203, 203);
                g.Clear(Color.White);
                // A black block so that the image is not blank.
                g.FillRectangle(Brushes.Black, 10, 10, width / 2, height / 2);
                bitmap.Save(stream, ImageFormat.Png);
                return stream.ToArray();
            }
        }

        /// <summary>
        /// Runs the print, then waits until the queue has no job left and returns the file that the
        /// print left in the folder: the label printer's output file, or the new PDF.
        /// </summary>
        public static byte[] Printed(string printer, Action print)
        {
            // The PDFs already present, so that only a new one is taken as this print's.
            var pdfs = Directory.GetFiles(Path.Combine(PrinterOut, "pdf"));
            // Deleted so that the file from an earlier print cannot pass as this one's.
            File.Delete(LabelOut);
            print();
            // 300 polls of 100 ms, about 30 seconds.
            for (int i = 0; i < 300; i++)
            {
                Thread.Sleep(100);
                string file = printer == PdfPrinter
                    ? Directory.GetFiles(Path.Combine(PrinterOut, "pdf")).Except(pdfs).FirstOrDefault()
                    : LabelOut;
                // The file must exist and the queue must be empty, since the file can exist while
                // the queue still holds the job.
                if (file != null && File.Exists(file) && Jobs(printer) == "")
                {
                    return File.ReadAllBytes(file);
                }
            }
            throw new TimeoutException("Nothing printed on " + printer);
        }

        private static string Jobs(string printer)
        {
            // lpstat -o lists the printer's pending jobs; empty output means none.
            var lpstat = Process.Start(new ProcessStartInfo("lpstat", "-o " + printer) { RedirectStandardOutput = true, UseShellExecute = false });
            string jobs = lpstat.StandardOutput.ReadToEnd();
            lpstat.WaitForExit();
            return jobs.Trim();
        }

        private static int Count(byte[] output, string pattern)
        {
            // A single-byte decoding, so the binary output can be searched as text.
            return Regex.Matches(Encoding.GetEncoding(1252).GetString(output), pattern).Count;
        }

        [Fact]
        public void RawDocumentReachesThePrinterByteForByte()
        {
            // The non-ASCII characters check that the string goes out as code page 1252 bytes, one
            // byte each.
            string zpl = "^XA^FO50,50^A0N,40,40^FDCon 123 \u00e9\u00a3^FS^XZ\r\n";
            bool sent = false;
            byte[] output = Printed(LabelPrinter, () => sent = RawPrinterHelper.SendStringToPrinter(LabelPrinter, zpl));

            Assert.True(sent);
            Assert.Equal(Encoding.GetEncoding(1252).GetBytes(zpl), output);
        }

        [Fact]
        public void RawDocumentToAnUnknownPrinterIsRefused()
        {
            Assert.False(RawPrinterHelper.SendStringToPrinter("No_Such_Printer", "^XA^XZ"));
        }

        [Fact]
        public void PngLabelsPrintOneALabelOnTheLabelPrinter()
        {
            var helper = new PngPrinterHelper(LabelPrinter);
            byte[] one = Printed(LabelPrinter, () => helper.Print(Png(1200, 800)));
            // ^XG recalls a stored graphic, once per printed label.
            Assert.Equal(1, Count(one, @"\^XG"));

            byte[] three = Printed(LabelPrinter, () => helper.Print(new List<byte[]>() { Png(1200, 800), Png(800, 400), Png(2000, 1000) }));
            Assert.Equal(3, Count(three, @"\^XG"));
        }

        [Fact]
        public void PngLabelsPrintTwoAPageOnAPdfPrinter()
        {
            byte[] pdf = Printed(PdfPrinter, () => new PngPrinterHelper(PdfPrinter).Print(new List<byte[]>() { Png(1200, 800), Png(1200, 800), Png(1200, 800) }));

            Assert.StartsWith("%PDF", Encoding.ASCII.GetString(pdf, 0, 4));
            // "/Page" not followed by "s" counts page objects but not the /Pages tree; three
            // labels at two a page make two pages.
            Assert.Equal(2, Count(pdf, @"/Type\s*/Page[^s]"));
        }

        [Fact]
        public void PngPrintsOnA4()
        {
            byte[] pdf = Printed(PdfPrinter, () => new A4PaperPrinter(PdfPrinter).Print(Png(800, 1000)));

            Assert.Equal(1, Count(pdf, @"/Type\s*/Page[^s]"));
            // 595 by 841 or 842 points is A4.
            Assert.Matches(@"/MediaBox \[0 0 595 84[12]\]", Encoding.ASCII.GetString(pdf));
        }

        [Fact]
        public async System.Threading.Tasks.Task LocalPrintersListTheQueues()
        {
            // The names come from the local print system and must include both test queues.
            var printers = await new PrintManager().GetLocalPrinters();

            Assert.Contains(LabelPrinter, printers);
            Assert.Contains(PdfPrinter, printers);
        }
    }
}
