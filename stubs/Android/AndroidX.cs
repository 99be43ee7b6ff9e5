// Stands in for AndroidX.Core (ContextCompat, ActivityCompat): permissions are checked against the device's granted
// set; a request the app does not yet hold waits for the host's answer (Device.AnswerPermission).
using Android.App;
using Android.Content;
using Android.Content.PM;

namespace AndroidX.Core.Content
{
    public class ContextCompat : Java.Lang.Object
    {
        public static Permission CheckSelfPermission(Context context, string permission)
            => AndroidHost.Device.Require().IsGranted(permission) ? Permission.Granted : Permission.Denied;

        /// <summary>The colour resource as an ARGB int.</summary>
        public static int GetColor(Context context, int id) => context.Resources.GetColor(id).ToArgb();
    }
}

namespace AndroidX.Core.App
{
    public class ActivityCompat : AndroidX.Core.Content.ContextCompat
    {
        /// <summary>Answered at once (on the UI thread) when all are granted; otherwise the host answers.</summary>
        public static void RequestPermissions(Activity activity, string[] permissions, int requestCode)
            => AndroidHost.Device.Require().RequestPermissions(activity, permissions, requestCode);
    }
}
