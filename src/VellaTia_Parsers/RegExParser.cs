using System.Collections.Generic;
using System.Text.RegularExpressions;
using VellaTia.Common;

namespace VellaTia.Parsers
{
    /// <summary>
    /// One value set per match of the regular expression: its first group, else the whole match
    /// </summary>
    public class RegExParser : IParser<string>
    {
        public ParseData<string> ParseValues(string text, MatchData match)
        {
            var parseData = new ParseData<string>();
            foreach (Match m in Regex.Matches(text, match.MatchExpression))
            {
                parseData.Values.Add(new Dictionary<string, string> { { match.Name, m.Groups.Count > 1 ? m.Groups[1].Value : m.Value } });
            }
            return parseData;
        }
    }
}
