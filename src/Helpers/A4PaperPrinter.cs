/*
 * Prints encoded images to a named printer through System.Drawing printing, one image per page.
 * Print stores the images and resets the page counter. Init then builds a fresh PrintDocument
 * wired to the page handler, and the document raises printDocument1_PrintPage once per page. The
 * handler decodes Labels[page - 1], draws it at a fixed offset, and advances the shared page field
 * until the list runs out, then resets it to 1. A preview mode, switched on by
 * PrintPreviewControl, draws two images per page instead.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Linq;

namespace PELDERIX.ServerConnection.Helpers
{
    public class A4PaperPrinter
    {
        public string LabelPrinter { get; set; }

        /// <summary>
        /// One-based index of the next image in Labels, shared by Print and the page handler. It is
        /// reset to 1 after the last page so that a later run starts at the first image.
        /// </summary>
        private int page = 1;
        /// <summary>
        /// Printable area in inches, multiplied by the DPI in the page handler to get a pixel
        /// bound; at 600 DPI it is 6900 by 4860 pixels.
        /// </summary>
        decimal _labelWidthInches = 11.5M;
        decimal _labelHeightInches = 8.1M;

        private List<byte[]> Labels;

        /// <summary>
        /// Set only by PrintPreviewControl and cleared by the handler after the final page, so it
        /// lasts for one preview pass.
        /// </summary>
        private bool IsPreview = false;
        private bool InvertImage = false;

        public A4PaperPrinter(string printer)
        {
            LabelPrinter = printer;
        }


        public void Print(byte[] image)
        {
            Print(new List<byte[]>() { image });
        }

        /// <summary>
        /// Images are only decoded when their page is drawn, so unreadable bytes fail during
        /// printing, not here; an empty list leaves the handler no first image to read.
        /// </summary>
        public void Print(List<byte[]> images)
        {
            try
            {
                // Clearing InvertImage and resetting page keeps state from an earlier run out of
                // this one.
                InvertImage = false;
                page = 1;
                Labels = images;
                // printDocument1 is null until Init creates it, so Init must come before Print is
                // called on the document.
                Init();
                printDocument1.Print();

            }
            catch
            {
                throw;
            }
        }



        System.Drawing.Printing.PrintDocument printDocument1;

        /// <summary>
        /// A new document per run carries exactly one PrintPage subscription; reusing one document
        /// would add another handler on every call.
        /// </summary>
        private void Init()
        {

            printDocument1 = new System.Drawing.Printing.PrintDocument();
            printDocument1.PrintPage += new System.Drawing.Printing.PrintPageEventHandler(this.printDocument1_PrintPage);
            printDocument1.PrinterSettings.PrinterName = LabelPrinter;

        }

        /// <summary>
        /// Reads printDocument1 and Labels, so Init must have created the document and Labels must
        /// be set before this runs.
        /// </summary>
        private void PrintPreviewControl()
        {
            IsPreview = true;
            // Call Print Preview
            System.Windows.Forms.PrintPreviewDialog objPPdialog = new System.Windows.Forms.PrintPreviewDialog();
            objPPdialog.Document = printDocument1;


            objPPdialog.Width = 900;
            objPPdialog.Height = 600;
            objPPdialog.ShowIcon = true;

            // Half zoom when an A4, A5 or Letter page has several images to show; full zoom in
            // every other case.
            if (printDocument1.DefaultPageSettings.PaperSize.Kind == PaperKind.A4 ||
                printDocument1.DefaultPageSettings.PaperSize.Kind == PaperKind.A5 ||
                printDocument1.DefaultPageSettings.PaperSize.Kind == PaperKind.Letter)
            {
                if (Labels.Count > 1)
                {
                    objPPdialog.PrintPreviewControl.Zoom = .5;
                }
                else
                {
                    objPPdialog.PrintPreviewControl.Zoom = 1;
                }
            }
            else
            {
                objPPdialog.PrintPreviewControl.Zoom = 1;
            }

            objPPdialog.BringToFront();
            objPPdialog.Focus();
            objPPdialog.ShowDialog();
        }

        private void printDocument1_PrintPage(System.Object sender, System.Drawing.Printing.PrintPageEventArgs ev)
        {
            Image bFile = Image.FromStream(new MemoryStream(Labels[(page - 1)]));
            if (InvertImage)
            {
                bFile.RotateFlip(System.Drawing.RotateFlipType.Rotate180FlipNone);
            }
            int DPI = printDocument1.DefaultPageSettings.PrinterResolution.X;

            if (DPI >= 300)
            {
                DPI = 203;
            }

            DPI = 600;

            ////This is to position horizontal and vertically the image properly
            int startX = 0;
            int startY = 0;

            ////This is to make up with the image resolution properly
            ev.Graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            ev.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
            ev.Graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
            ev.Graphics.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;

            int width = 0;
            int height = 0;

            // With DPI fixed at 600 the bound is 11.5 × 600 = 6900 by 8.1 × 600 = 4860 pixels.
            int labelWidth = (int)(_labelWidthInches * DPI);
            int labelHeight = (int)(_labelHeightInches * DPI);

            // Fits the width first, keeping the aspect ratio: an 8000 × 4000 image gives ratio
            // 6900 / 8000 = 0.8625 and so 6900 × 3450; the height check below leaves that alone,
            // since 3450 ≤ 4860.
            if (bFile.Width > labelWidth)
            {
                Decimal Ratio = (decimal)((labelWidth * 1.0) / bFile.Width);
                width = labelWidth;
                height = (int)(bFile.Height * Ratio);
            }
            else
            {
                width = bFile.Width;
                height = bFile.Height;
            }

            // Second pass fits the height and scales the already width-fitted width by the same
            // ratio.
            if (height > labelHeight)
            {
                decimal ratio = (decimal)((labelHeight * 1.0) / height);
                height = labelHeight;
                width = (int)(width * ratio);
            }

            startY = 30;
            startX = 30;

            ev.Graphics.DrawImage(bFile, startX, startY);

            if (IsPreview)
            {
                // In preview a second image, if one remains, goes 450 units lower on the same page
                // and uses up its own page index.
                if (Labels.Count > page)
                {
                    page = page + 1;
                    startY = startY + 450;
                    bFile.Dispose();
                    bFile = Image.FromStream(new MemoryStream(Labels[(page - 1)]));
                    ev.Graphics.DrawImage(bFile, startX, startY);
                }
            }
            bFile.Dispose();


            // HasMorePages keeps the document raising PrintPage: with three images the handler
            // runs with page 1, 2 and 3 and sets it false on the third.
            if (page < Labels.Count)
            {
                ev.HasMorePages = true;
                page = page + 1;

            }
            else
            {
                ev.HasMorePages = false;
                page = 1;
                IsPreview = false;
            }
        }

    }
}
