/*
 * Reports host details for an Android MAUI app, leaving the framework and runtime values null and
 * deriving the version number from the installed package.
 */
using RestaurantApp;
using Microsoft.Maui.ApplicationModel;
using System;
using Intent = Android.Content.Intent;
using Platform = Microsoft.Maui.ApplicationModel.Platform;
using Uri = Android.Net.Uri;

namespace MAUIUtils
{
    public class MAUIAppSystem : HostSystem
    {
        public override int? NETFrameworkRelease => null;
        public override string NETRuntimes => null;
        public override int? AppVersion
        {
            get
            {

                int? version = null;
                // A version name of 1.2.3 becomes 123, while a null name or one that does not
                // parse leaves null.
                if (Int32.TryParse(Platform.AppContext.PackageManager.GetPackageInfo(Platform.AppContext.PackageName, default(Android.Content.PM.PackageInfoFlags))?.VersionName?.Replace(".", ""), out int v))
                {
                    version = v;
                }
                return version;
            }
        }
    }
}
