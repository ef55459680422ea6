using System.Collections.Generic;
using System.Xml;
using VellaTia.Common;

namespace VellaTia.Parsers
{
    /// <summary>
    /// One value set per xml node that the match's XPath expression selects
    /// </summary>
    public class XpathParser : IParser<string>
    {
        public ParseData<string> ParseValues(string text, MatchData match)
        {
            var document = new XmlDocument();
            document.LoadXml(text);
            var parseData = new ParseData<string>();
            foreach (XmlNode node in document.SelectNodes(match.MatchExpression))
            {
                parseData.Values.Add(new Dictionary<string, string> { { match.Name, node.InnerText } });
            }
            return parseData;
        }
    }
}
