/*
 * Solution builder that queries the solutions/Compressor path of its environment.
 */
namespace VellaTia.Builders
{
    public class CompressorBuilder : SolutionBuilder
    {
        public CompressorBuilder() : base("Compressor") { }
    }
}
