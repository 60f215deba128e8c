/*
 * Draws a calibration grid into a portrait bitmap and saves it as a 203 DPI PNG; the grid is small
 * dots with counter numbers along one column and one row. Run creates the bitmap, and CreateCanvas
 * fills it with white and calls DrawGrid. The encoded bytes are then written to a temp folder
 * under a file name made from the current tick count.
 */
using System;
using System.Drawing;
using System.IO;

namespace PELDERIX.ServerConnection.Helpers
{
    public class A4PngTest
    {
        /// <summary>
        /// Grid spacing in pixels; Plot and both loops in DrawGrid step by it.
        /// </summary>
        private static double block_size = 100;
        
        public const int image_width = 2293;
        public const int image_height = 1644;

        const string base_font = "Arial";

        internal void Run()
        {
            Brush brush = Brushes.Black;

            // Bitmap takes width then height, so the image is 1644 wide and 2293 tall.
            Bitmap img = new Bitmap(image_height, image_width);
            Graphics g = CreateCanvas(brush,img);
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;

            img.SetResolution(203, 203);
            MemoryStream ms = new MemoryStream();
            img.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
            System.IO.File.WriteAllBytes(@"C:\Temp\TempFiles\" + DateTime.Now.Ticks.ToString() + ".png", ms.ToArray());
            g.Dispose();
            img.Dispose();
        }

        /// <summary>
        /// Converts a count of grid blocks to pixels and truncates the result: 2.5 gives 250.
        /// </summary>
        public static int Plot(double multiple)
        {
            return (int)(block_size * multiple);
        }

        internal static Graphics CreateCanvas(Brush brush, Bitmap img)
        {
            Graphics g = Graphics.FromImage(img);
            // A pen as wide as image_width makes the rectangle's outline cover the whole bitmap in
            // white.
            using (Pen pen = new Pen(Color.White, image_width))
                g.DrawRectangle(pen, new Rectangle(0, 0, image_width, image_height));

            DrawGrid(brush, g);
            return g;
        }

        public static void DrawGrid(Brush brush, Graphics g)
        {
            Font font = new Font(base_font, 12, FontStyle.Bold);
            Pen pen = new Pen(brush, 1);

            int marginNo = 0;

            // Both loops run to twice each dimension. The column at x = block_size and the row at
            // y = block_size get the loop counters as text instead of a dot. Every other point
            // gets a dot 3 pixels across (100 × 0.03).
            for (int x = 0; x < image_width * 2; x += Convert.ToInt32(block_size))
            {
                int HmarginNo = 0 ;
                for (int y = 0; y < image_height * 2; y += Convert.ToInt32(block_size))
                {
                    if (x == Convert.ToInt32(block_size))
                    {
                        g.DrawString(marginNo.ToString(), font, brush, x, y);
                    }
                    else if (y == Convert.ToInt32(block_size))
                    {
                        g.DrawString(HmarginNo.ToString(), font, brush, x, y);
                    }
                    else
                        g.DrawEllipse(pen, x, y, Convert.ToInt32(block_size * .03), Convert.ToInt32(block_size * .03));
                    HmarginNo++;
                }
                marginNo++;
            }
            pen.Dispose();
            font.Dispose();
        }
    }
}
