/*
 * Solution builder that queries the solutions/OCV path of its environment.
 */
namespace VellaTia.Builders
{
    public class OcvBuilder : SolutionBuilder
    {
        public OcvBuilder() : base("OCV") { }
    }
}
