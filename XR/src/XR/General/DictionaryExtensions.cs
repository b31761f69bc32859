using System.Collections.Generic;

namespace XR.General
{
    public static class DictionaryExtensions
    {
        /// <summary>
        /// Gets the key for a given value in a dictionary
        /// </summary>
        /// <returns>True if the value exists in the dictionary.</returns>
        public static bool TryGetKeyForValue<K, V>(this Dictionary<K, V> dictionary, V value, out K key)
        {
            // ContainsValue lets a missing value return early without the loop. A present value is
            // scanned twice.
            if (dictionary.ContainsValue(value))
            {
                foreach (KeyValuePair<K, V> pair in dictionary)
                {
                    // With duplicate values, the first key met in enumeration order wins, and that
                    // order is not guaranteed.
                    if (EqualityComparer<V>.Default.Equals(pair.Value, value))
                    {
                        key = pair.Key;
                        return true;
                    }
                }
            }
            key = default(K);
            return false;
        }
    }
}
