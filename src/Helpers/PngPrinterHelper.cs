/*
 * Prints one or more PNG label images on a named printer through a PrintDocument. Print stores the
 * images, Init builds a new document for that printer and replaces a custom paper size with the
 * fixed label size, and the PrintPage handler draws each image scaled to fit the label. Output is
 * one label per page, or two per page on PDF printers and during label-printer preview. The page
 * counter and Labels list are shared across handler calls and reset after the last page.
 */
using PELDERIX.PrintAgent3.Logging;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using System.IO;
using System.Windows.Forms;

namespace PELDERIX.ServerConnection.Helpers
{
    public class PngPrinterHelper
    {
        public string LabelPrinter { get; set; }
        /// <summary>
        /// Image bytes to print, in order; page indexes into this list starting at 1.
        /// </summary>
        private List<byte[]> Labels;
        private bool IsPreview = false;
        /// <summary>
        /// Print always resets this to false; when true, images are rotated 180 degrees except on
        /// PDF printers.
        /// </summary>
        private bool InvertImage = false;
        /// <summary>
        /// One-based number of the next label to draw; the handler advances it and sets it back to
        /// 1 after the last page, so the next job starts from the first label.
        /// </summary>
        private int page = 1;

        /// <summary>
        /// Label size in inches: times 100 gives hundredths of an inch for the paper size, and
        /// times the dots per inch gives the pixel limit for scaling.
        /// </summary>
        private decimal _labelWidthInches = 6.78M;
        private decimal _labelHeightInches = 3.83M;

        private PrintDocument printDocument1;
        public PngPrinterHelper(string printer)
        {
            LabelPrinter = printer;
        }

        public void Print(byte[] image)
        {
            Print(new List<byte[]>() { image });
        }

        public void Print(List<byte[]> images)
        {
            try
            {
                InvertImage = false;
                page = 1;
                Labels = images;
                Init();

                // and print your document for real.
                printDocument1.Print();
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Reads printDocument1, so it only works after Init has run; any paper other than A4, A5
        /// or Letter counts as label stock.
        /// </summary>
        public bool IsLabelPrinter => printDocument1.DefaultPageSettings.PaperSize.Kind != PaperKind.A4 &&
        printDocument1.DefaultPageSettings.PaperSize.Kind != PaperKind.A5 &&
        printDocument1.DefaultPageSettings.PaperSize.Kind != PaperKind.Letter;

        /// <summary>
        /// Case-sensitive match on the printer name.
        /// </summary>
        public bool IsPDFPrinter => LabelPrinter.Contains("PDF");

        private void Init()
        {
            printDocument1 = new PrintDocument();
            printDocument1.PrintPage += new PrintPageEventHandler(printDocument1_PrintPage);
            printDocument1.PrinterSettings.PrinterName = LabelPrinter;

            // check if custom size is to be set
            if (printDocument1.DefaultPageSettings.PaperSize.Kind == PaperKind.Custom)
            {
                // PaperSize is in hundredths of an inch, so the height is 678 and the width 383;
                // Landscape then prints it as a wide label.
                printDocument1.DefaultPageSettings.PaperSize = new PaperSize()
                {
                    Height = (int)(_labelWidthInches * 100),
                    Width = (int)(_labelHeightInches * 100),
                    PaperName = "LordaTor Custom",
                };

                printDocument1.DefaultPageSettings.Landscape = true;
            }
        }

        /// <summary>
        /// Shows the document in a preview dialog; Init must have run first so that printDocument1
        /// and Labels are set.
        /// </summary>
        private void PrintPreviewControl()
        {
            IsPreview = true;

            PrintPreviewDialog p = new PrintPreviewDialog();
            p.Document = printDocument1;
            p.Width = 900;
            p.Height = 600;
            p.ShowIcon = true;
            // dont zoom in on print preview for A-series printers.
            if (printDocument1.DefaultPageSettings.PaperSize.Kind == PaperKind.A4 ||
                printDocument1.DefaultPageSettings.PaperSize.Kind == PaperKind.A5 ||
                printDocument1.DefaultPageSettings.PaperSize.Kind == PaperKind.Letter)
            {
                // Several labels on office paper are shown at half zoom.
                if (Labels.Count > 1)
                    p.PrintPreviewControl.Zoom = 0.5d;
                else
                    p.PrintPreviewControl.Zoom = 1d;
            }
            else
            {
                p.PrintPreviewControl.Zoom = 1d;
            }
            p.BringToFront();
            p.Focus();
            p.ShowDialog();
        }

        private void printDocument1_PrintPage(object sender, PrintPageEventArgs ev)
        {
            Image img = Image.FromStream(new MemoryStream(Labels[page - 1]));

            if (InvertImage && !IsPDFPrinter )
            {
                img.RotateFlip(RotateFlipType.Rotate180FlipNone);
            }

            // Dots per inch used to turn label inches into pixels; printers at 300 dpi or more are
            // treated as 203 dpi.
            int x = printDocument1.DefaultPageSettings.PrinterResolution.X;

            if (x >= 300)
            {
                x = 203;
            }

            int offsetX = 0;
            int offsetY = 0;

            ev.Graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
            ev.Graphics.SmoothingMode = SmoothingMode.HighQuality;
            ev.Graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
            ev.Graphics.CompositingQuality = CompositingQuality.HighQuality;

            int newImgWidth = 0;
            int newImgHeight = 0;

            // At 203 dpi the pixel limit is 1376 by 777.
            int calc_width = (int)(_labelWidthInches * x);
            int calc_height = (int)(_labelHeightInches * x);

            // Fits the image to the label width and keeps its aspect ratio, e.g. a 2000 by 1000
            // image becomes 1376 by 688; a narrower image keeps its size.
            if (img.Width > calc_width)
            {
                decimal percentage = (decimal)(calc_width * 1.0d / img.Width);
                newImgWidth = calc_width;
                newImgHeight = (int)(img.Height * percentage);
            }
            else
            {
                newImgWidth = img.Width;
                newImgHeight = img.Height;
            }

            // If the image is still too tall, it is scaled down again to fit the label height.
            if (newImgHeight > calc_height)
            {
                decimal percentage = (decimal)(calc_height * 1.0d / newImgHeight);
                newImgHeight = calc_height;
                newImgWidth = (int)(newImgWidth * percentage);
            }

            // Office paper gets a 0.6 inch margin; label stock is printed from the top left
            // corner.
            if (!IsLabelPrinter)
            {
                offsetX = 60;
                offsetY = 60;
            }
            else
            {
                offsetX = 0;
            }

            if (IsPDFPrinter)
            {
                // Gray outline one unit outside the label area, so PDF output shows the label
                // edge.
                ev.Graphics.DrawRectangle(new System.Drawing.Pen(System.Drawing.Color.Gray), new System.Drawing.Rectangle(offsetX - 1, offsetY - 1, (int)(_labelWidthInches * 100 + 1), (int)(_labelHeightInches * 100 + 1)));
            }

            // Pixels divided by dpi, times 100, gives hundredths of an inch, the default page
            // unit; 1376 pixels at 203 dpi is drawn 677 units wide.
            ev.Graphics.DrawImage(img, offsetX, offsetY, (int)(newImgWidth * 1 * 1.0d / x * 100d), (int)(newImgHeight * 1 * 1.0d / x * 100d));

            // && binds tighter than ||, so this runs for every PDF printer and for label printers
            // only in preview; the next label is drawn 4.5 inches lower on the same page, at the
            // size worked out for the first.
            if (IsPreview && IsLabelPrinter || IsPDFPrinter)
            {
                if (Labels.Count > page)
                {
                    page += 1;
                    offsetY = offsetY + 450;
                    img.Dispose();
                    img = Image.FromStream(new MemoryStream(Labels[page - 1]));
                    if (IsPDFPrinter)
                    {
                        ev.Graphics.DrawRectangle(new System.Drawing.Pen(System.Drawing.Color.Gray), new System.Drawing.Rectangle(offsetX - 1, offsetY - 1, (int)(_labelWidthInches * 100 + 1), (int)(_labelHeightInches * 100 + 1)));
                    }
                    ev.Graphics.DrawImage(img, offsetX, offsetY, (int)(newImgWidth * 1 * 1.0d / x * 100d), (int)(newImgHeight * 1 * 1.0d / x * 100d));
                }
            }
            img.Dispose();

            // HasMorePages makes PrintDocument call this handler again for the next label; when it
            // is false, the shared state is reset for the next job.
            if (page < Labels.Count)
            {
                // print next page
                ev.HasMorePages = true;
                page += 1;
            }
            else
            {
                // no need to print any more pages
                ev.HasMorePages = false;
                page = 1;
                IsPreview = false;
            }
        }
    }
}
