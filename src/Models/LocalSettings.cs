using System;

namespace PELDERIX.PrintAgent3.Models
{
    /// <summary>
    /// The agent's local settings file: its identity on the print server and the proxy it connects
    /// through.
    /// </summary>
    public class LocalSettings
    {
        public Guid UId { get; set; }
        public string AgentName { get; set; }
        public bool HasProxy { get; set; }
        public string ProxyServer { get; set; }
        public string ProxyPort { get; set; }
        public bool ProxyUseAuthentication { get; set; }
        public string ProxyUsername { get; set; }
        public string ProxyPassword { get; set; }
        public string ProxyDomain { get; set; }
    }
}
