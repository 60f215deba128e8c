using System;
using System.ServiceModel;
using System.Diagnostics;
using System.Linq;
using PrintServerSharedModels;
using System.Threading.Tasks;
using PELDERIX.PrintAgent3.Logging;
using PELDERIX.PrintAgent3.Common;
using PELDERIX.PrintAgent3.Models;
using PELDERIX.PrintAgent3.Models.Interfaces;
using System.Collections.Generic;
using System.ComponentModel;
using System.Timers;
using PELDERIX.PrintAgent3;

namespace PELDERIX.ServerConnection
{
    /// <summary>
    /// Hosts the service: opens the local named-pipe endpoints, loads settings, links to the print
    /// hub and runs the reconnect and fallback print timers.
    /// </summary>
    public class AppManager
    {
        public ServiceHost serviceHostInbound;
        public ServiceHost serviceHostOutbound;

        private System.Timers.Timer refreshConfigTimer = new System.Timers.Timer();
        private System.Timers.Timer checkConnectionTimer = new System.Timers.Timer();
        private System.Timers.Timer fallbackPrintTimer = new System.Timers.Timer();

        /// <summary>
        /// Blocks on StartAsync so the host gets a plain bool. Logging is configured first so the
        /// file housekeeping and startup steps below are logged.
        /// </summary>
        public bool Start()
        {
            log4net.Config.XmlConfigurator.Configure();

            FileHelper.PurgeOldFiles();
            FileHelper.MoveConfigToNewLocation();

            // Blocks until the config is downloaded and the hub connection is tried. It always
            // yields true, even when the pipes or the hub fail.
            return StartAsync().Result;
        }

        public async Task<bool> StartAsync()
        {
            // Start WCF Interface
            StartWCFService();

            // Subscribe to any log entries
            EventLogging.OnEventLogNewMessageReceived += new EventLogNewMessageReceivedHandler(EventLogging_OnEventLogNewMessageReceived);

            // Settings must exist before the UId is read. On first run the UId may still be
            // Guid.Empty until ReInitConfig stores the one downloaded from the server.
            Settings.CreateAndInitConfig();
            Logger.AgentUId = Settings.LocalSetting.UId.ToString();

            // The config is awaited, so Init_SignalR_Connection sees Settings.PrintAgent for the
            // "Ready" check and the activate3 call.
            await ReInitConfig();
            Init_SignalR_Connection();

            return true;
        }

        /// <summary>
        /// Forwards each new log batch to the desktop tool if one has registered. Errors are
        /// swallowed so a dropped pipe client never breaks logging.
        /// </summary>
        private void EventLogging_OnEventLogNewMessageReceived(List<EventMessage> list)
        {
            try
            {
                if (NamedPipeService.Callback != null)
                {
                    NamedPipeService.Callback.LogMessageReceived(list);
                }
            }
            catch { }
        }

        public bool Stop()
        {
            return true;
        }

        /// <summary>
        /// Init WCF service to allow connection from front-end to view status.
        /// </summary>
        void StartWCFService()
        {
            //net.pipe inbound
            try
            {
                if (serviceHostInbound != null)
                {
                    serviceHostInbound.Close();
                }
                // Execute the service.  

                EventLogging.Write("Setting up net.pipe/inbound");

                // The hosts below are built from the type, and WCF creates its own single
                // instance from that.
                serviceHostInbound = new ServiceHost(
                          typeof(NamedPipeServiceInbound),
                          new Uri("net.pipe://localhost/pa3inbound"));

                this.serviceHostInbound.AddServiceEndpoint(
                    typeof(INamedPipeServiceInbound), // Interface type.
                    new NetNamedPipeBinding(),  // Transport Protocoll.
                    "PipePrintAgentApiService");   // Pipe Name.

                // Opening is given 20 seconds. If it fails, only this pipe is lost; the outbound
                // pipe below is still attempted.
                serviceHostInbound.Open(new System.TimeSpan(0, 0, 20));

                EventLogging.Write("net.pipe opened");
            }
            catch (Exception ex)
            {
                EventLogging.Write(ex.Message);
                Logger.Error("Errors starting WCF Service", ex);
            }

            //net.pipe outbound
            try
            {
                if (serviceHostOutbound != null)
                {
                    serviceHostOutbound.Close();
                }
                // Execute the service.  

                EventLogging.Write("Setting up net.pipe/outbound");

                serviceHostOutbound = new ServiceHost(
                          typeof(NamedPipeService),
                          new Uri("net.pipe://localhost/pa3events"));

                this.serviceHostOutbound.AddServiceEndpoint(
                    typeof(INamedPipeServiceEvents), // Interface type.
                    new NetNamedPipeBinding(),  // Transport Protocoll.
                    "PipePrintAgentApiService");   // Pipe Name.

                serviceHostOutbound.Open(new System.TimeSpan(0, 0, 20));

                EventLogging.Write("net.pipe opened");
            }
            catch (Exception ex)
            {
                EventLogging.Write(ex.Message);
                Logger.Error("Errors starting WCF Service", ex);
            }
        }

        /// <summary>
        /// Init signalR connection to hub.
        /// </summary>
        void Init_SignalR_Connection()
        {
            try
            {
                // The handlers are attached before the first Reconnect, so state changes and
                // requests raised during the first connect are not missed.
                PrintHubConnection.StatusChanging += new StatusChangingHandler(PrintHubConnection_StatusChanging);
                PrintHubConnection.PrintRequestReceived += new PrintRequestHandler(PrintHubConnection_PrintRequestReceived);
                PrintHubConnection.PrinterListRequestReceived += new PrinterListRequestHandler(PrintHubConnection_PrinterListRequestReceived);
                PrintHubConnection.RestartRequestReceived += new RestartRequestHandler(PrintHubConnection_RestartRequestReceived);
                PrintHubConnection.ShutdownRequestReceived += new ShutdownRequestHandler(PrintHubConnection_ShutdownRequestReceived);

                // Reconnect blocks for at least the 2-second warm-up in Connect plus the SignalR
                // start.
                PrintHubConnection.Reconnect();

                //start background worker to stay connected
                BackgroundWorker checkConnection = new BackgroundWorker();
                checkConnection.DoWork += new DoWorkEventHandler(checkConnection_DoWork);
                checkConnection.RunWorkerAsync();

                // The fallback print timer starts only if the config downloaded at start says
                // "Ready". A later config change starts no fallback loop until the next start.
                if (Settings.PrintAgent.State == "Ready")
                {
                    //start background worker to monitor print jobs.
                    BackgroundWorker fallbackJobActivator = new BackgroundWorker();
                    fallbackJobActivator.DoWork += new DoWorkEventHandler(fallbackJobActivator_DoWork);
                    fallbackJobActivator.RunWorkerAsync();
                }
            }
            catch (Exception ex)
            {
                Trace.Write(new Exception("Failed to start PrintConnect.Connect()", ex));
            }
        }

        void PrintHubConnection_ShutdownRequestReceived()
        {
            Logger.Information("Remote Shutdown request received");
            // Exits the whole process with code 0. No cleanup or Stop runs first.
            Environment.Exit(0);
        }

        void PrintHubConnection_RestartRequestReceived()
        {
            Logger.Information("Remote Restart request received");
            // Blocks the hub callback thread until the config and printer list round trip
            // finishes.
            ReInitConfig().Wait();
        }

        /// <summary>
        /// Negotiates, downloads the config, stores the UId on first download, then pushes the
        /// local printer list. Failures are logged and swallowed, and the method always returns
        /// true.
        /// </summary>
        private async Task<bool> ReInitConfig()
        {
            //load the local settings
            try
            {
                await Remote.NegotiateConnection();

                // try and get config, if we have a UId
                try
                {
                    EventLogging.Write("Downloading config");

                    PrintAgentV3 config = await Remote.Get_Config();

                    EventLogging.Write(config.UId.ToString());
                    EventLogging.Write(config.AgentName + " - " + config.SiteName);
                    EventLogging.Write("State: " + config.State);

                    //first download
                    if (config.UId != Settings.LocalSetting.UId && Settings.LocalSetting.UId == Guid.Empty)
                    {
                        Settings.LocalSetting.UId = config.UId;
                        Settings.LocalSetting.AgentName = config.AgentName;
                        Settings.SaveConfig();
                        Logger.AgentUId = config.UId.ToString();
                    }

                    Settings.PrintAgent = config;

                    // A deactivated agent skips the printer upload. The hub connection is still
                    // made by the caller.
                    if (Settings.PrintAgent.State == "Deactivated")
                    {
                        EventLogging.Write("Application running in deactivated state. No connections open.");
                        return true;
                    }

                    //send Printers
                    PrintHubConnection_PrinterListRequestReceived(null, null);
                }
                catch(Exception e)
                {
                    EventLogging.Write(PELDERIX.PrintAgent3.Logging.ExceptionUtils.GetInnerMostMessage(e));
                    Logger.Error("Failed to download config.", e);
                }
            }
            catch (Exception ex)
            {
                EventLogging.Write(PELDERIX.PrintAgent3.Logging.ExceptionUtils.GetInnerMostMessage(ex));
            }

            return true;
        }

        void PrintHubConnection_PrinterListRequestReceived(string host, string username)
        {
            PrintManager printManager = new PrintManager();

            // Blocks on the async printer lookup. A null list sends nothing.
            List<string> printers = printManager.GetLocalPrinters().Result;

            //push list of printers
            if (printers != null)
            {
                Remote.Send_Printers(Settings.LocalSetting.UId, printers, host, username).Wait();
            }
        }

        /// <summary>
        /// Activate backup print jobs loop to catch & run any print jobs that haven't been ran.
        /// </summary>
        void fallbackJobActivator_DoWork(object sender, DoWorkEventArgs e)
        {
            // Each run adds another Elapsed handler. Running this twice would make each tick check
            // twice.
            fallbackPrintTimer.Elapsed += new ElapsedEventHandler(CheckForNewJobsEvent);
            fallbackPrintTimer.Interval = 10 * 1000; // 10seconds
            fallbackPrintTimer.Enabled = true;
        }

        /// <summary>
        /// MinValue makes the first tick past the interval always trigger.
        /// </summary>
        private static DateTime LastFallbackPrintTriggered = DateTime.MinValue; // store a datetime, 
        /// <summary>
        /// Timer for checking for new print jobs
        /// </summary>
        private void CheckForNewJobsEvent(Object source, ElapsedEventArgs e)
        {
            // The timer ticks every 10 seconds, but printing is triggered only when the hub is not
            // connected, or when FallBackLoopSecs have passed since the last trigger (120 if no
            // config). For example, while connected with a 120-second loop, about every 12th tick
            // fires.
            var elapsedSeconds = (long)DateTime.UtcNow.Subtract(LastFallbackPrintTriggered).TotalSeconds;
            if (PrintHubConnection.CurrentConnectionState != "Connected" || elapsedSeconds >= (Settings.PrintAgent == null ? 120 : Settings.PrintAgent.FallBackLoopSecs))
            {
                EventLogging.Write("Checking for new jobs. - " + PrintHubConnection.CurrentConnectionState + " - " + elapsedSeconds + "s");
                LastFallbackPrintTriggered = DateTime.UtcNow;
                PrintHubConnection.OnPrintRequestReceived();
            }
        }

        /// <summary>
        /// Activate the connection check daemon
        /// </summary>
        void checkConnection_DoWork(object sender, DoWorkEventArgs e)
        {
            // Hook up timer's callback
            checkConnectionTimer.Elapsed += new ElapsedEventHandler(OnCheckConnectionTimerEvent);
            // This is the starting interval. OnCheckConnectionTimerEvent widens it as the
            // connection stays up.
            checkConnectionTimer.Interval = 60000; // 60 seconds
            checkConnectionTimer.Enabled = true;
        }

        /// <summary>
        /// On event, check connection / reconnect if dropped
        /// </summary>
        private void OnCheckConnectionTimerEvent(Object source, ElapsedEventArgs e)
        {
            // Runs a reconnect or check-in each tick. While connected, the check-in measures lag
            // and may force a reconnect.
            PrintHubConnection.Reconnect();

            // The interval depends on uptime: under 80s it is 60s, under 120s it is 120s, over
            // 240s it is 240s. Between 120 and 240 it stays as is. For example, at 90s uptime the
            // interval becomes 120000 ms.
            if (PrintHubConnection.CurrentConnectedSeconds < 80 && checkConnectionTimer.Interval != 60000)
            {
                checkConnectionTimer.Interval = 60000;
                EventLogging.Write("CheckIn loop changed to 60s.");
            }
            else if (PrintHubConnection.CurrentConnectedSeconds >= 80 && PrintHubConnection.CurrentConnectedSeconds < 120 && checkConnectionTimer.Interval != 120000)
            {
                checkConnectionTimer.Interval = 120000;
                EventLogging.Write("CheckIn loop changed to 120s.");
            }
            else if (PrintHubConnection.CurrentConnectedSeconds > 240 && checkConnectionTimer.Interval != 240000)
            {
                checkConnectionTimer.Interval = 240000;
                EventLogging.Write("CheckIn loop changed to 240s.");
            }
        }

        #region -- PrintConnection events --

        /// <summary>
        /// Event handler for state changing event
        /// </summary>
        private void PrintHubConnection_StatusChanging(ConnectionStateEnum oldState, ConnectionStateEnum newState)
        {
            // Tells the connected desktop tool the new state. A failure is logged, not raised.
            try
            {
                EventLogging.Write(string.Format("Connection state changed {0} >> {1}", oldState, newState));

                if (NamedPipeService.Callback != null)
                {
                    NamedPipeService.Callback.StatusChanged(newState.ToString());
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "PrintConnection state changed StatusChanging().");
            }
        }

        /// <summary>
        /// Event handler for new print message received event
        /// </summary>
        private void PrintHubConnection_PrintRequestReceived()
        {
            try
            {
                Logger.Information("Triggered PrintQueued");
                PrintManager printManager = new PrintManager();
                // Called by hub "Print" pushes, the fallback timer and Reconnect paths alike, so
                // PrintQueued may run on several threads at once.
                printManager.PrintQueued();
            }
            catch (Exception ex)
            {
                Trace.Write(new Exception("Error encountered printing PrintManager.PrintQueued()", ex));
            }
        }

        #endregion
    }
}
