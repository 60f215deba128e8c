/*
 * Drives a single AppManager that runs inside the test process against a PrintServerStandIn, which
 * it reaches through its saved proxy setting. AgentFixture configures the server and the settings,
 * then runs Start once for every class in the "Agent" collection. It records the server log and
 * hub state at that moment, so the start-up can be checked after later tests have changed both.
 * Each test posts control or push routes to the server, then polls the server log or
 * EventLogging.Events until the effect shows. All tests share one agent, so any test that changes
 * server behaviour restores it in a finally block.
 */
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Xunit;

namespace PELDERIX.ServerConnection.Tests
{
    /// <summary>
    /// One AppManager started in this process, as Program starts it, against the print server
    /// stand-in (reached through the agent's proxy setting) and the stand-in printers.
    /// </summary>
    public class AgentFixture : IDisposable
    {
        /// <summary>
        /// Started by its own constructor and killed in Dispose; every test in the collection talks
        /// to this one process and reads its cumulative log.
        /// </summary>
        public readonly PrintServerStandIn Server = new PrintServerStandIn();

        /// <summary>
        /// What the stand-in recorded, and the hub connection's state, once Start returned.
        /// </summary>
        public readonly JObject StartLog;
        public readonly string StartState;

        /// <summary>
        /// The order matters: the server is told its settings before the agent starts, the config
        /// and proxy are written before AppManager reads them, and the log and state are captured
        /// only after Start returns.
        /// </summary>
        public AgentFixture()
        {
            TestEnvironment.Init();
            Server.Post("control/agent?fallbackSecs=15");
            Settings.CreateAndInitConfig();
            // Proxy on, pointing at the loopback address and the server's port, with
            // authentication off and the three credential fields left empty.
            Settings.SaveProxy(true, "127.0.0.1", Server.Port.ToString(), false, "", "", "");

            // The fields read next hold only what had happened by the time Start returned.
            new AppManager().Start();
            StartLog = Server.Log;
            StartState = PrintHubConnection.CurrentConnectionState;
        }

        public void Dispose()
        {
            Server.Dispose();
        }
    }

    /// <summary>
    /// xUnit creates AgentFixture once for every class marked [Collection("Agent")] and runs those
    /// tests one after another, so they never touch the shared agent at the same time.
    /// </summary>
    [CollectionDefinition("Agent")]
    public class AgentCollection : ICollectionFixture<AgentFixture>
    {
    }

    [Collection("Agent")]
    public class AgentTests
    {
        private readonly AgentFixture fixture;
        private readonly PrintServerStandIn server;

        public AgentTests(AgentFixture fixture)
        {
            this.fixture = fixture;
            server = fixture.Server;
        }

        /// <summary>
        /// Matches only messages logged at or after since, so a line left by an earlier test in the
        /// shared log cannot satisfy the wait; after the given seconds Until throws with the
        /// awaited text.
        /// </summary>
        private static void WaitForEvent(string text, DateTime since, int seconds = 20)
        {
            PrintServerStandIn.Until(() => EventLogging.Events.Any(e => e.EventDT >= since && e.Message.Contains(text)), seconds, "the log holds \"" + text + "\"");
        }

        [Fact]
        public void StartStoresTheAgentSendsThePrintersAndActivates()
        {
            var log = fixture.StartLog;
            Assert.Equal(Guid.Empty, (Guid)log["ConfigRequests"][0]["Token"]);
            // The server's Agents object is keyed by the UId string, and the name stored there
            // must be the one held locally.
            Assert.Equal(Settings.LocalSetting.AgentName, (string)log["Agents"][Settings.LocalSetting.UId.ToString()]["AgentName"]);
            // The UId must also be written to the config file, not only held in memory.
            Assert.Contains(Settings.LocalSetting.UId.ToString(), File.ReadAllText(PELDERIX.PrintAgent3.Common.FileHelper.ConfigFile));

            // Each PrinterLists entry carries the agent Id and its printer names; the label queue
            // must be one of them.
            Assert.Contains(log["PrinterLists"], p => (Guid)p["Id"] == Settings.LocalSetting.UId && p["Printers"].Any(n => (string)n == PrintingTests.LabelPrinter));
            // Activation can arrive after Start returns, so it is polled for on the live log
            // rather than read from StartLog.
            PrintServerStandIn.Until(() => server.Log["Activations"].Any(a => (Guid)a["UId"] == Settings.LocalSetting.UId && (string)a["SiteName"] == "Stand-in site"), 20, "activate3 arrives");
            Assert.Equal("Connected", fixture.StartState);
        }

        [Fact]
        public void PrintPushPrintsEveryPendingJob()
        {
            // Taken before the jobs are added, so WaitForEvent sees only lines caused by this
            // push.
            var since = DateTime.Now;
            string zpl = "^XA^FO50,50^FDC200^FS^XZ";
            // A PNG label for the label printer comes first: the PNG labels after it still go to
            // their own printer.
            int labelJob = server.AddJob("C199", PrintingTests.LabelPrinter, "png", PrintingTests.Png(1200, 800));
            int rawJob = server.AddJob("C200", PrintingTests.LabelPrinter, "raw", Encoding.UTF8.GetBytes(zpl));
            int pngJob = server.AddJob("C201", PrintingTests.PdfPrinter, "png", PrintingTests.Png(1200, 800));
            // A second PNG attached to pngJob through the job argument, with no consignment of its
            // own, so C201 prints as two parts.
            server.AddJob(null, PrintingTests.PdfPrinter, "png", PrintingTests.Png(1200, 800), pngJob);

            // Printed deletes the label output, posts the push, then waits until the PDF queue is
            // empty and a new PDF has appeared.
            byte[] pdf = PrintingTests.Printed(PrintingTests.PdfPrinter, () => server.Post("control/push?method=Print&message=now"));

            // The trailing space keeps "Parts:2 " from matching a line such as "Parts:20 ".
            WaitForEvent("Printed C201 - Parts:2 ", since);
            WaitForEvent("Printed C200 - Parts:1 ", since);
            // Both the PNG job and the raw job go to the label printer; its output file holding
            // exactly the ZPL shows that the raw job came last.
            PrintServerStandIn.Until(() => File.Exists(PrintingTests.LabelOut) && File.ReadAllText(PrintingTests.LabelOut) == zpl, 20, "the raw job is the label printer's last");
            Assert.StartsWith("%PDF", Encoding.ASCII.GetString(pdf, 0, 4));
            // The server's Printed list holds the ids of jobs the agent reported as printed.
            var printed = server.Log["Printed"].Select(j => (int)j["Id"]);
            Assert.Contains(labelJob, printed);
            Assert.Contains(rawJob, printed);
            Assert.Contains(pngJob, printed);
        }

        [Fact]
        public async System.Threading.Tasks.Task AJobThatFailsToPrintStaysPendingAndPrintQueuedReturns()
        {
            // No queue has this name, so printing the job fails.
            int job = server.AddJob("C250", "No_Such_Printer", "raw", Encoding.UTF8.GetBytes("^XA^XZ"));

            // Run on the thread pool so that a hang inside PrintQueued shows up as a lost race
            // instead of blocking the test.
            var run = System.Threading.Tasks.Task.Run(() => new PrintManager().PrintQueued());
            // WhenAny returns the delay task if PrintQueued has not finished within 60 seconds,
            // and Assert.Same then fails.
            Assert.Same(run, await System.Threading.Tasks.Task.WhenAny(run, System.Threading.Tasks.Task.Delay(60000)));
            // A failed job must still be listed as pending on the server.
            Assert.Contains(job, server.Log["Pending"].Select(j => (int)j["Id"]));
        }

        [Fact]
        public void FallbackLoopPrintsAJobWithoutAPush()
        {
            var since = DateTime.Now;
            // No push is posted, so only the agent's periodic check can find this job.
            int job = server.AddJob("C300", PrintingTests.LabelPrinter, "raw", Encoding.UTF8.GetBytes("^XA^FDC300^FS^XZ"));

            // Allows 40 seconds, enough for more than one pass of the loop.
            PrintServerStandIn.Until(() => server.Log["Printed"].Any(j => (int)j["Id"] == job), 40, "the fallback loop prints the job");
            WaitForEvent("Checking for new jobs. - Connected", since);
        }

        [Fact]
        public void RefreshPrintersPushSendsTheListWithItsHostAndUsername()
        {
            // The host and username given in the push must come back on the printer list the agent
            // sends.
            server.Post("control/push?method=RefreshPrinters&shipHost=ship1&username=bob");

            PrintServerStandIn.Until(() => server.Log["PrinterLists"].Any(p => (string)p["Host"] == "ship1" && (string)p["Username"] == "bob"), 20, "the list arrives");
        }

        [Fact]
        public void RestartPushDownloadsTheConfigAndSendsPrintersUnlessDeactivated()
        {
            // Counts taken before the push; after it, the config request at index configs is the
            // first new one.
            int configs = server.Log["ConfigRequests"].Count();
            int lists = server.Log["PrinterLists"].Count();
            server.Post("control/push?method=Restart&message=r");
            PrintServerStandIn.Until(() => server.Log["PrinterLists"].Count() > lists, 20, "the printers are sent again");
            // The re-downloaded config is requested with the agent's stored UId as its token.
            Assert.Equal(Settings.LocalSetting.UId, (Guid)server.Log["ConfigRequests"][configs]["Token"]);

            // Lets the first push's handling finish before counting again.
            Thread.Sleep(2000);
            var since = DateTime.Now;
            configs = server.Log["ConfigRequests"].Count();
            lists = server.Log["PrinterLists"].Count();
            // The server now reports the agent as Deactivated, so the next Restart must download
            // the config but send no printers.
            server.Post("control/agent?state=Deactivated");
            try
            {
                server.Post("control/push?method=Restart&message=r");
                WaitForEvent("Application running in deactivated state.", since);
                // Gives a late printer list time to arrive, so an unchanged count means that none
                // was sent.
                Thread.Sleep(2000);
                Assert.True(server.Log["ConfigRequests"].Count() > configs);
                Assert.Equal(lists, server.Log["PrinterLists"].Count());
                Assert.Equal("Deactivated", Settings.PrintAgent.State);
            }
            finally
            {
                // Runs even when an assert fails, because the later tests in the collection need a
                // Ready agent.
                server.Post("control/agent?state=Ready");
            }
        }

        [Fact]
        public void BroadcastAndConfigUpdateAreLogged()
        {
            var since = DateTime.Now;
            // Method names in lower case; both log lines must still appear.
            server.Post("control/push?method=broadcast&message=hello");
            server.Post("control/push?method=configupdate&message=cfg");

            WaitForEvent("Broadcast - >hello", since);
            WaitForEvent("Config Update Detected -> cfg", since);
        }

        [Fact]
        public void CheckInMeasuresTheLagAndReconnectsWhenItIsTooHigh()
        {
            var since = DateTime.Now;
            // With the server answering, a reconnect must succeed and log a check-in line.
            Assert.True(PrintHubConnection.Reconnect());
            WaitForEvent("Check-in : ", since);

            int activations = server.Log["Activations"].Count();
            // Delays the server's check-in reply by 5.5 seconds, which this test expects to exceed
            // the lag the agent allows.
            server.Post("control/agent?checkinDelayMs=5500");
            try
            {
                since = DateTime.Now;
                PrintHubConnection.Reconnect();
                WaitForEvent("connection lag too high", since);
            }
            finally
            {
                // Runs even when the wait fails, so later tests get prompt check-ins again.
                server.Post("control/agent?checkinDelayMs=0");
            }
            // With the delay removed, the agent must activate again and report Connected; 30
            // seconds leaves room for its retries.
            PrintServerStandIn.Until(() => server.Log["Activations"].Count() > activations && PrintHubConnection.CurrentConnectionState == "Connected", 30, "the agent connects again");
        }

        [Fact]
        public void ADroppedConnectionIsMadeAgainAndTheStoredUIdKept()
        {
            // The stored UId, kept to compare after the server has been replaced.
            Guid uid = Settings.LocalSetting.UId;
            // No check-in is under way when the server goes: the connection tries to come back.
            var since = DateTime.Now;
            PrintHubConnection.Reconnect();
            WaitForEvent("Check-in : ", since);
            since = DateTime.Now;
            // Kills the server process; the agent's open connection drops.
            server.Stop();
            PrintServerStandIn.Until(() => PrintHubConnection.CurrentConnectionState != "Connected", 30, "the connection drops");
            // The connected-seconds counter resets to zero once the connection is down.
            Assert.Equal(0, PrintHubConnection.CurrentConnectedSeconds);
            // Replaced while the server is down: the dropped connection stops trying to come back.
            PrintHubConnection.Reconnect();

            // A fresh process on the same port with an empty log, so it knows nothing of the
            // agent.
            server.Start();
            // Sent again because the new process starts without the earlier control settings.
            server.Post("control/agent?fallbackSecs=15");
            // Reconnect is called on every poll because a single attempt can fail while the server
            // is still coming up; the activation must carry the old UId.
            PrintServerStandIn.Until(() => { PrintHubConnection.Reconnect(); return server.Log["Activations"].Any(a => (Guid)a["UId"] == uid); }, 60, "the agent activates on the new stand-in");

            // The new stand-in doesn't know the agent and hands out a new UId: the stored one stays.
            server.Post("control/push?method=Restart&message=r");
            // A printer list arriving shows that the restart's config download has finished.
            PrintServerStandIn.Until(() => server.Log["PrinterLists"].Any(), 20, "the config is downloaded again");
            // PrintAgent holds the UId the new server handed out, while LocalSetting keeps the
            // stored one.
            Assert.NotEqual(uid, Settings.PrintAgent.UId);
            Assert.Equal(uid, Settings.LocalSetting.UId);

            // The dropped connection doesn't come back next to the new one.
            Thread.Sleep(3000);
            // The message is compared in full, so only a line written by the dropped connection
            // coming back would fail this assert.
            Assert.DoesNotContain(EventLogging.Events, e => e.EventDT >= since && e.Message == "Connection restablished");
        }
    }
}
