using PELDERIX.PrintAgent3.Models;
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.Timers;
using PELDERIX.PrintAgent3.Models.Interfaces;

namespace PELDERIX.ServerConnection
{
    /// <summary>
    /// One shared instance serves every pipe client. Callback is static, so only the last client to
    /// register receives events.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
    public class NamedPipeService : INamedPipeServiceEvents
    {
        public static INamedPipeServiceEventsCallback Callback { get; set; }

        public List<EventMessage> EventLog()
        {
            try
            {
               return EventLogging.Events;
            }
            catch { }

            return new List<EventMessage>();
        }

        public void RegisterForMessageEvents()
        {
            try
            {
                // This replaces any earlier client's callback.
                Callback = OperationContext.Current.GetCallbackChannel<INamedPipeServiceEventsCallback>();
            }
            catch { /*Error setting callback*/ }
        }
        public void MessageReceived()
        {
            // Sends nothing if no client has registered: Callback is null until
            // RegisterForMessageEvents succeeds.
            if (Callback != null)
                Callback.LogMessageReceived(EventLog());
        }

        public void RegisterForStatusChanged()
        {
            // Sends the current connection state to the registered client, if any.
            if (Callback != null)
                Callback.StatusChanged(PrintHubConnection.CurrentConnectionState);
        }
    }
}
