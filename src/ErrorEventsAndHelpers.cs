/*
 * Delegate signatures for events about the server connection: new event-log messages, printer-list
 * requests with host and username, and print, restart, shutdown and snooze requests.
 */
using PELDERIX.PrintAgent3.Models;
using System.Collections.Generic;

namespace PELDERIX.ServerConnection
{

    public delegate void EventLogNewMessageReceivedHandler(List<EventMessage> list);
    public delegate void PrintRequestHandler();
    public delegate void PrinterListRequestHandler(string host, string username);
    public delegate void RestartRequestHandler();
    public delegate void ServiceUnavailableHandler();
    public delegate void ShutdownRequestHandler();
    public delegate void SnoozeRequestHandler();
    /// <summary>
    /// Also covers service outages and connection state changes, which pass the old state and then
    /// the new one.
    /// </summary>
    public delegate void StatusChangingHandler(ConnectionStateEnum oldState, ConnectionStateEnum newState);
}
