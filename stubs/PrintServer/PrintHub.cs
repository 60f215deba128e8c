using Microsoft.AspNet.SignalR;
using Microsoft.AspNet.SignalR.Hubs;
using PrintServerSharedModels;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace PrintServerStandIn
{
    /// <summary>
    /// A job queued on the stand-in, with the parts that PrintManager fetches.
    /// </summary>
    public class Job : PrintJob
    {
        public List<PrintItem> Items { get; set; } = new List<PrintItem>();
        public DateTime Added { get; set; } = DateTime.UtcNow;
        public DateTime? Printed { get; set; }
    }

    /// <summary>
    /// What the stand-in serves and records. Every access takes the lock on Sync.
    /// </summary>
    public static class Server
    {
        public static readonly object Sync = new object();

        // Set by the control route /control/agent.
        public static string State = "Ready";
        public static int FallBackLoopSecs = 60;
        public static int CheckInDelayMs = 0;

        public static readonly Dictionary<Guid, PrintAgentV3> Agents = new Dictionary<Guid, PrintAgentV3>();
        public static readonly List<Job> Jobs = new List<Job>();
        public static readonly List<object> ConfigRequests = new List<object>();
        public static readonly List<object> PrinterLists = new List<object>();
        public static readonly List<object> Activations = new List<object>();
        public static readonly List<object> CheckIns = new List<object>();

        /// <summary>
        /// Each agent's latest hub connection, by its UId.
        /// </summary>
        public static readonly Dictionary<Guid, string> Connections = new Dictionary<Guid, string>();
    }

    [HubName("PrintHub")]
    public class PrintHub : Hub
    {
        public void activate3(Guid uid, string agentName, string siteName)
        {
            lock (Server.Sync)
            {
                Server.Connections[uid] = Context.ConnectionId;
                Server.Activations.Add(new { UId = uid, AgentName = agentName, SiteName = siteName, Context.ConnectionId, Time = DateTime.UtcNow });
            }
            Console.WriteLine("activate3 " + uid + " " + agentName + " - " + siteName);
        }

        /// <summary>
        /// Answers with the time the agent sent, after CheckInDelayMs: the agent reads its lag from it.
        /// The answer is out before the call returns, as the agent expects: over serverSentEvents the
        /// call's result is written straight to the agent while the answer goes through the message bus,
        /// so the call waits a little longer for the answer to be delivered first.
        /// </summary>
        public async Task checkin3(Guid uid, DateTime time)
        {
            int delay;
            lock (Server.Sync)
            {
                Server.CheckIns.Add(new { UId = uid, Time = time });
                delay = Server.CheckInDelayMs;
            }
            await Task.Delay(delay);
            await Clients.Caller.ReverseCheckIn(time);
            await Task.Delay(250);
        }
    }
}
