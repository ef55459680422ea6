/*
 * Names a value and the expression that selects it; Matches holds nested MatchData, empty by
 * default.
 */
using System.Collections.Generic;

namespace VellaTia.Common
{
    public class MatchData
    {
        public MatchData()
        {
            Matches = new List<MatchData>();
        }

        public string Name { get; set; }

        public string MatchExpression { get; set; }

        public List<MatchData> Matches { get; set; }
    }
}
