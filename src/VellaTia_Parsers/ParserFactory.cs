/*
 * Factory that makes parsers for values of type T, by name.
 */
using VellaTia.Common;

namespace VellaTia.Parsers
{
    public class ParserFactory<T> : Factory<IParser<T>>
    {
    }
}
