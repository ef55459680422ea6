using System;
using IXVEVO.SSF.Common;

namespace VellaTia.Common
{
    public static class Utilities
    {
        public static bool IsNullOrWhiteSpace(string value)
        {
            return value == null || value.Trim().Length == 0;
        }

        /// <summary>
        /// Builds and logs a debug message only when debug logging is on
        /// </summary>
        public static void DebugExpensive(Func<string> message)
        {
            if (DebugLog.IsDebug)
            {
                DebugLog.LogDebugMessage(message(), DebugLog.IndentType.AddOne);
            }
        }
    }
}
