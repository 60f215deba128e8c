/*
 * Measures how long a named operation takes, from construction until Dispose. At Dispose it writes
 * the elapsed milliseconds to the logger and the event log, so a using block times its body.
 */
using PELDERIX.PrintAgent3.Logging;
using System;
using System.Diagnostics;

namespace PELDERIX.ServerConnection.Helpers
{
    public class ProcessTimer : IDisposable
    {
        private string _process;
        private Stopwatch _sw = new Stopwatch();

        public ProcessTimer(string process)
        {
            _sw.Restart();
            _process = process;
        }
        public long ElapsedMilliseconds => _sw.ElapsedMilliseconds;

        public void Dispose()
        {
            Logger.Information("Timing: {0} :- {1}ms", _process, _sw.ElapsedMilliseconds);
            EventLogging.Write($"Timing: {_process} :- {_sw.ElapsedMilliseconds}ms");
        }
    }
}
