/*
 * Extension methods on ILog that give the plug-in's log lines a common shape.
 */
using System;
using System.Runtime.CompilerServices;

namespace Resto.Front.Api.ZatcaCashRegSA.Extensions
{
    /// <summary>
    /// Log helpers of the plug-in. StartMethod and FinishMethod take the caller's name when none is
    /// given.
    /// </summary>
    public static class PluginLog
    {
        public static void StartMethod(this ILog log, [CallerMemberName] string methodName = "")
        {
            log.Debug($"{methodName} :: started");
        }

        public static void FinishMethod(this ILog log, [CallerMemberName] string methodName = "")
        {
            log.Debug($"{methodName} :: finished");
        }

        /// <summary>
        /// The data follows a colon only when given: ("Sent", "42") logs "Sent: 42", and ("Sent")
        /// logs "Sent".
        /// </summary>
        public static void DebugInfo(this ILog log, string message, string data = null)
        {
            log.Debug(data == null ? message : $"{message}: {data}");
        }

        /// <summary>
        /// Writes at Warn level, not Debug, whatever the name says.
        /// </summary>
        public static void DebugWarn(this ILog log, string message)
        {
            log.Warn(message);
        }

        /// <summary>
        /// Without an exception, the one-argument Error overload is used, so no exception text is
        /// passed.
        /// </summary>
        public static void DebugError(this ILog log, string message, Exception exception = null)
        {
            if (exception == null)
                log.Error(message);
            else
                log.Error(message, exception);
        }
    }
}
