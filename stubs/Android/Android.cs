// Stands in for the root Android namespace of .NET for Android (Manifest permission names, framework resource ids),
// Android.Runtime (only the JNI ownership enum that binding constructors name) and the resource designer base class
// `_Microsoft.Android.Resource.Designer.Resource` that an app's generated Resource class derives from.
namespace Android
{
    public static class Manifest
    {
        public static class Permission
        {
            public const string AccessFineLocation = "android.permission.ACCESS_FINE_LOCATION";
            public const string AccessCoarseLocation = "android.permission.ACCESS_COARSE_LOCATION";
        }
    }

    /// <summary>Framework resource ids (fixed values, as the platform's R class has them).</summary>
    public static class Resource
    {
        public static class Attribute
        {
            public const int ProgressBarStyleHorizontal = 0x01010078;
        }

        public static class Id
        {
            public const int Content = 0x01020002;
        }
    }
}

namespace Android.Runtime
{
    public enum JniHandleOwnership
    {
        DoNotTransfer = 0,
        TransferLocalRef = 1,
        TransferGlobalRef = 2,
    }
}

namespace _Microsoft.Android.Resource.Designer
{
    /// <summary>Base of the app's generated Resource class; the host reads the nested id classes by reflection.</summary>
    public class Resource
    {
    }
}
