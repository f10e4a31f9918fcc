using System;

namespace Brironix.ERPAnalyser.Core
{
    /// <summary>
    /// Log lines go to standard error, so standard output holds only the report.
    /// </summary>
    public static class Logger
    {
        public static void DebugLogInformation(string message)
        {
            Console.Error.WriteLine("DEBUG " + message);
        }

        public static void LogInformation(string message, Exception ex = null)
        {
            Console.Error.WriteLine("INFO  " + message + ex);
        }
    }
}
