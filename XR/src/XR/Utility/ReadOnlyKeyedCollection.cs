/*
 * Read-only view over a KeyedCollection that adds lookup by key.
 */
using System.Collections.ObjectModel;


namespace XR.Utility
{
    public class ReadOnlyKeyedCollection<TKey, TValue> : ReadOnlyCollection<TValue>
    {
        readonly KeyedCollection<TKey, TValue> _innerCollection;

        /// <summary>
        /// The base class wraps the same collection rather than copying it, so later changes to
        /// innerCollection show through.
        /// </summary>
        public ReadOnlyKeyedCollection(KeyedCollection<TKey, TValue> innerCollection)
            : base(innerCollection)
        {
            _innerCollection = innerCollection;
        }

        public TValue this[TKey key]
        {
            // Delegates to the KeyedCollection indexer, which throws for a missing key.
            get { return _innerCollection[key]; }
        }
    }
}
