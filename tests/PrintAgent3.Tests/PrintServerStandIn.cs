using Newtonsoft.Json.Linq;
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;

namespace PELDERIX.ServerConnection.Tests
{
    /// <summary>
    /// Runs the print server stand-in (stubs/PrintServer) on a free port and calls its control
    /// routes.
    /// </summary>
    public class PrintServerStandIn : IDisposable
    {
        /// <summary>
        /// Paths are derived from the test assembly's folder, for example
        /// tests/PrintAgent3.Tests/bin/Debug/net48.
        /// </summary>
        private static readonly DirectoryInfo BinFolder = new FileInfo(typeof(PrintServerStandIn).Assembly.Location).Directory;
        /// <summary>
        /// The name of the parent folder, Debug in that example, is the build configuration.
        /// </summary>
        public static readonly string Configuration = BinFolder.Parent.Name;
        /// <summary>
        /// Five levels up, net48 → Debug → bin → PrintAgent3.Tests → tests → the repository root.
        /// </summary>
        public static readonly string RepoRoot = BinFolder.Parent.Parent.Parent.Parent.Parent.FullName;

        public readonly int Port;
        public string Url => "http://127.0.0.1:" + Port + "/";
        private readonly HttpClient http = new HttpClient();
        private Process process;

        public PrintServerStandIn()
        {
            // Port 0 lets the OS pick a free port; the listener is stopped at once so that the
            // server can bind it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            Start();
        }

        public void Start()
        {
            string exe = Path.Combine(RepoRoot, "stubs", "PrintServer", "bin", Configuration, "net48", "PrintServer.exe");
            process = Process.Start(new ProcessStartInfo("mono", $"\"{exe}\" {Port}") { UseShellExecute = false });
            // Gives the server up to 30 seconds to answer; connection errors count as "not yet".
            Until(() => { try { return http.GetAsync(Url).Result.IsSuccessStatusCode; } catch { return false; } }, 30, "the stand-in answers");
        }

        public void Stop()
        {
            process.Kill();
            process.WaitForExit();
        }

        public void Dispose()
        {
            Stop();
        }

        public string Post(string route, byte[] body = null)
        {
            // Sends an empty body when none is given; a non-success status throws.
            var response = http.PostAsync(Url + route, new ByteArrayContent(body ?? new byte[0])).Result;
            response.EnsureSuccessStatusCode();
            return response.Content.ReadAsStringAsync().Result;
        }

        public int AddJob(string consignment, string printer, string type, byte[] body, int? job = null)
        {
            // A null job becomes an empty query value.
            return int.Parse(Post($"control/jobs?consignment={consignment}&printer={printer}&type={type}&job={job}", body));
        }

        /// <summary>
        /// Fetched again on every read, so each access is a fresh snapshot.
        /// </summary>
        public JObject Log => JObject.Parse(http.GetStringAsync(Url + "control/log").Result);

        /// <summary>
        /// Polls until the condition holds, else throws naming what was awaited.
        /// </summary>
        public static void Until(Func<bool> condition, int seconds, string what)
        {
            // The condition is checked before the deadline, so one that already holds returns at
            // once; each retry sleeps 200 ms.
            var end = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.UtcNow > end)
                {
                    throw new TimeoutException("Waited in vain until " + what);
                }
                Thread.Sleep(200);
            }
        }
    }
}
