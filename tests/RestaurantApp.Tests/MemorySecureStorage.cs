/*
 * Holds the key store in a plain dictionary that tests can read or seed, and turns off parallel
 * runs because tests change process-wide state such as TZ and the culture.
 */
using System.Collections.Generic;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RestaurantApp.Tests
{
    /// <summary>
    /// The host's key store for the tests, kept in memory.
    /// </summary>
    public class MemorySecureStorage : SecureStorage
    {
        public readonly Dictionary<string, string> Values = new Dictionary<string, string>();

        public override string GetKey(string key)
        {
            // A missing key gives null instead of throwing.
            return Values.TryGetValue(key, out var value) ? value : null;
        }

        public override bool SetKey(string key, string value)
        {
            Values[key] = value;
            return true;
        }

        public override bool DeleteKey(string key)
        {
            // False when the key was absent.
            return Values.Remove(key);
        }
    }
}
