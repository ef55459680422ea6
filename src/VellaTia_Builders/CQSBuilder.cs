/*
 * Solution builder that queries the solutions/CQS path of its environment.
 */
namespace VellaTia.Builders
{
    public class CQSBuilder : SolutionBuilder
    {
        public CQSBuilder() : base("CQS") { }
    }
}
