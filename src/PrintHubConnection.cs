/*
 * Keeps one SignalR connection to the print server's PrintHub and turns hub messages into static
 * events that AppManager subscribes to. Reconnect is the entry point: it rebuilds the connection
 * through Connect whenever the state is not Connected, then runs CheckIn. CheckIn times a checkin3
 * round trip and forces a rebuild on failure or high lag. Connect wires the connection events,
 * starts the connection, activates the agent with activate3, and registers the methods the server
 * may call. All state is static and shared, including the connection, its proxy, the
 * connected-time counters and checkInReverseCheck, which both CheckIn and the ReverseCheckIn
 * message write.
 */
using PELDERIX.PrintAgent3.Common;
using PELDERIX.PrintAgent3.Models;
using PELDERIX.PrintAgent3.Logging;
using PELDERIX.PrintAgent3.Models.SignalR;
using Microsoft.AspNet.SignalR.Client;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;

namespace PELDERIX.ServerConnection
{
    public static class PrintHubConnection
    {
        /// <summary>
        /// Set only in Connect, and cleared by Reconnect before each rebuild.
        /// </summary>
        private static Microsoft.AspNet.SignalR.Client.HubConnection hubConnection = null;
        /// <summary>
        /// Always belongs to the current hubConnection. CheckIn skips its call while this is null.
        /// </summary>
        private static IHubProxy printHubProxy = null;
        /// <summary>
        /// Baseline for the check-in lag measurement, written by CheckIn and by the server's
        /// ReverseCheckIn message.
        /// </summary>
        private static DateTime checkInReverseCheck = DateTime.Now;

        private static void Connect()
        {
            try
            {
                EventLogging.Write("Warming up to initiate connection");
                // A fixed 2-second pause before every attempt, which blocks whichever thread
                // called Reconnect, such as the startup path or the connection timer.
                System.Threading.Thread.Sleep(2000);
                connectAttempts++;

                hubConnection = null;
                hubConnection = new Microsoft.AspNet.SignalR.Client.HubConnection(Remote.HostUrls.PrintServer);
                
                hubConnection.Proxy = NetworkHelper.Proxy;

                // The hub proxy is created before Start, because the SignalR client accepts new
                // hub proxies only before the connection starts.
                printHubProxy = hubConnection.CreateHubProxy("PrintHub");

                hubConnection.Reconnected += delegate
                {
                    try
                    {
                        Console.WriteLine("[{0}]: Connection restablished", DateTime.Now);
                        EventLogging.Write("Connection restablished");
                    }
                    catch { }
                };

                hubConnection.StateChanged += delegate(StateChange change)
                {
                    try
                    {
                        // On each drop from Connected, that session's seconds are added to
                        // connectedSecs and lastConnected is cleared, so each span counts once.
                        if (change.NewState == ConnectionState.Connected)
                        {
                            // Marks the start of a connected span. It is read by ConnectedSeconds,
                            // CurrentConnectedSeconds and CurrentConnectedDuration.
                            lastConnected = DateTime.Now;
                        }
                        else if (lastConnected != null)
                        {
                            // Example: connected at 10:00:00 and dropped at 10:05:30 adds 330
                            // seconds.
                            connectedSecs += (long)DateTime.Now.Subtract(lastConnected.Value).TotalSeconds;
                            lastConnected = null;
                        }

                        EventLogging.Write(change.OldState + " => " + change.NewState);
                        // Forwards the change to StatusChanging subscribers, which in AppManager
                        // pass it on to the pipe client. Exceptions in these handlers are
                        // swallowed, so nothing thrown here reaches the SignalR client.
                        OnStatusChanging(change.OldState, change.NewState);
                    }
                    catch { }
                };
                hubConnection.Error += delegate(Exception e)
                {
                    try
                    {
                        using (var se = e.GetError())
                        {
                            Trace.Write(se.StatusCode.ToString());
                            Trace.Write(se.ResponseBody);
                            Trace.Write(se.Exception.Message);
                            EventLogging.Write(se.Exception.Message);

                            // A 503 response raises ServiceUnavailableReceived. Other error codes
                            // are only traced and logged.
                            if (se.StatusCode == System.Net.HttpStatusCode.ServiceUnavailable)
                            {
                                OnServiceUnavailableReceived();
                            }
                        }
                    }
                    catch { /*outer catch, if code fails*/ }
                };
                hubConnection.ConnectionSlow += delegate
                {
                    try
                    {
                        EventLogging.Write("Slow connection detected.");
                    }
                    catch { }
                };
                hubConnection.Closed += delegate { 
                    try
                    {
                        EventLogging.Write("connection closed");
                    }
                    catch { }
                };

                // Blocks until the connection starts. If the start fails, Wait throws an
                // AggregateException that the outer catch logs. That leaves a connection that is
                // not Connected and has no message handlers, and the next Reconnect rebuilds it.
                hubConnection.Start().Wait();

                //'activate' needs to be called, also before any config was downloaded
                printHubProxy.Invoke("activate3", Settings.LocalSetting.UId, Settings.PrintAgent?.AgentName, Settings.PrintAgent?.SiteName).ContinueWith(task =>
                {
                    // activate3 is not awaited. Connect goes on registering handlers while it
                    // runs, and its outcome is only logged here. Agent and site names are sent as
                    // null while no config is loaded.
                    if (task.Status == TaskStatus.RanToCompletion)
                    {
                        EventLogging.Write("Activation completed");
                    }
                    else
                    {
                        EventLogging.Write("Activation failed. " + task.Status.ToString());
                    }
                }, System.Threading.CancellationToken.None);

                // Each On registers a method the server can call, with its argument deserialized
                // to the given type.
                printHubProxy.On<string>("broadcast", task =>
                    {
                        Console.WriteLine(task);
                        EventLogging.Write("Broadcast - >" + task);
                    });

                printHubProxy.On<string>("Shutdown", task =>
                {
                    Console.WriteLine(task);
                    EventLogging.Write("Shutdown Requested - >" + task);
                    // Raises the shutdown event. AppManager's handler then exits the process.
                    PrintHubConnection.OnShutdownRequestReceived();
                });

                printHubProxy.On<string>("Restart", task =>
                {
                    Console.WriteLine(task);
                    EventLogging.Write("Restart Requested - >" + task);
                    // Raises the restart event. AppManager's handler blocks this callback until
                    // the config and printer list are reloaded.
                    PrintHubConnection.OnRestartRequestReceived();
                });

                printHubProxy.On<string>("configupdate", task =>
                {
                    // Only logged. No config reload is triggered from this message.
                    EventLogging.Write("Config Update Detected -> " + task);
                });


                printHubProxy.On<ShipPush>("RefreshPrinters", task =>
                {
                    EventLogging.Write("Print List Requested -> " + task.ShipHost + " : " + task.Username);
                    // Passes the requesting host and user along, so the printer list is sent back
                    // for them.
                    OnPrinterListRequestReceived(task.ShipHost, task.Username);
                });

                printHubProxy.On<string>("Print", task =>
                {
                    try
                    {
                        string str = "Print notification received. " + task;
                        Console.WriteLine(str);
                        EventLogging.Write(str);
                        // Triggers the same path as the fallback timer, which ends in
                        // PrintManager.PrintQueued.
                        PrintHubConnection.OnPrintRequestReceived();
                    }
                    catch(Exception ex) { Logger.Error(ex, "Error on 'Print() invoked'."); }
                });

                printHubProxy.On<DateTime>("ReverseCheckIn", task =>
                {
                    // Replaces the baseline CheckIn set, so the lag is then measured from the
                    // server's timestamp.
                    checkInReverseCheck = task;
                    Logger.Information("Revese CheckIn -> " + task);
                });
            }
            catch(Exception e)
            {
                // Any failure leaves whatever connection and proxy were built so far, and
                // Reconnect decides on the next attempt.
                EventLogging.Write(e.Message);
                EventLogging.Write(e.StackTrace);
            }
        }

        public static string CurrentConnectionState
        {
            get
            {
                // A missing connection reads as "Disconnected", so callers never see null.
                if (hubConnection == null)
                    return ConnectionState.Disconnected.ToString();
                return hubConnection.State.ToString();
            }
        }

        /// <summary>
        /// Reconnect a lost connection
        /// </summary>
        public static bool Reconnect(bool forceReconnect = false)
        {
            // Forcing drops the current connection even when it reports Connected. CheckIn uses
            // this after a failed or slow check-in.
            if (forceReconnect)
            {
                hubConnection.Stop();
                hubConnection = null;
            }

            // A fresh connection and proxy replace any that are not fully connected, including one
            // that is still Connecting; that one is stopped first, so it can't come back as well.
            if (hubConnection == null || hubConnection.State != ConnectionState.Connected)
            {
                if (hubConnection != null)
                    hubConnection.Stop();
                hubConnection = null;
                printHubProxy = null;
                Connect();
            }

            // Null here only when Connect failed before a new HubConnection was assigned.
            if (hubConnection == null)
            {
                return false;
            }

            if (ConnectionState.Connected == hubConnection.State)
            {
                // The check-in result arrives later in its continuation, so the value returned
                // below reflects the state before the check-in.
                CheckIn();
            }

            return (ConnectionState.Connected == hubConnection.State);
        }

        /// <summary>
        /// Verify a connection by calling a "CheckIn" endpoint in signalr
        /// </summary>
        private static void CheckIn()
        {
            try
            {
                if (printHubProxy != null)
                {
                    // Set to one minute in the past. If ReverseCheckIn arrives before checkin3
                    // completes, the lag is measured from the server's time. Otherwise the lag is
                    // about 60000 ms, which exceeds 5000 and forces a reconnect.
                    checkInReverseCheck = DateTime.UtcNow.AddMinutes(-1).ToUniversalTime();
                    printHubProxy.Invoke("checkin3", Settings.LocalSetting.UId, DateTime.UtcNow.ToUniversalTime()).ContinueWith(task =>
                    {
                        if (task.IsCompleted)
                        {
                            if (task.Status == TaskStatus.Faulted)
                            {
                                EventLogging.Write("Check-in failed");
                                // A faulted invoke rebuilds the connection, and the rebuilt one
                                // runs its own CheckIn if it comes up Connected.
                                PrintHubConnection.Reconnect(true);
                            }
                            else
                            {
                                // Example: a ReverseCheckIn time 800 ms before completion gives a
                                // lag of 800, which is logged as healthy.
                                var checkInPing = (int)DateTime.UtcNow.ToUniversalTime().Subtract(checkInReverseCheck).TotalMilliseconds;
                                if (checkInPing > 5000)
                                {
                                    EventLogging.Write("Check-in passed, however connection lag too high: " + checkInPing + "ms");
                                    // Above 5000 ms, the link is treated as unusable and rebuilt,
                                    // even though the call succeeded.
                                    PrintHubConnection.Reconnect(true);
                                }
                                else
                                {
                                    EventLogging.Write("Check-in : " + checkInPing + "ms, Now online for " + CurrentConnectedDuration);
                                }
                            }
                        }
                        else
                        {
                            EventLogging.Write("Check-in operation failed." + task.Status.ToString());
                        }
                    }, System.Threading.CancellationToken.None);
                }
            }
            catch(Exception ex)
            {
                EventLogging.Write("Check-in failed. " + ex.Message);
            }
        }

        #region -- State Changes --

        public static event StatusChangingHandler StatusChanging;
        private static void OnStatusChanging(ConnectionState oldState, ConnectionState newState)
        {
            // Casts SignalR's ConnectionState to ConnectionStateEnum by numeric value.
            if (StatusChanging != null)
                StatusChanging((ConnectionStateEnum)oldState, (ConnectionStateEnum)newState);
        }

        #endregion

        #region -- Print --
        public static event PrintRequestHandler PrintRequestReceived;
        public static void OnPrintRequestReceived()
        {
            // Handlers run on the caller's thread, such as a SignalR message thread or
            // AppManager's fallback timer.
            if (PrintRequestReceived != null)
                PrintRequestReceived();
        }

        #endregion

        /// <summary>
        /// Disconnect the connection - stops the connection after finishing its current tasks.
        /// </summary>
        public static void Disconnect()
        {
            // The connection object is kept, so the next Reconnect sees it as not Connected and
            // builds a new one.
            hubConnection.Stop();
        }

        #region -- Shutdown --
        public static event ShutdownRequestHandler ShutdownRequestReceived;
        public static void OnShutdownRequestReceived()
        {
            if (ShutdownRequestReceived != null)
                ShutdownRequestReceived();
        }
        #endregion

        #region -- Snooze --
        public static event SnoozeRequestHandler SnoozeRequestReceived;
        public static void OnSnoozeRequestReceived()
        {
            if (SnoozeRequestReceived != null)
                SnoozeRequestReceived();
        }

        #endregion

        #region -- Restart --
        public static event RestartRequestHandler RestartRequestReceived;
        public static void OnRestartRequestReceived()
        {
            if (RestartRequestReceived != null)
                RestartRequestReceived();
        }
        #endregion

        public static event ServiceUnavailableHandler ServiceUnavailableReceived;
        public static void OnServiceUnavailableReceived()
        {
            if (ServiceUnavailableReceived != null)
                ServiceUnavailableReceived();
        }

        #region -- Refresh Printers --
        public static event PrinterListRequestHandler PrinterListRequestReceived;
        public static void OnPrinterListRequestReceived(string host, string username)
        {
            if (PrinterListRequestReceived != null)
                PrinterListRequestReceived(host, username);
        }
        #endregion

        /// <summary>
        /// Total seconds of closed connected spans, updated by the StateChanged handler.
        /// </summary>
        static long connectedSecs = 0;
        static long connectAttempts = 0;
        static long disconnectedSecs = 0;

        /// <summary>
        /// Total seconds the agent has been online
        /// </summary>
        public static long ConnectedSeconds
        {
            // Closed spans plus the open span, if connected. Example: 330 closed seconds and 40
            // seconds into the current span gives 370.
            get
            {
                // This adds closed sessions to the current one, if connected.
                return connectedSecs + (lastConnected != null ? (long)(DateTime.Now.Subtract(lastConnected.Value).TotalSeconds) : 0);
            }
        }

        /// <summary>
        /// Seconds since agent has been online
        /// </summary>
        public static long CurrentConnectedSeconds
        {
            // Counts from the last time the state became Connected, and is 0 while not connected.
            // AppManager uses it to widen the check-in interval.
            get
            {
                // Measured from the last time the state became Connected; 0 while not connected.
                return lastConnected == null ? 0 : (long)(DateTime.Now.Subtract(lastConnected.Value).TotalSeconds);
            }
        }

        /// <summary>
        /// Get current connection duration
        /// </summary>
        public static string CurrentConnectedDuration
        {
            get
            {
                // Example: 45 minutes gives "45 mins", and 1500 minutes gives a TimeSpan of 25
                // hours, shown as "1.01:00:00".
                long totalMins = (lastConnected == null ? 0 : (long)(DateTime.Now.Subtract(lastConnected.Value).TotalMinutes));
                if(totalMins <= 60)
                {
                    return totalMins + " mins"; 
                }
                else
                {
                    return new TimeSpan(0, (int)totalMins, 0).ToString();
                }
            }
        }

        /// <summary>
        /// Set only when the state becomes Connected, and cleared when it leaves Connected, so it
        /// is null whenever no span is open.
        /// </summary>
        static DateTime? lastConnected = null;// store a datetime,
    }
}
