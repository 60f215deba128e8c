/*
 * Drains the server's pending print queue and reports the local printers. PrintQueued fetches
 * pending jobs and loads each job's items. Raw items go straight to the spooler and PNG 6x4 items
 * go through a PngPrinterHelper, and then completion is posted for each job. The queue is fetched
 * again as long as a pass completes at least one job. GetLocalPrinters lists the installed
 * printers, and UploadPrinterList sends that list to the server through Remote.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Printing;
using System.Linq;
using System.Threading.Tasks;
using PELDERIX.PrintAgent3.Logging;
using PELDERIX.ServerConnection.Helpers;
using PrintServerSharedModels;

namespace PELDERIX.ServerConnection
{
    public class PrintManager
    {
        /// <summary>
        /// Static so every PrintManager instance shares it: only one drain runs at a time, and a
        /// second caller waits for the first to finish.
        /// </summary>
        private static readonly object _lock = new object();
        public void PrintQueued()
        {
            // Calls inside use .Result rather than await because C# does not allow await inside a
            // lock block.
            lock (_lock)
            {
                while (1 == 1)
                {
                    try
                    {
                        List<PrintJob> queued = Remote.Get_PendingPrintJobs().Result;
                        // Get_PendingPrintJobs returns null on an HTTP failure or an exception, so
                        // a failed fetch ends the drain just as an empty queue does.
                        if (queued == null || queued.Count == 0)
                        {
                            return;
                        }
                        // Kept across jobs so that consecutive PNG items for the same printer path
                        // reuse one helper.
                        PngPrinterHelper pngPrinter = null;
                        int totalLabelsPrinted = 0;
                        int jobsCompleted = 0;
                        foreach (PrintJob job in queued)
                        {
                            if (totalLabelsPrinted > (queued.Count + 1))
                                break; //to prevent infinity loops, just in case a printjob output doesnt get removed from the list

                            using (new PELDERIX.ServerConnection.Helpers.ProcessTimer("PrintQueued - Per Connote Loop"))
                            {
                                try
                                {
                                    // Get_JobDetails returns null on a non-success response. The
                                    // loop below then throws, the per-job catch logs it, and the
                                    // job stays pending.
                                    List<PrintItem> items = Remote.Get_JobDetails(job.Id).Result;

                                    foreach (PrintItem item in items)
                                    {
                                        // Items that are neither raw nor PNG6x4 are skipped
                                        // without error.
                                        if (item.IsRawDocument)
                                        {
                                            // A refused raw send abandons the rest of this job's
                                            // items and skips its completion post.
                                            if (!RawPrinterHelper.SendStringToPrinter(item.PrinterPath, item.RawDocument))
                                                throw new InvalidOperationException("The spooler refused printer " + item.PrinterPath);
                                        }
                                        else if (item.LabelType == PrintItem.LabelTypeEnum.PNG6x4)
                                        {
                                            if (pngPrinter == null || pngPrinter.LabelPrinter != item.PrinterPath)
                                                pngPrinter = new PELDERIX.ServerConnection.Helpers.PngPrinterHelper(item.PrinterPath);

                                            pngPrinter.Print(item.BinaryDocument);
                                        }
                                        // Pauses 100 ms after every item, whether it was printed
                                        // or skipped.
                                        System.Threading.Thread.Sleep(100);
                                    }

                                    // Post_PrintCompleted retries internally and returns -1 when
                                    // it gives up. Only a non-negative result counts toward
                                    // jobsCompleted, though the Printed line is logged either way.
                                    long elapsed = Remote.Post_PrintCompleted(job.Id).Result;
                                    EventLogging.Write($"Printed {job.ConsignmentNo} - Parts:{items.Count} {elapsed}ms");
                                    if (elapsed >= 0)
                                        jobsCompleted++;
                                }
                                catch (Exception ex)
                                {
                                    Logger.Error(ex, "PrintQueued");
                                    EventLogging.Write($"Error printing : {job.ConsignmentNo}");
                                }
                            }

                            totalLabelsPrinted++;
                        }

                        // Jobs that failed stay pending; they are tried again on the next trigger,
                        // not fetched again here without end.
                        if (jobsCompleted == 0)
                            return;
                    }
                    catch (Exception ex)
                    {
                        // An error outside the per-job handling is logged, and the while loop
                        // fetches the queue again.
                        Logger.Error(ex, "PrintQueued");
                    }
                }
            }
        }

        public async Task<List<string>> GetLocalPrinters()
        {
            try
            {

                // Installed printers are listed on the thread pool; an exception there surfaces at
                // the await and is caught below, which gives null.
                return await Task.Run(() =>
                   {
                       List<string> installedPrinters = new List<string>();
                       foreach (string printer in PrinterSettings.InstalledPrinters)
                       {
                           installedPrinters.Add(printer);
                       }

                       return installedPrinters;
                   });
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to retreive printers", ex);
                return null;
            }

        }

        public async Task<bool> UploadPrinterList(string host, string username)
        {
            // A null list means listing failed; it is reported as false without contacting the
            // server.
            var printers = await GetLocalPrinters();

            if (printers != null)
            {
                return Remote.Send_Printers(Settings.LocalSetting.UId, printers, host, username).Result;
            }

            return false;
        }

    }
}
