/*
 * Looks up a value in an array of "key=value" strings.
 */
using System;


namespace XR.Utility
{
    public static class StringArrayExtenstions
    {

        public static string ValueForKey(this string[] keyValueArray, string key)
        {
            for (var i = 0; i < keyValueArray.Length; i++)
            {
                var nextPair = keyValueArray[i].Split('=');
                // Keys are trimmed and compared ignoring case. "Name = Foo" matches "name" and
                // returns "Foo", and the first matching entry wins; text after a second '=' is
                // dropped. No match gives an empty string.
                if (nextPair[0].Trim().Equals(key, StringComparison.OrdinalIgnoreCase))
                {
                    return nextPair[1].Trim();
                }
            }

            return string.Empty;
        }
    }
}
