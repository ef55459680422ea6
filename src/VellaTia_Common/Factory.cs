using System;
using System.Collections.Generic;

namespace VellaTia.Common
{
    /// <summary>
    /// Makes a new item of the type registered under a name, the name ignoring case
    /// </summary>
    public class Factory<T> : IFactory<T> where T : class
    {
        private readonly Dictionary<string, Func<T>> _items = new Dictionary<string, Func<T>>(StringComparer.OrdinalIgnoreCase);

        public void Register<TItem>(string name) where TItem : T, new()
        {
            _items[name] = () => new TItem();
        }

        public T Find(string name)
        {
            Func<T> create;
            return _items.TryGetValue(name, out create) ? create() : null;
        }
    }
}
