/*
 * Extension that returns a dictionary's value for a key, or the given default when the key is
 * absent.
 */
using System.Collections.Generic;

namespace Jalbeno.Framework.Extensions
{
    public static class DictionaryExtensions
    {
        public static TValue GetOrDefault<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key, TValue defaultValue)
        {
            TValue value;
            return dictionary.TryGetValue(key, out value) ? value : defaultValue;
        }
    }
}
