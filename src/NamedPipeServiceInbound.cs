/*
 * Answers calls from a local front-end over the inbound named pipe. Each operation reads or
 * changes shared agent state through Settings, Remote, PrintHubConnection, PrintManager,
 * FileHelper and EventLogging. WCF uses a single service instance for every call. Several
 * operations block on asynchronous results, so the pipe reply waits until the remote or print work
 * finishes. Restart and Shutdown end the whole process.
 */
using PELDERIX.PrintAgent3.Common;
using PrintServerSharedModels;
using PELDERIX.PrintAgent3.Logging;
using PELDERIX.PrintAgent3.Models;
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.Timers;
using PELDERIX.PrintAgent3.Models.Interfaces;

namespace PELDERIX.ServerConnection
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
    public class NamedPipeServiceInbound : INamedPipeServiceInbound
    {
        public static INamedPipeServiceInboundCallback Callback { get; set; }

        public void RegisterCallbacks()
        {
            try
            {
                // Replaced on each registration, so only the latest client's channel is kept. If
                // it throws, for example when there is no current operation context, the previous
                // value stays.
                Callback = OperationContext.Current.GetCallbackChannel<INamedPipeServiceInboundCallback>();
            }
            catch { /*Error setting callback*/ }
        }

        public string UrlLinkForAdmin()
        {
            // Builds the admin link from the ShipServer host, with the local agent UId as the
            // token.
            return $"{Remote.HostUrls.ShipServer}/printagent?token={Settings.LocalSetting.UId}";
        }

        public string CurrentConnectionStatus()
        {
            return PrintHubConnection.CurrentConnectionState;
        }

        public void Print()
        {
            new PrintManager().PrintQueued();
        }

        public bool RefreshPrinters()
        {
            // Blocks the pipe call until the printer list upload finishes, and returns its result
            // unchanged.
            return new PrintManager().UploadPrinterList("ps3", "fromagent").Result;
        }

        public void Reconnect()
        {
            PrintHubConnection.Reconnect();
        }

        public bool Restart()
        {
            // The process ends here with exit code 1, so the return below never runs and no reply
            // is sent.
            Environment.Exit(1);
            return true;
        }
        public void Shutdown()
        {
            // Exit code 0, unlike Restart's 1.
            Environment.Exit(0);
        }

        public string CurrentVersion()
        {
            return Settings.Version;
        }

        public List<PrintJob> PrintQueue()
        {
            // Blocks until Remote returns the pending jobs.
            return Remote.Get_PendingPrintJobs().Result;
        }

        public ConnectionTest DetectProxy()
        {
            return Remote.VerifyProxyConnection();
        }

        public bool SaveProxyCredentials(bool useProxy, string proxy, string port, bool useAuthentication, string username, string password, string domain)
        {
            Settings.SaveProxy(useProxy, proxy, port, useAuthentication, username, password, domain);
            // Reports true whenever SaveProxy returns without throwing.
            return true;
        }

        public ConnectionTest TestProxyCredentials(bool useProxy, string proxy, string port, bool useAuthentication, string username, string password, string domain)
        {
            return Remote.TestProxyCredentials(useProxy, proxy, port, useAuthentication, username, password, domain).Result;
        }

        public LocalSettings CurrentSettings()
        {
            return Settings.LocalSetting;
        }

        public List<EventMessage> EventLog()
        {
            try
            {
                // Any error while reading the queue yields an empty list instead.
                return EventLogging.Events;
            }
            catch { }

            return new List<EventMessage>();
        }

        public void AddEvent(string msg)
        {
            EventLogging.Write(msg);
        }

        public PrintAgentV3 GetPrintAgent()
        {
            // Holds whatever config ReInitConfig last stored, and may be null before one is
            // downloaded.
            return Settings.PrintAgent;
        }

        public string GetDataFolderPath()
        {
            return FileHelper.DataFolder;
        }
    }
}
