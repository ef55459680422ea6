/*
 * One file in a harvester template: its name, source, kind of match and the match data.
 */
namespace VellaTia.Common
{
    public class TemplateFile
    {
        public string FileName { get; set; }

        public string Source { get; set; }

        public string MatchType { get; set; }

        public MatchData Matches { get; set; }
    }
}
