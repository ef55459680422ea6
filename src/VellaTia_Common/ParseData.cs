/*
 * Holds a list of name-to-value dictionaries, one for each parsed value set.
 */
using System.Collections.Generic;

namespace VellaTia.Common
{
    /// <summary>
    /// Sets of parsed values, each one name=value set
    /// </summary>
    public class ParseData<T>
    {
        public ParseData()
        {
            Values = new List<Dictionary<string, T>>();
        }

        public List<Dictionary<string, T>> Values { get; private set; }

        /// <summary>
        /// Copies both lists into a new ParseData, first's sets before second's, keeping duplicates
        /// and leaving both inputs' lists unchanged.
        /// </summary>
        public static ParseData<T> Join(ParseData<T> first, ParseData<T> second)
        {
            var joined = new ParseData<T>();
            joined.Values.AddRange(first.Values);
            joined.Values.AddRange(second.Values);
            return joined;
        }
    }
}
