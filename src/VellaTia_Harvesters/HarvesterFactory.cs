/*
 * Factory that makes harvesters by name, the name ignoring case.
 */
using VellaTia.Common;

namespace VellaTia.Harvesters
{
    public class HarvesterFactory : Factory<IHarvester>
    {
    }
}
