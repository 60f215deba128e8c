using System;

namespace PELDERIX.PrintAgent3.Logging
{
    public static class ExceptionUtils
    {
        /// <summary>
        /// The message of the innermost exception, which names the real cause of a wrapped failure
        /// (e.g. the socket error under an AggregateException and an HttpRequestException).
        /// </summary>
        public static string GetInnerMostMessage(Exception exception)
        {
            while (exception.InnerException != null)
            {
                exception = exception.InnerException;
            }
            return exception.Message;
        }
    }
}
