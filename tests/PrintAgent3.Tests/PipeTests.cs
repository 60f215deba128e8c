/*
 * Tests the service's WCF contracts from outside its process. RunningService starts PrintAgent3
 * through ServiceProcess, with a data folder that points it at its own PrintServerStandIn, waits
 * for its first activation and keeps the UId from it. PipeTests shares that one service across its
 * tests as a class fixture. Each test opens a PipeClient, a duplex channel over unsecured net.tcp
 * that acts as its own callback object. It calls inbound or events operations and checks the
 * results against the server log, the data folder or the callbacks the client queued. Tests that
 * change proxy settings or server delays restore them in finally blocks.
 */
using PELDERIX.PrintAgent3.Models;
using PELDERIX.PrintAgent3.Models.Interfaces;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Text;
using Xunit;

namespace PELDERIX.ServerConnection.Tests
{
    /// <summary>
    /// A client channel to one of the service's pipes, on the loopback net.tcp endpoint that its
    /// App.config adds. It records the callbacks that arrive.
    /// </summary>
    public class PipeClient<T> : INamedPipeServiceInboundCallback, INamedPipeServiceEventsCallback, IDisposable
    {
        /// <summary>
        /// The service must already be listening when a channel is first used, so callers wait for
        /// its start-up line or activation before opening one.
        /// </summary>
        public const string Inbound = "net.tcp://127.0.0.1:8940/pa3inbound";
        public const string Events = "net.tcp://127.0.0.1:8941/pa3events";

        /// <summary>
        /// Kept so that Dispose can abort it along with the channel.
        /// </summary>
        private readonly DuplexChannelFactory<T> factory;
        public readonly T Channel;
        /// <summary>
        /// Callbacks arrive on WCF threads while the tests poll from their own thread, hence the
        /// concurrent queues.
        /// </summary>
        public readonly ConcurrentQueue<string> Statuses = new ConcurrentQueue<string>();
        public readonly ConcurrentQueue<List<EventMessage>> Logs = new ConcurrentQueue<List<EventMessage>>();

        public PipeClient(string address, int timeoutSeconds = 60)
        {
            // The security mode has to agree with the service endpoint's binding; SendTimeout
            // bounds each call, so a short value makes a call fail quickly when the service exits
            // during it.
            var binding = new NetTcpBinding(SecurityMode.None) { SendTimeout = TimeSpan.FromSeconds(timeoutSeconds) };
            // The InstanceContext wraps this object, so callbacks from either contract land in
            // LogMessageReceived or StatusChanged.
            factory = new DuplexChannelFactory<T>(new InstanceContext(this), binding, address);
            Channel = factory.CreateChannel();
        }

        public void LogMessageReceived(List<EventMessage> list)
        {
            Logs.Enqueue(list);
        }

        public void StatusChanged(string status)
        {
            Statuses.Enqueue(status);
        }

        public void Dispose()
        {
            ((IClientChannel)Channel).Abort();
            factory.Abort();
        }
    }

    /// <summary>
    /// The service running as a program against its own print server stand-in.
    /// </summary>
    public class RunningService : IDisposable
    {
        /// <summary>
        /// A server of its own, so its log holds only this service's requests.
        /// </summary>
        public readonly PrintServerStandIn Server = new PrintServerStandIn();
        public readonly string DataHome;
        public readonly ServiceProcess Process;
        public readonly Guid UId;

        public RunningService()
        {
            DataHome = ServiceProcess.DataHome(Server);
            Process = new ServiceProcess(DataHome);
            // Blocks until the service has activated, so each test starts against a connected
            // service; the UId is read from that first activation.
            PrintServerStandIn.Until(() => Server.Log["Activations"].Any(), 30, "the service activates");
            UId = (Guid)Server.Log["Activations"][0]["UId"];
        }

        public void Dispose()
        {
            Process.Dispose();
            Server.Dispose();
        }
    }

    public class PipeTests : IClassFixture<RunningService>
    {
        private readonly RunningService service;
        private readonly PrintServerStandIn server;

        public PipeTests(RunningService service)
        {
            this.service = service;
            server = service.Server;
        }

        [Fact]
        public void InboundOperationsDescribeTheService()
        {
            using (var client = new PipeClient<INamedPipeServiceInbound>(PipeClient<INamedPipeServiceInbound>.Inbound))
            {
                var pipe = client.Channel;
                pipe.RegisterCallbacks();
                // The admin link must carry the activated UId as its token.
                Assert.Equal("https://ship.example/printagent?token=" + service.UId, pipe.UrlLinkForAdmin());
                Assert.Equal("Connected", pipe.CurrentConnectionStatus());
                Assert.Equal(typeof(AppManager).Assembly.GetName().Version.ToString(), pipe.CurrentVersion());
                // The proxy port written by DataHome is the server's port.
                Assert.Equal(server.Port.ToString(), pipe.CurrentSettings().ProxyPort);
                Assert.Equal(service.UId, pipe.GetPrintAgent().UId);
                Assert.Equal("Ready", pipe.GetPrintAgent().State);
                // The data folder is PELDERIX/PrintAgent3 under the XDG_DATA_HOME that
                // ServiceProcess sets.
                Assert.Equal(Path.Combine(service.DataHome, "PELDERIX", "PrintAgent3"), pipe.GetDataFolderPath());

                pipe.AddEvent("added by the desktop tool");
                // The newest event comes first in EventLog.
                Assert.Equal("added by the desktop tool", pipe.EventLog().First().Message);
            }
        }

        [Fact]
        public void InboundOperationsPrintRefreshAndReconnect()
        {
            using (var client = new PipeClient<INamedPipeServiceInbound>(PipeClient<INamedPipeServiceInbound>.Inbound))
            {
                var pipe = client.Channel;
                int job = server.AddJob("C400", PrintingTests.LabelPrinter, "raw", Encoding.UTF8.GetBytes("^XA^FDC400^FS^XZ"));
                // The queue lists the server's pending jobs with their consignment numbers.
                Assert.Contains(pipe.PrintQueue(), j => j.Id == job && j.ConsignmentNo == "C400");
                // Print returns only after the queue has been worked, so the queue is empty
                // straight away.
                pipe.Print();
                Assert.Empty(pipe.PrintQueue());

                Assert.True(pipe.RefreshPrinters());
                // A refresh from the inbound pipe sends its list with the host and username that
                // the service fills in itself.
                Assert.Contains(server.Log["PrinterLists"], p => (string)p["Host"] == "ps3" && (string)p["Username"] == "fromagent");

                // Counted first, so a rise shows a check-in caused by this Reconnect.
                int checkIns = server.Log["CheckIns"].Count();
                pipe.Reconnect();
                PrintServerStandIn.Until(() => server.Log["CheckIns"].Count() > checkIns, 20, "the service checks in");
            }
        }

        [Fact]
        public void ProxyCredentialsAreTestedSavedAndDetected()
        {
            using (var client = new PipeClient<INamedPipeServiceInbound>(PipeClient<INamedPipeServiceInbound>.Inbound))
            {
                var pipe = client.Channel;
                string port = server.Port.ToString();
                // Only the server's port passes; nothing listens on port 1, and an empty port is
                // refused.
                Assert.True(pipe.TestProxyCredentials(true, "127.0.0.1", port, false, "", "", "").IsSuccess);
                Assert.False(pipe.TestProxyCredentials(true, "127.0.0.1", "1", false, "", "", "").IsSuccess);
                Assert.False(pipe.TestProxyCredentials(true, "127.0.0.1", "", false, "", "", "").IsSuccess);
                // With the proxy off, the check reports that it tried a direct connection.
                Assert.Contains("direct connection", pipe.TestProxyCredentials(false, "", "", false, "", "", "").Details);

                // Direct and the OS proxy fail here, so the saved proxy decides.
                var detected = pipe.DetectProxy();
                Assert.True(detected.IsSuccess);
                // Details starts with the step that succeeded.
                Assert.StartsWith("Checking for connection manual proxy credentials", detected.Details);

                try
                {
                    // A proxy that cannot work, with credentials, so that every way DetectProxy
                    // tries fails.
                    Assert.True(pipe.SaveProxyCredentials(true, "127.0.0.1", "1", true, "user", "pass", "office"));
                    // The saved settings file must hold the username.
                    Assert.Contains("\"ProxyUsername\": \"user\"", File.ReadAllText(Path.Combine(pipe.GetDataFolderPath(), "settings.json")));
                    Assert.Equal("1", pipe.CurrentSettings().ProxyPort);

                    detected = pipe.DetectProxy();
                    Assert.False(detected.IsSuccess);
                    // Details lists the attempts in order: direct, then the OS proxy, then the
                    // saved proxy; each must be found, and their positions must rise.
                    int direct = detected.Details.IndexOf("direct connection"), os = detected.Details.IndexOf("default OS proxy"), saved = detected.Details.IndexOf("manual proxy credentials");
                    Assert.True(0 <= direct && direct < os && os < saved, detected.Details);
                }
                finally
                {
                    // Puts back the working proxy for the later tests.
                    pipe.SaveProxyCredentials(true, "127.0.0.1", port, false, "", "", "");
                }
            }
        }

        [Fact]
        public void EventsPipeSendsLogLinesAndStateChanges()
        {
            // Two clients: one receives callbacks on the events contract, the other uses the
            // inbound contract to cause them.
            using (var events = new PipeClient<INamedPipeServiceEvents>(PipeClient<INamedPipeServiceEvents>.Events))
            using (var inbound = new PipeClient<INamedPipeServiceInbound>(PipeClient<INamedPipeServiceInbound>.Inbound))
            {
                // The log can be read before any registration.
                Assert.NotEmpty(events.Channel.EventLog());
                events.Channel.RegisterForMessageEvents();
                events.Channel.RegisterForStatusChanged();
                // Registering for status changes sends the current status at once.
                PrintServerStandIn.Until(() => events.Statuses.Contains("Connected"), 10, "the current status arrives");
                // Asks for the log, which arrives through LogMessageReceived.
                events.Channel.MessageReceived();
                PrintServerStandIn.Until(() => events.Logs.Any(), 10, "the log arrives");

                inbound.Channel.AddEvent("seen by the events pipe");
                // A line added later arrives as a list whose first item is that line.
                PrintServerStandIn.Until(() => events.Logs.Any(l => l[0].Message == "seen by the events pipe"), 10, "the new line arrives");

                // A slow check-in, which the test expects to drop the service's connection after
                // the next Reconnect.
                server.Post("control/agent?checkinDelayMs=5500");
                try
                {
                    inbound.Channel.Reconnect();
                    PrintServerStandIn.Until(() => events.Statuses.Contains("Disconnected"), 20, "the state change arrives");
                }
                finally
                {
                    server.Post("control/agent?checkinDelayMs=0");
                }
                // Once the delay is removed, the status read through the inbound pipe must return
                // to Connected.
                PrintServerStandIn.Until(() => inbound.Channel.CurrentConnectionStatus() == "Connected", 30, "the service connects again");
            }
        }
    }
}
