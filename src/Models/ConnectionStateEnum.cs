namespace PELDERIX.PrintAgent3.Models
{
    /// <summary>
    /// The hub connection's state, with the values of SignalR's ConnectionState.
    /// </summary>
    public enum ConnectionStateEnum
    {
        Connecting = 0,
        Connected = 1,
        Reconnecting = 2,
        Disconnected = 3
    }
}
