// Stand-in for DebugLog of the maker's logging library IXVEVO.SSF.Common, which this repository
// does not have: only the members FenreLia calls, each writing a line to standard error when IsDebug.
using System;

namespace IXVEVO.SSF.Common
{
    public static class DebugLog
    {
        public enum IndentType { AddOne }

        public static bool IsDebug { get; set; }

        public static void LogDebugMessage(string message, IndentType indent)
        {
            if (IsDebug)
            {
                Console.Error.WriteLine("\t" + message);
            }
        }

        public static void LogWithProductInfo(string entryAssembly, string executingAssembly, string version, bool flag)
        {
            if (IsDebug)
            {
                Console.Error.WriteLine("{0} ({1} {2})", entryAssembly, executingAssembly, version);
            }
        }
    }
}
