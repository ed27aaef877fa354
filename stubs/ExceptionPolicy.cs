// Stand-in for Enterprise Library's Exception Handling block, which no registry here serves:
// only the member the service calls, writing the exception to standard error.
using System;

namespace Microsoft.Practices.EnterpriseLibrary.ExceptionHandling
{
    /// <summary>
    /// Handles exceptions by policy name; every policy logs and asks for a rethrow.
    /// </summary>
    public static class ExceptionPolicy
    {
        /// <summary>
        /// Writes a time-stamped line with the policy name and the exception (type, message and
        /// stack) to standard error, and returns true: the default post-handling action,
        /// NotifyRethrow.
        /// </summary>
        public static bool HandleException(Exception exceptionToHandle, string policyName)
        {
            Console.Error.WriteLine("{0:o} [{1}] {2}", DateTime.Now, policyName, exceptionToHandle);
            return true;
        }
    }
}
