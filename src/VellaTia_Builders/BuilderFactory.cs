/*
 * Factory that makes builders over values of type T, by name.
 */
using VellaTia.Common;

namespace VellaTia.Builders
{
    public class BuilderFactory<T> : Factory<IBuilder<T>>
    {
    }
}
