/*
 * Hands a raw printer document (e.g. ZPL) to the system's spooler unchanged: a RAW document through
 * winspool on Windows, a job in CUPS's raw format (libcups) elsewhere. The text goes out in code
 * page 1252, byte for byte.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace PELDERIX.ServerConnection.Helpers
{
    public static class RawPrinterHelper
    {
        /// <summary>
        /// Returns false when the spooler refuses the printer or the document.
        /// </summary>
        public static bool SendStringToPrinter(string printerName, string text)
        {
            // Code page 1252 gives one byte per character, so bytes.Length equals text.Length; a
            // character outside it is replaced rather than throwing.
            byte[] bytes = Encoding.GetEncoding(1252).GetBytes(text);
            // Every NT-based Windows reports Win32NT; any other platform, such as Unix under Mono,
            // is taken to have CUPS.
            return Environment.OSVersion.Platform == PlatformID.Win32NT
                ? SendBytesToWinspool(printerName, bytes)
                : SendBytesToCups(printerName, bytes);
        }

        #region -- winspool --

        /// <summary>
        /// Sequential layout with Ansi strings marshals the three fields as ANSI string pointers in
        /// this order, the level-1 document info StartDocPrinterA reads.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        private class DOCINFOA
        {
            public string pDocName;
            /// <summary>
            /// Left null, so the spooler sends the job to the printer rather than to a file.
            /// </summary>
            public string pOutputFile;
            public string pDataType;
        }

        [DllImport("winspool.drv", EntryPoint = "OpenPrinterA", CharSet = CharSet.Ansi, SetLastError = true)]
        private static extern bool OpenPrinter(string printerName, out IntPtr printer, IntPtr defaults);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool ClosePrinter(IntPtr printer);

        [DllImport("winspool.drv", EntryPoint = "StartDocPrinterA", CharSet = CharSet.Ansi, SetLastError = true)]
        private static extern bool StartDocPrinter(IntPtr printer, int level, [In] DOCINFOA docInfo);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool EndDocPrinter(IntPtr printer);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool StartPagePrinter(IntPtr printer);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool EndPagePrinter(IntPtr printer);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool WritePrinter(IntPtr printer, byte[] bytes, int count, out int written);

        private static bool SendBytesToWinspool(string printerName, byte[] bytes)
        {
            // On failure no handle exists, so there is nothing to close.
            if (!OpenPrinter(printerName, out IntPtr printer, IntPtr.Zero))
            {
                return false;
            }

            bool success = false;
            // Level 1 matches the DOCINFOA layout; the "RAW" data type has the spooler pass the
            // bytes on unrendered.
            if (StartDocPrinter(printer, 1, new DOCINFOA() { pDocName = "Raw Document", pDataType = "RAW" }))
            {
                if (StartPagePrinter(printer))
                {
                    // A short write counts as failure: 500 bytes with 480 written gives false even
                    // though WritePrinter returned true.
                    success = WritePrinter(printer, bytes, bytes.Length, out int written) && written == bytes.Length;
                    // EndPagePrinter and EndDocPrinter run whenever their Start call succeeded,
                    // even after a failed write, so no page or document stays open.
                    EndPagePrinter(printer);
                }
                EndDocPrinter(printer);
            }
            // Reached on every path once OpenPrinter has succeeded.
            ClosePrinter(printer);
            return success;
        }

        #endregion

        #region -- CUPS --

        /// <summary>
        /// cupsStartDocument and cupsWriteRequestData answer an HTTP status; 100 Continue means the
        /// request can take more data.
        /// </summary>
        private const int HTTP_STATUS_CONTINUE = 100;
        /// <summary>
        /// cupsFinishDocument answers an IPP status; 0 means successful.
        /// </summary>
        private const int IPP_STATUS_OK = 0;

        // IntPtr.Zero as the connection is CUPS's default server.
        [DllImport("libcups")]
        private static extern int cupsCreateJob(IntPtr http, string name, string title, int numOptions, IntPtr options);

        [DllImport("libcups")]
        private static extern int cupsStartDocument(IntPtr http, string name, int jobId, string docName, string format, int lastDocument);

        [DllImport("libcups")]
        private static extern int cupsWriteRequestData(IntPtr http, byte[] buffer, UIntPtr length);

        [DllImport("libcups")]
        private static extern int cupsFinishDocument(IntPtr http, string name);

        private static bool SendBytesToCups(string printerName, byte[] bytes)
        {
            // A job id of 0 means no job was created.
            int jobId = cupsCreateJob(IntPtr.Zero, printerName, "Raw Document", 0, IntPtr.Zero);
            if (jobId == 0)
            {
                return false;
            }

            // lastDocument 1 makes this the job's only document; the raw format has CUPS send the
            // bytes unfiltered.
            if (cupsStartDocument(IntPtr.Zero, printerName, jobId, "Raw Document", "application/vnd.cups-raw", 1) != HTTP_STATUS_CONTINUE)
            {
                return false;
            }

            // Kept rather than returned early, so cupsFinishDocument still runs after a failed
            // write.
            bool written = cupsWriteRequestData(IntPtr.Zero, bytes, (UIntPtr)bytes.Length) == HTTP_STATUS_CONTINUE;
            // The finish call comes first in the && so it always runs; both must succeed.
            return cupsFinishDocument(IntPtr.Zero, printerName) == IPP_STATUS_OK && written;
        }

        #endregion
    }
}
