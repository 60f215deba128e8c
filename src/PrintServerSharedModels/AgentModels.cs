using System;

namespace PrintServerSharedModels
{
    /// <summary>
    /// The agent's config as the print server keeps it.
    /// </summary>
    public class PrintAgentV3
    {
        public Guid UId { get; set; }
        public string AgentName { get; set; }
        public string SiteName { get; set; }
        /// <summary>
        /// "Ready" runs the fallback print loop; "Deactivated" sends no printer list.
        /// </summary>
        public string State { get; set; }
        public int FallBackLoopSecs { get; set; }
    }

    public class CurrentConfigResponse
    {
        public string AuthToken { get; set; }
        public PrintAgentV3 Agent { get; set; }
    }

    public class BackendServicePaths
    {
        public string LoggingServer { get; set; }
        public string PrintServer { get; set; }
        public string ShipServer { get; set; }
    }

    public class ConnectionTest
    {
        public bool IsSuccess { get; set; }
        public string Message { get; set; }
        public string Details { get; set; }
    }
}
