/*
 * Runs the tutorial as a pager of CMS pages, loaded once when the view is created. A single button
 * steps forward and becomes the finish button on the last page. UpdateNextView sets the button
 * text from OnLastPage after loading and on every pager scroll. Finishing saves the first use,
 * then either replaces the screen with Home on the first start or returns through
 * RequestReturnNavigation. The nested PagerAdapter builds each page from the item_cms layout and
 * uses the page view itself as the pager's key.
 */
using Android.OS;
using Android.Views;
using Android.Widget;
using RestaurantApp;
using System.Collections.Generic;
using System.Linq;
using WinRestBooking.Unified;

namespace Jalbevia.Droid.Code.Profile
{
    /// <summary>
    /// The tutorial shown on the first use of the app: its content pages in a pager and a button
    /// that moves to the next page and, on the last, finishes. Finishing records the first use,
    /// so later starts open Home.
    /// </summary>
    public class ProfileTutorialFragment : Fragment
    {
        /// <summary>
        /// There is no parameterless constructor, so every instance is created with firstUse set.
        /// </summary>
        public ProfileTutorialFragment(bool firstUse)
        {
            FirstUse = firstUse;
        }

        /// <summary>
        /// True when shown at the first start of the app.
        /// </summary>
        public bool FirstUse { get; private set; }

        #region Properties

        private AndroidX.ViewPager.Widget.ViewPager PagesView => View?.FindViewById<AndroidX.ViewPager.Widget.ViewPager>(Resource.Id.pgrTutorial);
        private Button NextView => View?.FindViewById<Button>(Resource.Id.btTutorialNext);

        /// <summary>
        /// True when there is no adapter yet, or on the last page. Example: with 3 pages, items 0
        /// and 1 are not last and item 2 is, since 2 &gt;= 3 - 1.
        /// </summary>
        private bool OnLastPage => PagesView.Adapter == null || PagesView.CurrentItem >= PagesView.Adapter.Count - 1;

        #endregion

        #region Listeners

        private void SubscribeEvents()
        {
            UnsubscribeEvents();
            NextView.Click += NextViewClickEvent;
            PagesView.ScrollChange += PagesViewScrollChangeEvent;
        }

        private void UnsubscribeEvents()
        {
            NextView.Click -= NextViewClickEvent;
            PagesView.ScrollChange -= PagesViewScrollChangeEvent;
        }

        /// <summary>
        /// Before the last page, a click only moves one page forward. The scroll that follows
        /// updates the button text.
        /// </summary>
        private void NextViewClickEvent(object sender, System.EventArgs e)
        {
            if (!OnLastPage)
            {
                PagesView.CurrentItem++;
                return;
            }

            // Saved before either navigation, so the first use is recorded whichever way the
            // tutorial closes.
            DroidManager.GetInstance().SaveFirstUse();

            if (FirstUse)
            {
                // Home takes the tutorial's place, so going back from it leaves the app.
                Activity.RequestNavigationTo(null, new Home.HomeFragment(), Resource.Id.pagerItemContainer, true, Activity.TransitionAnimations.Fade, true);
            }
            else
            {
                // When the tutorial is opened later, it goes back through RequestReturnNavigation
                // instead of opening Home.
                RequestReturnNavigation();
            }
        }

        private void PagesViewScrollChangeEvent(object sender, View.ScrollChangeEventArgs e)
        {
            UpdateNextView();
        }

        #endregion

        #region Networking

        private void LoadPages()
        {
            // A missing manager or LoyaltyManager gives null pages, which become an empty list
            // below.
            List<Cms> pages = DroidManager.GetInstance()?.LoyaltyManager?.GetCMS(Configurations.TutorialCmsID);

            RunOnUIThread(() =>
            {
                HideLoading();
                // Without pages the button finishes at once.
                PagesView.Adapter = new PagerAdapter(pages ?? new List<Cms>(), Activity);
                UpdateNextView();
            });
        }

        #endregion

        #region ViewBinding

        private void UpdateNextView()
        {
            NextView.Text = OnLastPage ? "Começar" : "Seguinte";
        }

        #endregion

        #region Override

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            return inflater.Inflate(Resource.Layout.fragment_profile_tutorial, container, false);
        }

        public override void OnViewCreated(View view, Bundle savedInstanceState)
        {
            base.OnViewCreated(view, savedInstanceState);

            var mainActivity = Activity as RootActivity;
            mainActivity.HeaderComponent.SetTitle("Tutorial");
            // Back is hidden on the first start, so the tutorial can then be left only through its
            // button.
            mainActivity.HeaderComponent.ToggleBackVisibility(!FirstUse);
            mainActivity.HeaderComponent.ToggleNotificationVisibility(false);

            // Pages load here and not in OnStart, so a restart keeps the pager's pages and
            // position.
            ShowLoading();
            RunInBackground(LoadPages);
        }

        public override void OnStart()
        {
            base.OnStart();
            SubscribeEvents();
        }

        public override void OnStop()
        {
            UnsubscribeEvents();
            base.OnStop();
        }

        #endregion

        #region Pager Adapter

        /// <summary>
        /// Count reads Pages directly, so Pages must not be null; LoadPages always passes a list.
        /// </summary>
        private class PagerAdapter : AndroidX.ViewPager.Widget.PagerAdapter
        {
            private List<Cms> Pages { get; }
            private Activity Context { get; }

            public PagerAdapter(List<Cms> pages, Activity context)
            {
                Pages = pages;
                Context = context;
            }

            public override int Count => Pages.Count;

            /// <summary>
            /// InstantiateItem returns the view itself, so a view matches its key only when they
            /// are the same object.
            /// </summary>
            public override bool IsViewFromObject(View view, Java.Lang.Object @object)
            {
                return view == @object;
            }

            public override Java.Lang.Object InstantiateItem(ViewGroup container, int position)
            {
                Cms page = Pages[position];
                // Inflated without a parent, then added to the container by hand below.
                View viewRoot = Context.LayoutInflater.Inflate(Resource.Layout.item_cms, null);

                MAUIUtils.Platforms.Extensions.ImageViewExtension.LoadImage(imageView: viewRoot.FindViewById<FFImageLoading.Views.ImageViewAsync>(Resource.Id.imgCmsImage),
                                            context: Context,
                                            imagePath: page.Images?.FirstOrDefault()?.Imagem);
                viewRoot.FindViewById<TextView>(Resource.Id.txtCmsTitle).Text = page.Titulo;
                viewRoot.FindViewById<TextView>(Resource.Id.txtCmsText).Text = UnifiedUtils.GetHtmlContent(page.Texto);

                container.AddView(viewRoot);
                return viewRoot;
            }

            /// <summary>
            /// Removes only what InstantiateItem added; a key that is not a View is ignored.
            /// </summary>
            public override void DestroyItem(ViewGroup container, int position, Java.Lang.Object @object)
            {
                if (@object is View view)
                    container.RemoveView(view);
            }
        }

        #endregion
    }
}
