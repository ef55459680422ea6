using VellaTia.Common;

namespace VellaTia.Parsers
{
    public interface IParser<T>
    {
        /// <summary>
        /// Parses the values that the match selects in the text
        /// </summary>
        ParseData<T> ParseValues(string text, MatchData match);
    }
}
