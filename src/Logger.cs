using System;
using System.Diagnostics;

namespace LansaTra.AccpacAPI
{
    /// <summary>
    /// Writes the library's errors to the trace listeners.
    /// </summary>
    public static class Logger
    {
        public static void LogError(String message)
        {
            Trace.TraceError(message);
        }
    }
}
