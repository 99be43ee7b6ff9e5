/*
 * Shows a brand's CMS entries as a swipeable pager, with one dot indicator per entry. On each
 * start it subscribes to pager scroll changes, shows a loading state and fetches the entries in
 * the background. LoadContents keeps only entries whose brand id matches, then switches to the UI
 * thread. A null result navigates to the no-internet screen; otherwise ApplyContents builds the
 * adapter, the dots, the header title and the analytics name. Scroll changes recolor the dots
 * whenever the current page index differs from _previousItem. The nested adapter inflates one page
 * per entry, with an image, a brand-colored title and an HTML description.
 */
using Android.Content.Res;
using Android.Graphics;
using Android.OS;
using Android.Views;
using Android.Widget;
using AndroidX.Core.Content.Resources;
using AndroidX.ViewPager.Widget;
using RestaurantApp;
using System;
using System.Collections.Generic;
using System.Linq;
using Jalbevia.Droid.Code;
using WinRestBooking;
using WinRestBooking.Unified;
using Activity = Jalbevia.Droid.Code.Activity;

namespace Jalbevia.Droid
{
    public class RestaurantConceptFragment : Fragment
    {

        #region Privates

        /// <summary>
        /// Static, so it is shared by every instance: it is true only for the first OnStart in the
        /// process, is passed to RunInBackground and is then cleared.
        /// </summary>
        private static bool FirstTimeOpening { get; set; } = true;

        #endregion


        #region Inner Methods

        /// <summary>
        /// Resolved from the fragment's View on each access, so these are null until the view
        /// exists.
        /// </summary>
        private AndroidX.ViewPager.Widget.ViewPager ConceptsView => View?.FindViewById<AndroidX.ViewPager.Widget.ViewPager>(Resource.Id.pgrConcepts);
        private LinearLayout ConceptsPagerView => View?.FindViewById<LinearLayout>(Resource.Id.lytConceptsPager);
        private int CmsID { get; set; }
        private BrandL Brand { get; }
        private IEnumerable<Cms> Contents { get; set; }
        private string CmsGroupName { get; set; }

        #region Events
        /// <summary>
        /// Page index last seen by the scroll handler. ApplyContents resets it to 0 because a new
        /// adapter starts on the first page.
        /// </summary>
        private int _previousItem = 0;

        private void SubscribeEvents()
        {
            // Always make sure we are not adding next subscription
            UnsubscribeEvents();

            ConceptsView.ScrollChange += ContentsViewScrollChangeEvents;
        }

        private void UnsubscribeEvents()
        {
            // Called from OnStop and before every subscribe, so at most one handler stays
            // attached.
            ConceptsView.ScrollChange -= ContentsViewScrollChangeEvents;
        }
        #endregion

        #region Networking

        private void LoadContents()
        {
            // A null anywhere in this chain leaves concepts null, which is treated as a failed
            // load. The Where filter is deferred, so it runs later when ApplyContents enumerates
            // the result on the UI thread.
            IEnumerable<Cms> concepts = DroidManager.GetInstance()?.LoyaltyManager?.GetCMS(CmsID)?.Where(query => query?.MarcaId == Brand?.Id);
            // View changes and navigation must happen on the UI thread, so the result is handed
            // over here.
            RunOnUIThread(() =>
            {
                HideLoading();

                // Null means the load failed. An empty result still reaches ApplyContents, which
                // shows an unavailable dialog instead.
                if (concepts == null)
                {
                    RequestNavigationTo(new NoInternetFragment(), Resource.Id.lytContainer, true, Activity.TransitionAnimations.SlideOut);
                    return;
                }

                ApplyContents(concepts);
            });
        }
        #endregion

        #region ViewBinding
        /// <summary>
        /// Apply unified structured content to the pager's view.
        /// </summary>
        private void ApplyContents(IEnumerable<Cms> contents)
        {
            // Validate argument
            Contents = contents ?? Enumerable.Empty<Cms>();

            // Create and assign adapter responsible for pages
            ConceptsView.Adapter = new PagerAdapter(Contents, Brand, Activity);
            _previousItem = 0;

            // Force full load so we can animate
            ConceptsView.OffscreenPageLimit = 2;

            // Create and assign indicators
            // First we need to remove them
            ConceptsPagerView.RemoveAllViews();

            // The 8 units are converted to pixels. Each dot is a square of that size with
            // half-size margins on both sides, so with 8 px each dot takes 4 + 8 + 4 = 16 px of
            // width.
            int pixelSize = (int)MAUIUtils.Platforms.Utils.ScreenUtils.GetPixels(8);
            int sizeHalf = pixelSize / 2;

            // Adding images
            for (int i = 0; i < Contents.Count(); i++)
            {

                ImageView imageView = new ImageView(ConceptsPagerView.Context);
                imageView.SetImageResource(Resource.Drawable.page_dot);

                LinearLayout.LayoutParams @params = new LinearLayout.LayoutParams(pixelSize, pixelSize);

                @params.LeftMargin = sizeHalf;
                @params.RightMargin = sizeHalf;

                imageView.LayoutParameters = @params;

                ConceptsPagerView.AddView(imageView);
            }

            // Colors the dots once so the first page's dot starts out highlighted before any
            // scroll happens.
            UpdatePager();

            // Update title and analytics
            CmsGroupName = contents.FirstOrDefault()?.ParentName;
            ((this.Activity as RootActivity).HeaderComponent).SetTitle(CmsGroupName + " " + Brand.Nome);
            UpdateAnalyticsName("Marcas | " + CmsGroupName + " " + Brand?.Nome);

            // Handle empty contents
            if (!Contents.Any())
                MAUIUtils.Platforms.Utils.DialogUtils.ShowDialog(this.Activity, "Indisponível", "Não foi possível carregar os conteúdos de momento.");
        }

        private void UpdatePager()
        {
            // The current page's dot uses currentColor, and every other dot uses idleColor.
            Color idleColor = Color.ParseColor("#FFE0E0E0");
            Color currentColor = Color.ParseColor("#FF7F7F7F");

            for (int i = 0; i < ConceptsPagerView.ChildCount; i++)
            {
                ImageView imageView = ConceptsPagerView.GetChildAt(i) as ImageView;
                // Dot i matches page i, because ApplyContents adds exactly one dot per entry in
                // order.
                Color materialColor = i == ConceptsView.CurrentItem ? currentColor : idleColor;

                // Mutate gives this dot its own drawable state, so the tint does not spread to
                // other dots loaded from the same resource.
                imageView.Drawable.Mutate().SetColorFilter(new PorterDuffColorFilter(materialColor, PorterDuff.Mode.SrcIn));
            }
        }

        #endregion
        #region Event Methods

        private void ContentsViewScrollChangeEvents(object sender, View.ScrollChangeEventArgs e)
        {
            // ScrollChange fires repeatedly while a page moves, so the dots are recolored only
            // when the page index actually changes.
            if (ConceptsView.CurrentItem == _previousItem)
                return;

            _previousItem = ConceptsView.CurrentItem;
            UpdatePager();
        }
        #endregion

        #endregion


        #region Overriden

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            // attachToRoot is false because the fragment system attaches the returned view to the
            // container itself.
            return inflater.Inflate(Resource.Layout.restaurant_concept_layout, container, false);
        }

        public override void OnViewCreated(View view, Bundle savedInstanceState)
        {
            base.OnViewCreated(view, savedInstanceState);

            // The hosting activity is expected to be a RootActivity that provides the header and
            // footer components.
            RootActivity root = this.Activity as RootActivity;

            root.HeaderComponent.ToggleBackVisibility(true);
            root.HeaderComponent.ToggleNotificationVisibility(false);
            root.FooterComponent.SetNavigationItem(FooterComponent.NavigationItems.Restaurants);
        }

        public override void OnResume()
        {
            base.OnResume();
            // CmsGroupName is set only after contents are applied, so on a resume before loading
            // finishes this is skipped and ApplyContents reports the name instead.
            if (!string.IsNullOrWhiteSpace(CmsGroupName))
                UpdateAnalyticsName("Marcas | " + CmsGroupName + " " + Brand?.Nome);
        }

        public override void OnStart()
        {
            base.OnStart();
            SubscribeEvents();

            // The loading state stays visible until LoadContents hides it on the UI thread. Every
            // start triggers a fresh load.
            ShowLoading();
            RunInBackground(LoadContents, FirstTimeOpening);
            FirstTimeOpening = false;
        }

        public override void OnStop()
        {
            // The scroll handler is detached before the base stop runs, pairing with the
            // subscription made in OnStart.
            UnsubscribeEvents();
            base.OnStop();
        }

        #endregion


        #region Pager Adapter

        private class PagerAdapter : AndroidX.ViewPager.Widget.PagerAdapter
        {

            #region Inner Methods

            private IEnumerable<Cms> Concepts { get; }
            private BrandL Brand { get; }
            private Activity Context { get; }

            #endregion


            #region Overriden

            /// <summary>
            /// Each read enumerates Concepts again.
            /// </summary>
            public override int Count => Concepts.Count();

            public override bool IsViewFromObject(View view, Java.Lang.Object @object)
            {
                // InstantiateItem returns the page view itself as the key, so a reference
                // comparison identifies it.
                return view == @object;
            }

            // Responsible for creating the layout for page
            public override Java.Lang.Object InstantiateItem(ViewGroup container, int position)
            {
                // ElementAt walks the sequence from its start to reach position.
                Cms current = Concepts.ElementAt(position);

                // Inflated without a parent, then added to the container explicitly below, as
                // ViewPager requires.
                View viewRoot = Context.LayoutInflater.Inflate(Resource.Layout.restaurant_concept_page_layout, null);

                var image = viewRoot.FindViewById<FFImageLoading.Views.ImageViewAsync>(Resource.Id.imgImage);
                var title = viewRoot.FindViewById<TextView>(Resource.Id.txtTitle);
                var description = viewRoot.FindViewById<TextView>(Resource.Id.txtDescription);

                MAUIUtils.Platforms.Extensions.ImageViewExtension.LoadImage(imageView: image,
                                            context: Context,
                                            imagePath: current.Images.FirstOrDefault()?.Imagem,
                                            imageScale: "c_fill",
                                            detectCollisions: true,
                                            onSuccessCallback: null);

                // Brand.Cor must be a color string that Color.ParseColor accepts, otherwise
                // parsing throws.
                title.SetTextColor(Color.ParseColor(Brand.Cor));
                title.Text = current.Titulo;

                // The entry's text is converted from HTML before being shown.
                description.Text = UnifiedUtils.GetHtmlContent(current.Texto);

                container.AddView(viewRoot);
                return viewRoot;
            }

            public override void DestroyItem(ViewGroup container, int position, Java.Lang.Object @object)
            {
                // Removes the view that InstantiateItem added, which is also the key object for
                // that page.
                if (@object is View view)
                    container.RemoveView(view);
            }
            #endregion


            #region Constructors

            public PagerAdapter(IEnumerable<Cms> concepts, BrandL brand, Activity context)
            {
                this.Concepts = concepts;
                this.Brand = brand;
                this.Context = context;
            }


            #endregion
        }

        #endregion


        #region Constructors

        /// <summary>
        /// Only stores the brand and CMS id. The content is fetched later, in OnStart.
        /// </summary>
        public RestaurantConceptFragment(BrandL brand, int cmsID)
        {
            this.Brand = brand;
            this.CmsID = cmsID;
        }

        #endregion
    }
}
