/*
 * Runs PrintAgent3.exe as a separate process, inside a terminal made by script, and checks how it
 * starts, serves, stops and keeps its identity. ServiceProcess owns one such process. It points
 * XDG_DATA_HOME at a temporary folder written by DataHome, collects stdout under a lock, and sends
 * Ctrl+C through stdin. On Dispose it stops the process so the next one can bind the same ports.
 * xUnit creates a new ServiceProcessTests instance for each test, so each test gets a new server,
 * disposed afterwards. Tests wait for the start-up line or for activations in the server log
 * before they act.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using PELDERIX.PrintAgent3.Models.Interfaces;
using System.Text;
using Xunit;

namespace PELDERIX.ServerConnection.Tests
{
    /// <summary>
    /// Runs the service as its users do, `mono PrintAgent3.exe` in a terminal (a pty from `script`,
    /// so that Ctrl+C reaches it; exec, so that no shell between them dies of the Ctrl+C), with its
    /// own data folder and the stand-in as its print server.
    /// </summary>
    public class ServiceProcess : IDisposable
    {
        /// <summary>
        /// Built with the same configuration folder as the tests, under src/bin.
        /// </summary>
        public static readonly string Exe = Path.Combine(PrintServerStandIn.RepoRoot, "src", "bin", PrintServerStandIn.Configuration, "net48", "PrintAgent3.exe");

        public readonly Process Process;
        private readonly StringBuilder output = new StringBuilder();

        public ServiceProcess(string dataHome)
        {
            // -q quiet, -f flush output at once, -e return the child's exit code, -c run the
            // command; the transcript goes to /dev/null.
            var info = new ProcessStartInfo("script", $"-qfec \"exec mono '{Exe}'\" /dev/null")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            };
            // The service builds its data folder under XDG_DATA_HOME, so each test folder keeps
            // its own settings and UId.
            info.EnvironmentVariables["XDG_DATA_HOME"] = dataHome;
            // Mono catches Ctrl+C only on a terminal type it can drive (not TERM=dumb).
            info.EnvironmentVariables["TERM"] = "xterm";
            Process = Process.Start(info);
            // Lines arrive on another thread; this lock pairs with the one in Output.
            Process.OutputDataReceived += (sender, e) => { lock (output) { output.AppendLine(e.Data); } };
            Process.BeginOutputReadLine();
        }

        public string Output
        {
            get { lock (output) { return output.ToString(); } }
        }

        public void WaitForOutput(string text, int seconds = 30)
        {
            PrintServerStandIn.Until(() => Output.Contains(text), seconds, "the service writes \"" + text + "\"");
        }

        public void CtrlC()
        {
            // Character 3 written to the terminal is turned into SIGINT, just as a typed Ctrl+C
            // is.
            Process.StandardInput.Write('\u0003');
            Process.StandardInput.Flush();
        }

        public int WaitForExit()
        {
            // On a timeout, the message carries everything the service wrote.
            Assert.True(Process.WaitForExit(30000), "The service did not exit:\n" + Output);
            return Process.ExitCode;
        }

        public void Dispose()
        {
            // Stopped as a user stops it, so that its ports are free for the next start.
            if (!Process.HasExited)
            {
                // Ctrl+C first, with a kill only if the process has not exited after 15 seconds.
                CtrlC();
                if (!Process.WaitForExit(15000))
                {
                    Process.Kill();
                }
            }
        }

        /// <summary>
        /// A data folder whose settings point the service at the stand-in through its proxy.
        /// </summary>
        public static string DataHome(PrintServerStandIn server)
        {
            // A new folder per call, so runs never share settings.
            string dataHome = Path.Combine(Path.GetTempPath(), "pa3-service-" + Guid.NewGuid().ToString("N"));
            string folder = Path.Combine(dataHome, "PELDERIX", "PrintAgent3");
            Directory.CreateDirectory(folder);
            // Minimal settings: a name, and a proxy pointing at the server's port.
            File.WriteAllText(Path.Combine(folder, "settings.json"), "{ \"AgentName\": \"service-test\", \"HasProxy\": true, \"ProxyServer\": \"127.0.0.1\", \"ProxyPort\": \"" + server.Port + "\" }");
            return dataHome;
        }
    }

    public class ServiceProcessTests : IDisposable
    {
        private readonly PrintServerStandIn server = new PrintServerStandIn();

        public void Dispose()
        {
            server.Dispose();
        }

        private Guid WaitForActivation(int count)
        {
            // Waits for exactly count activations, then returns the UId from the last one.
            PrintServerStandIn.Until(() => server.Log["Activations"].Count() == count, 30, "the service activates");
            return (Guid)server.Log["Activations"][count - 1]["UId"];
        }

        [Fact]
        public void StartsLogsAndStopsOnCtrlC()
        {
            string dataHome = ServiceProcess.DataHome(server);
            using (var service = new ServiceProcess(dataHome))
            {
                WaitForActivation(1);
                // The console prompt shows that start-up has finished and that Ctrl+C will be
                // handled.
                service.WaitForOutput("press Control+C to exit.");
                service.CtrlC();

                // A Ctrl+C stop must exit with code 0.
                Assert.Equal(0, service.WaitForExit());
                Assert.Contains("The pa3 service has stopped.", service.Output);
            }
            // Exactly one file in logs; ReadWrite sharing lets it open even if the file is still
            // held.
            string log = Directory.GetFiles(Path.Combine(dataHome, "PELDERIX", "PrintAgent3", "logs")).Single();
            using (var reader = new StreamReader(new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                Assert.Contains("Downloading config", reader.ReadToEnd());
            }
        }

        [Fact]
        public void StartedWhileTheServerIsDownItServesAndConnectsOnceTheServerAnswers()
        {
            string dataHome = ServiceProcess.DataHome(server);
            // Stopped before the service starts, so the service's first connection fails.
            server.Stop();
            using (var service = new ServiceProcess(dataHome))
            {
                service.WaitForOutput("press Control+C to exit.");
                using (var client = new PipeClient<INamedPipeServiceInbound>(PipeClient<INamedPipeServiceInbound>.Inbound))
                {
                    // The queue is null while the server is down, and not null once it answers.
                    Assert.Null(client.Channel.PrintQueue());
                    server.Start();
                    Assert.NotNull(client.Channel.PrintQueue());
                    // The activation awaited next must be the first one this server sees.
                    client.Channel.Reconnect();
                    WaitForActivation(1);
                }
            }
        }

        [Fact]
        public void PipeRestartExitsWithOneAndShutdownWithZero()
        {
            string dataHome = ServiceProcess.DataHome(server);
            // Each pipe call paired with the exit code it must cause: 1 for Restart, 0 for
            // Shutdown; both runs use the same data folder.
            var calls = new Dictionary<Action<INamedPipeServiceInbound>, int>() { { pipe => pipe.Restart(), 1 }, { pipe => pipe.Shutdown(), 0 } };
            foreach (var call in calls)
            {
                using (var service = new ServiceProcess(dataHome))
                {
                    service.WaitForOutput("press Control+C to exit.");
                    using (var client = new PipeClient<INamedPipeServiceInbound>(PipeClient<INamedPipeServiceInbound>.Inbound, 5))
                    {
                        // The service exits during the call, so the call itself throws; the
                        // 5-second send timeout keeps that short.
                        Assert.ThrowsAny<Exception>(() => call.Key(client.Channel));
                    }
                    Assert.Equal(call.Value, service.WaitForExit());
                }
            }
        }

        [Fact]
        public void ShutdownPushExitsWithZeroAndTheNextStartKeepsTheUId()
        {
            string dataHome = ServiceProcess.DataHome(server);
            Guid uid;
            using (var service = new ServiceProcess(dataHome))
            {
                uid = WaitForActivation(1);
                // The push names the agent by the UId it activated with.
                server.Post("control/push?method=Shutdown&message=bye&uid=" + uid);

                Assert.Equal(0, service.WaitForExit());
            }

            using (var service = new ServiceProcess(dataHome))
            {
                // The second start must activate with the same UId, send it as the token of its
                // config request, and leave the server knowing a single agent.
                Assert.Equal(uid, WaitForActivation(2));
                Assert.Equal(uid, (Guid)server.Log["ConfigRequests"][1]["Token"]);
                Assert.Single(server.Log["Agents"]);
            }
        }
    }
}
