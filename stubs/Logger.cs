// Stand-in for Enterprise Library's Logging block, which no registry here serves: only the
// member the service calls, writing to standard error.
using System;

namespace Microsoft.Practices.EnterpriseLibrary.Logging
{
    /// <summary>
    /// Writes log entries.
    /// </summary>
    public static class Logger
    {
        /// <summary>
        /// Writes a time-stamped line with the message to standard error.
        /// </summary>
        public static void Write(string message)
        {
            Console.Error.WriteLine("{0:o} {1}", DateTime.Now, message);
        }
    }
}
