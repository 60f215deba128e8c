/*
 * One timestamped log line, as the service's event log and event feed return them.
 */
using System;

namespace PELDERIX.PrintAgent3.Models
{
    public class EventMessage
    {
        public DateTime EventDT { get; set; }
        public string Message { get; set; }
    }
}
