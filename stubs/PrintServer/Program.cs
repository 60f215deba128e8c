/*
 * Stand-in for the print server, which commands the agents and can't be had here. It answers what
 * the agent calls (Remote.cs, PrintHubConnection.cs) with the shared models:
 *   GET  api/negotiate?c=                     the backend paths
 *   GET  api/agent3?token=&agentname=         the agent's config: a new agent for an unknown token
 *   POST api/printers?id=&host=&username=     the agent's printer list (recorded)
 *   GET  api/printjobs                        pending jobs
 *   GET  api/printjobs?id=&labelTypeId=       a job's raw items and items of that label type
 *   POST api/printjobs?id=                    marks the job printed, answers its age in ms
 *   GET  /                                    200, for the agent's connection checks
 *   hub  PrintHub: activate3 (recorded), checkin3 (answers ReverseCheckIn)
 * and control routes for scripts and tests:
 *   POST control/jobs?consignment=&printer=&type=raw|png[&job=ID]   body: the raw text or PNG bytes;
 *        adds a job (or a part to job ID), answers the job's id
 *   POST control/push?method=&message=&shipHost=&username=[&uid=]   pushes a hub message (Print,
 *        RefreshPrinters, Restart, Shutdown, broadcast, configupdate) to all agents or one
 *   POST control/agent?state=&fallbackSecs=&checkinDelayMs=          what the next configs and
 *        check-ins answer
 *   GET  control/log                          everything recorded, as JSON
 * It listens on http://+:PORT/ (PORT the first argument, default 8931), so an agent whose proxy is
 * http://127.0.0.1:PORT reaches it under the print server's own host name.
 */
using Microsoft.AspNet.SignalR;
using Microsoft.AspNet.SignalR.Hubs;
using Microsoft.Owin;
using Microsoft.Owin.Hosting;
using Newtonsoft.Json;
using Owin;
using PELDERIX.PrintAgent3.Models.SignalR;
using PrintServerSharedModels;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace PrintServerStandIn
{
    public class Program
    {
        static void Main(string[] args)
        {
            string url = "http://+:" + (args.Length > 0 ? args[0] : "8931") + "/";
            using (WebApp.Start(url, Configuration))
            {
                Console.WriteLine("Print server stand-in listening on " + url);
                Thread.Sleep(Timeout.Infinite);
            }
        }

        static void Configuration(IAppBuilder app)
        {
            // Mono has already answered a POST without Content-Length (411): drop it here.
            app.Use(async (context, next) =>
            {
                var raw = context.Get<HttpListenerContext>("System.Net.HttpListenerContext");
                if (raw != null && raw.Request.HttpMethod == "POST" && raw.Request.Headers["Content-Length"] == null && raw.Request.Headers["Transfer-Encoding"] == null)
                {
                    return;
                }
                await next();
            });
            app.Map("/api", api => api.Run(Api));
            app.Map("/control", control => control.Run(Control));
            app.MapSignalR();
            app.Run(context => context.Response.WriteAsync("Print server stand-in"));
        }

        static Task Json(IOwinContext context, object value)
        {
            context.Response.ContentType = "application/json";
            return context.Response.WriteAsync(JsonConvert.SerializeObject(value));
        }

        static Task NotFound(IOwinContext context)
        {
            context.Response.StatusCode = 404;
            return context.Response.WriteAsync("Not found");
        }

        /// <summary>
        /// The job with that id, or null. Callers hold the lock on Server.Sync.
        /// </summary>
        static Job FindJob(string id)
        {
            return Server.Jobs.FirstOrDefault(j => j.Id.ToString() == id);
        }

        static object JobSummaries(bool printed)
        {
            return Server.Jobs.Where(j => (j.Printed != null) == printed).Select(j => new { j.Id, j.ConsignmentNo, Parts = j.Items.Count }).ToList();
        }

        static Task Api(IOwinContext context)
        {
            var query = context.Request.Query;
            string route = context.Request.Method + " " + context.Request.Path.Value.Trim('/');
            lock (Server.Sync)
            {
                switch (route)
                {
                    case "GET negotiate":
                        return Json(context, new BackendServicePaths() { LoggingServer = "http://logging.example", PrintServer = "http://ps3.example", ShipServer = "https://ship.example" });

                    case "GET agent3":
                        Guid.TryParse(query["token"], out Guid token);
                        Server.ConfigRequests.Add(new { Token = token, AgentName = query["agentname"] });
                        if (!Server.Agents.TryGetValue(token, out PrintAgentV3 agent))
                        {
                            agent = new PrintAgentV3() { UId = Guid.NewGuid(), AgentName = query["agentname"], SiteName = "Stand-in site" };
                            Server.Agents[agent.UId] = agent;
                        }
                        agent.State = Server.State;
                        agent.FallBackLoopSecs = Server.FallBackLoopSecs;
                        return Json(context, new CurrentConfigResponse() { AuthToken = Guid.NewGuid().ToString("N"), Agent = agent });

                    case "POST printers":
                        var printers = JsonConvert.DeserializeObject<string[]>(new StreamReader(context.Request.Body).ReadToEnd());
                        Server.PrinterLists.Add(new { Id = query["id"], Host = query["host"], Username = query["username"], Printers = printers });
                        return Json(context, true);

                    case "GET printjobs":
                        if (query["id"] == null)
                        {
                            return Json(context, Server.Jobs.Where(j => j.Printed == null).Select(j => new PrintJob() { Id = j.Id, ConsignmentNo = j.ConsignmentNo }));
                        }
                        var job = FindJob(query["id"]);
                        if (job == null)
                        {
                            return NotFound(context);
                        }
                        return Json(context, job.Items.Where(i => i.IsRawDocument || ((int)i.LabelType).ToString() == query["labelTypeId"]));

                    case "POST printjobs":
                        job = FindJob(query["id"]);
                        if (job == null)
                        {
                            return NotFound(context);
                        }
                        job.Printed = job.Printed ?? DateTime.UtcNow;
                        Console.WriteLine("Printed " + job.ConsignmentNo);
                        return Json(context, (int)job.Printed.Value.Subtract(job.Added).TotalMilliseconds);
                }
            }
            return NotFound(context);
        }

        static Task Control(IOwinContext context)
        {
            var query = context.Request.Query;
            string route = context.Request.Method + " " + context.Request.Path.Value.Trim('/');
            switch (route)
            {
                case "POST jobs":
                    var body = new MemoryStream();
                    context.Request.Body.CopyTo(body);
                    var item = new PrintItem() { PrinterPath = query["printer"], LabelType = PrintItem.LabelTypeEnum.PNG6x4 };
                    if (query["type"] == "raw")
                    {
                        item.IsRawDocument = true;
                        item.RawDocument = Encoding.UTF8.GetString(body.ToArray());
                    }
                    else
                    {
                        item.BinaryDocument = body.ToArray();
                    }
                    lock (Server.Sync)
                    {
                        var job = FindJob(query["job"]);
                        if (job == null)
                        {
                            job = new Job() { Id = Server.Jobs.Count + 1, ConsignmentNo = query["consignment"] };
                            Server.Jobs.Add(job);
                        }
                        job.Items.Add(item);
                        return Json(context, job.Id);
                    }

                case "POST push":
                    var hub = GlobalHost.ConnectionManager.GetHubContext<PrintHub>();
                    IClientProxy agents = hub.Clients.All;
                    if (query["uid"] != null)
                    {
                        lock (Server.Sync)
                        {
                            agents = hub.Clients.Client(Server.Connections[Guid.Parse(query["uid"])]);
                        }
                    }
                    object argument = query["method"] == "RefreshPrinters"
                        ? new ShipPush() { ShipHost = query["shipHost"], Username = query["username"] }
                        : (object)(query["message"] ?? "");
                    agents.Invoke(query["method"], argument).Wait();
                    return Json(context, true);

                case "POST agent":
                    lock (Server.Sync)
                    {
                        Server.State = query["state"] ?? Server.State;
                        Server.FallBackLoopSecs = int.Parse(query["fallbackSecs"] ?? Server.FallBackLoopSecs.ToString());
                        Server.CheckInDelayMs = int.Parse(query["checkinDelayMs"] ?? Server.CheckInDelayMs.ToString());
                        return Json(context, true);
                    }

                case "GET log":
                    lock (Server.Sync)
                    {
                        return Json(context, new
                        {
                            Server.Agents,
                            Server.ConfigRequests,
                            Server.PrinterLists,
                            Server.Activations,
                            Server.CheckIns,
                            Printed = JobSummaries(printed: true),
                            Pending = JobSummaries(printed: false),
                        });
                    }
            }
            return NotFound(context);
        }
    }
}
