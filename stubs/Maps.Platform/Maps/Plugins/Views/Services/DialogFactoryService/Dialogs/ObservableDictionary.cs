// Stand-in for the plug-in framework's observable dictionary: a dictionary that raises CollectionChanged on
// every add and remove.
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;

namespace Maps.Plugins.Views.Services.DialogFactoryService.Dialogs
{
    public class ObservableDictionary<TKey, TValue> : IEnumerable<KeyValuePair<TKey, TValue>>, INotifyCollectionChanged
    {
        private readonly Dictionary<TKey, TValue> items = new Dictionary<TKey, TValue>();

        public event NotifyCollectionChangedEventHandler CollectionChanged;

        public int Count => items.Count;

        public TValue this[TKey key] => items[key];

        public void Add(TKey key, TValue value)
        {
            items.Add(key, value);
            CollectionChanged?.Invoke(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, new KeyValuePair<TKey, TValue>(key, value)));
        }

        public bool Remove(TKey key)
        {
            if (!items.TryGetValue(key, out TValue value))
            {
                return false;
            }
            items.Remove(key);
            CollectionChanged?.Invoke(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, new KeyValuePair<TKey, TValue>(key, value)));
            return true;
        }

        public bool ContainsKey(TKey key) => items.ContainsKey(key);

        public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator() => items.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();
    }
}
