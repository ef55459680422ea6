/*
 * Looks up an item by name; Factory returns null for unknown names.
 */
namespace VellaTia.Common
{
    public interface IFactory<T>
    {
        T Find(string name);
    }
}
