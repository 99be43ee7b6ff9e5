using Android.OS;
using Android.Views;
using Android.Widget;

namespace Jalbevia.Droid.Code.Profile
{
    /// <summary>
    /// The tutorial shown on the first use of the app.
    /// </summary>
    public class ProfileTutorialFragment : Fragment
    {
        public ProfileTutorialFragment(bool firstUse)
        {
            FirstUse = firstUse;
        }

        /// <summary>
        /// True when shown at the first start of the app.
        /// </summary>
        public bool FirstUse { get; private set; }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            return new LinearLayout(Context);
        }

        public override void OnViewCreated(View view, Bundle savedInstanceState)
        {
            base.OnViewCreated(view, savedInstanceState);

            var mainActivity = Activity as RootActivity;
            mainActivity.HeaderComponent.SetTitle("Tutorial");
            mainActivity.HeaderComponent.ToggleBackVisibility(false);
            mainActivity.HeaderComponent.ToggleNotificationVisibility(false);
        }
    }
}
