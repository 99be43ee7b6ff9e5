// Stands in for AndroidX.Core (ContextCompat, ActivityCompat: permissions are checked against the device's granted
// set; a request the app does not yet hold waits for the host's answer (Device.AnswerPermission); ResourcesCompat
// (a font is a typeface of the font resource's name); ViewCompat.SetTranslationZ).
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

namespace AndroidX.Core.Content.Resources
{
    public sealed class ResourcesCompat : Java.Lang.Object
    {
        /// <summary>The typeface named after the font resource (Resources/font/&lt;name&gt;.ttf).</summary>
        public static Android.Graphics.Typeface GetFont(Context context, int id)
        {
            var table = AndroidHost.Device.Require().ResourceTable;
            if (table.KindOf(id) != "font") throw new Android.Content.Res.Resources.NotFoundException("Font resource ID #0x" + id.ToString("x"));
            return Android.Graphics.Typeface.Create(table.NameOf(id), Android.Graphics.TypefaceStyle.Normal);
        }
    }
}

namespace AndroidX.Core.View
{
    public sealed class ViewCompat : Java.Lang.Object
    {
        public static void SetTranslationZ(Android.Views.View view, float translationZ) => view.TranslationZ = translationZ;
    }
}
