/*
 * Static helpers for a MAUI app on Android: resource lookup across the application's merged
 * dictionaries, Shell navigation, theme switching, density-based pixel conversion, and app store
 * and email launches handed to platform helpers. Resource lookups read a cached copy of the merged
 * dictionary list, and SetTheme swaps the theme dictionary and clears that cache so the next
 * lookup rebuilds it.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Graphics.Platform;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Platform = Microsoft.Maui.ApplicationModel.Platform;

namespace MAUIUtils
{
    public static class MAUIUtils
    {
        private static ResourceDictionary CurrentTheme { get; set; }

        /// <summary>
        /// Snapshot of the merged dictionaries taken on first access, refreshed only after SetTheme
        /// clears it.
        /// </summary>
        private static List<ResourceDictionary> _MergedDictionaries { get; set; }
        public static List<ResourceDictionary> MergedDictionaries
        {
            get
            {
                if (_MergedDictionaries == null)
                {
                    _MergedDictionaries = Application.Current.Resources.MergedDictionaries.ToList();
                }
                return _MergedDictionaries;
            }
        }

        /// <summary>
        /// Returns the first key match in list order. A value of another type that is an
        /// OnPlatform&lt;T&gt; yields its Android entry converted to T, any other type is skipped,
        /// and no match gives default(T).
        /// </summary>
        public static T GetResource<T>(string resourceKey)
        {
            foreach (ResourceDictionary dictionary in MergedDictionaries)
            {
                if (dictionary.TryGetValue(resourceKey, out object rawResource))
                {
                    if (rawResource is T) // No need for conversion
                    {
                        return (T)rawResource;
                    }
                    else // Conversion needed
                    {
                        if (rawResource is OnPlatform<T> onPlatformResource)
                        {
                            // An entry is chosen when any of its platform names equals Android,
                            // and with none default(T) is returned at once without searching later
                            // dictionaries.
                            On onPlatform = onPlatformResource.Platforms?.FirstOrDefault(onPlatform => onPlatform.Platform?.FirstOrDefault(platform => platform == "Android") != null);
                            return onPlatform == null ? default(T) : (T)Convert.ChangeType(onPlatform.Value, typeof(T));
                        }
                    }
                }
            }
            return default(T);
        }

        public static async Task NavigateToPage(string pageName, IDictionary<string, object> parameters = null, bool clearStack = false, bool animate = true)
        {
            if (clearStack)
            {
                // Pops without animation until only the root page remains, before the new route is
                // applied.
                while (Shell.Current.Navigation.NavigationStack.Count > 1)
                {
                    await Shell.Current.Navigation.PopAsync(false);
                }
            }

            if (parameters != null)
            {
                await Shell.Current.GoToAsync(pageName, animate, parameters);
            }
            else
            {
                await Shell.Current.GoToAsync(pageName, animate);
            }
        }

        public static async Task GoBack(int count = 1, bool animate = true)
        {
            if (count <= 0)
            {
                count = 1;
            }

            // Builds one .. segment per level, so a count of 3 gives ../../.. and zero or negative
            // counts go back one page.
            string route = "..";
            while (count-- > 1)
            {
                route += "/..";
            }

            await NavigateToPage(route, null, false, animate);
        }

        public static void SetTheme(ResourceDictionary theme)
        {
            if (Application.Current.Resources.MergedDictionaries == null)
            {
                return;
            }

            // Removing the previous theme first keeps a single theme dictionary in the application
            // resources.
            if (CurrentTheme != null)
            {
                Application.Current.Resources.MergedDictionaries.Remove(CurrentTheme);
            }

            CurrentTheme = theme;
            Application.Current.Resources.MergedDictionaries.Add(CurrentTheme);

            // Clears the cache so GetResource sees the new theme on its next call.
            _MergedDictionaries = null;
        }

        public static double GetPixels(double dps)
        {
            // For example, 10 dp at density 2.75 gives 27.5 pixels.
            return dps * DeviceDisplay.Current.MainDisplayInfo.Density;
        }


        public static void RedirectToAppStore()
        {
            Platforms.Utils.DroidUtils.RedirectToAppStore(Platform.CurrentActivity);
        }


        public static void OpenEmailComposer(IEnumerable<string> emailRecipients, string subject = null, string body = null)
        {
            Platforms.Utils.DroidUtils.OpenEmailComposer(Platform.CurrentActivity, emailRecipients, subject, body);
        }
    }
}
