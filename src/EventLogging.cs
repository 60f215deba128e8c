/*
 * Collects status messages in one process-wide store. Each Write echoes the text to the console
 * and to Logger, queues it with a local timestamp, and then raises OnEventLogNewMessageReceived
 * with the newest entries, so every new message also pushes a fresh list to subscribers.
 */
using PELDERIX.PrintAgent3.Models;
using PELDERIX.PrintAgent3.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.Concurrent;

namespace PELDERIX.ServerConnection
{
    public class EventLogging
    {
        /// <summary>
        /// Shared by all callers. Entries are only ever added, and readers get copies through
        /// Events.
        /// </summary>
        private static ConcurrentQueue<EventMessage> _events = new ConcurrentQueue<EventMessage>();

        /// <summary>
        /// Write an event to the concurrent queue
        /// </summary>
        /// <param name="message"></param>
        public static void Write(string message)
        {
            //System event log
            Console.WriteLine(message);
            Logger.Information(message);

            //Service
            _events.Enqueue(new EventMessage() { EventDT = DateTime.Now, Message = message });

            //UI event message recieved event handler
            EventLogNewMessageReceived(Events);
        }

        public static List<EventMessage> Events
        {
            get
            {
                // Returns a snapshot sorted by EventDT with the newest first, capped at 200. After
                // 250 writes, the list holds the latest 200.
                return _events.OrderByDescending(p=> p.EventDT).Take(200).ToList<EventMessage>();
            }
        }

        public static event EventLogNewMessageReceivedHandler OnEventLogNewMessageReceived;
        private static void EventLogNewMessageReceived(List<EventMessage> list)
        {
            // With no subscriber attached, the list is built but nothing is raised.
            if (OnEventLogNewMessageReceived != null)
                OnEventLogNewMessageReceived(list);
        }
    }
}
