/*
 * Solution builder that queries the solutions/sfs path of its environment.
 */
namespace VellaTia.Builders
{
    public class SfsBuilder : SolutionBuilder
    {
        public SfsBuilder() : base("sfs") { }
    }
}
