namespace PELDERIX.PrintAgent3.Models.SignalR
{
    /// <summary>
    /// The hub's RefreshPrinters push: who asked for the printer list.
    /// </summary>
    public class ShipPush
    {
        public string ShipHost { get; set; }
        public string Username { get; set; }
    }
}
