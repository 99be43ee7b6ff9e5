/*
 * Implements the app's key-value secure storage on MAUI secure storage, migrating entries from the
 * legacy Forms store as they are read. Each operation blocks on the async call and turns any
 * exception into a null or false result instead of throwing.
 */
using RestaurantApp;
using Microsoft.Maui.Storage;
using Plugin.Maui.FormsMigration;

namespace MAUIUtils
{
    public class MAUISecureStorage : RestaurantApp.SecureStorage
    {
        public override string GetKey(string key)
        {
            try
            {
                // Values found in the legacy store are copied to the new store, then removed from
                // the old one once copied, so later reads come from the new store.
                string value = Plugin.Maui.FormsMigration.LegacySecureStorage.GetAsync(key).Result;

                // An empty or whitespace legacy value counts as absent, so the read falls through
                // to the new store.
                if (!string.IsNullOrWhiteSpace(value))
                {
                    // The legacy entry is removed only if the write succeeded, so a failed copy
                    // keeps it for the next read, and the value is returned either way.
                    if (SetKey(key, value))
                        Plugin.Maui.FormsMigration.LegacySecureStorage.Remove(key);
                    return value;
                }

                return Microsoft.Maui.Storage.SecureStorage.Default.GetAsync(key).Result;
            }
            catch (System.Exception)
            {
                return null;
            }
        }

        public override bool SetKey(string key, string value)
        {
            try
            {
                Microsoft.Maui.Storage.SecureStorage.Default.SetAsync(key, value).Wait();
                return true;
            }
            catch (System.Exception)
            {
                return false;
            }
        }

        public override bool DeleteKey(string key)
        {
            try
            {
                return Microsoft.Maui.Storage.SecureStorage.Default.Remove(key);
            }
            catch (System.Exception)
            {
                return false;
            }
        }
    }
}
