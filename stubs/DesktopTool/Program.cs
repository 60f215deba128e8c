/*
 * Stand-in for the desktop tool, another program that isn't here. It calls the service's pipe API
 * as the tool would, over the loopback net.tcp endpoints that the service's App.config adds (Mono
 * can't connect to a named pipe):
 *   DesktopTool <operation> [arguments...]   calls an operation of pa3inbound by name, e.g.
 *                                            `DesktopTool TestProxyCredentials true 127.0.0.1 8931
 *                                            false "" "" ""`, and prints the result as JSON
 *   DesktopTool events [seconds]             on pa3events: prints the EventLog, registers for
 *                                            message and status events, asks for the current
 *                                            status and log, then prints each LogMessageReceived
 *                                            and StatusChanged callback as it comes (until Ctrl+C
 *                                            or the seconds have passed)
 */
using Newtonsoft.Json;
using PELDERIX.PrintAgent3.Models;
using PELDERIX.PrintAgent3.Models.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.Threading;

namespace DesktopToolStandIn
{
    public class Program : INamedPipeServiceInboundCallback, INamedPipeServiceEventsCallback
    {
        static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.Error.WriteLine("usage: DesktopTool <operation> [arguments...] | DesktopTool events [seconds]");
                return 2;
            }

            var binding = new NetTcpBinding(SecurityMode.None);
            if (args[0] == "events")
            {
                var factory = new DuplexChannelFactory<INamedPipeServiceEvents>(new InstanceContext(new Program()), binding, "net.tcp://127.0.0.1:8941/pa3events");
                var events = factory.CreateChannel();
                Print(events.EventLog());
                events.RegisterForMessageEvents();
                events.RegisterForStatusChanged();
                events.MessageReceived();
                Thread.Sleep(args.Length > 1 ? int.Parse(args[1]) * 1000 : Timeout.Infinite);
                ((IClientChannel)events).Abort();
                factory.Abort();
                return 0;
            }

            // Restart and Shutdown end the service before it answers, and under Mono the client
            // only learns that from its timeout.
            if (args[0].Equals("Restart", StringComparison.OrdinalIgnoreCase) || args[0].Equals("Shutdown", StringComparison.OrdinalIgnoreCase))
            {
                binding.SendTimeout = TimeSpan.FromSeconds(5);
            }
            var inboundFactory = new DuplexChannelFactory<INamedPipeServiceInbound>(new InstanceContext(new Program()), binding, "net.tcp://127.0.0.1:8940/pa3inbound");
            var inbound = inboundFactory.CreateChannel();
            try
            {
                var operation = typeof(INamedPipeServiceInbound).GetMethods().Single(m => string.Equals(m.Name, args[0], StringComparison.OrdinalIgnoreCase));
                var parameters = operation.GetParameters();
                if (parameters.Length != args.Length - 1)
                {
                    Console.Error.WriteLine(operation.Name + " takes " + string.Join(", ", parameters.Select(p => p.ParameterType.Name + " " + p.Name)));
                    return 2;
                }
                var values = parameters.Select((p, i) => Convert.ChangeType(args[i + 1], p.ParameterType)).ToArray();
                Print(operation.Invoke(inbound, values));
                return 0;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine((ex.InnerException ?? ex).Message);
                return 1;
            }
            finally
            {
                ((IClientChannel)inbound).Abort();
                inboundFactory.Abort();
            }
        }

        static void Print(object value)
        {
            Console.WriteLine(JsonConvert.SerializeObject(value, Formatting.Indented));
        }

        public void LogMessageReceived(List<EventMessage> list)
        {
            Console.WriteLine("LogMessageReceived: " + list.Count + " messages, newest: " + list.FirstOrDefault()?.Message);
        }

        public void StatusChanged(string status)
        {
            Console.WriteLine("StatusChanged: " + status);
        }
    }
}
