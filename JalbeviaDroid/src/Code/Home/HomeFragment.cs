/*
 * Fills the home screen with two CMS lists, the home contents and the highlights, loaded off the
 * UI thread on every OnStart. LoadData gathers the contents, the highlights and, only when there
 * are highlights, the brands. ApplyData then rebuilds both containers, taking each row from
 * BuildItem. After a highlight, a button is added only when the link names a content group and the
 * highlight's MarcaId matches a known brand. That button opens RestaurantConceptFragment for the
 * brand and group.
 */
using Android.OS;
using Android.Views;
using Android.Widget;
using RestaurantApp;
using System.Collections.Generic;
using System.Linq;
using WinRestBooking.Unified;

namespace Jalbevia.Droid.Code.Home
{
    /// <summary>
    /// Home screen of the app: the home content pages, then the highlights. A highlight whose link
    /// names a content group opens that group's pages of the highlight's brand.
    /// </summary>
    public class HomeFragment : Fragment
    {
        #region Properties

        private LinearLayout ContentView => View?.FindViewById<LinearLayout>(Resource.Id.homeContentContainer);
        private LinearLayout HighlightsView => View?.FindViewById<LinearLayout>(Resource.Id.homeHighlightsContainer);

        #endregion

        #region Networking

        private void LoadData()
        {
            // A null manager or LoyaltyManager leaves every list null, and ApplyData treats null
            // as empty. Non-null highlights imply a non-null loyalty, which is why the brands call
            // below needs no null check.
            var loyalty = DroidManager.GetInstance()?.LoyaltyManager;
            List<Cms> contents = loyalty?.GetCMS(Configurations.HomeCmsID);
            List<Cms> highlights = loyalty?.GetCMS(Configurations.HighlightsCmsID);
            // The brands give each highlight link the brand whose pages it opens.
            List<BrandL> brands = highlights != null && highlights.Any() ? loyalty.GetSBrands() : null;

            RunOnUIThread(() =>
            {
                HideLoading();
                ApplyData(contents, highlights, brands);
            });
        }

        #endregion

        #region ViewBinding

        /// <summary>
        /// Inflates the shared item_cms row with no parent. The image comes from the content's
        /// first image, and an empty image list gives a null path. Texto passes through
        /// GetHtmlContent before it is shown.
        /// </summary>
        private View BuildItem(Cms content)
        {
            View item = LayoutInflater.Inflate(Resource.Layout.item_cms, null, false);

            MAUIUtils.Platforms.Extensions.ImageViewExtension.LoadImage(imageView: item.FindViewById<FFImageLoading.Views.ImageViewAsync>(Resource.Id.imgCmsImage),
                                        context: Activity,
                                        imagePath: content.Images?.FirstOrDefault()?.Imagem);
            item.FindViewById<TextView>(Resource.Id.txtCmsTitle).Text = content.Titulo;
            item.FindViewById<TextView>(Resource.Id.txtCmsText).Text = UnifiedUtils.GetHtmlContent(content.Texto);

            return item;
        }

        /// <summary>
        /// OnStart loads again on every start, so the rows are cleared before they are built.
        /// </summary>
        private void ApplyData(List<Cms> contents, List<Cms> highlights, List<BrandL> brands)
        {
            ContentView.RemoveAllViews();
            foreach (var content in contents ?? new List<Cms>())
            {
                ContentView.AddView(BuildItem(content));
            }

            HighlightsView.RemoveAllViews();
            foreach (var highlight in highlights ?? new List<Cms>())
            {
                HighlightsView.AddView(BuildItem(highlight));

                // link is declared inside the loop, so each button's click handler keeps its own
                // highlight's brand and group.
                var link = new HighlightLinkButtonModel()
                {
                    CMSLink = highlight.Link,
                    SelectedBrand = brands?.FirstOrDefault(brand => brand.Id == highlight.MarcaId)
                };

                // Only a content-group link of a known brand has a screen to open.
                if (!link.IsCMSgroup || link.SelectedBrand == null)
                {
                    continue;
                }

                // The button takes its text from LinkTextValue and sits directly after its
                // highlight's row.
                Button linkButton = new Button(Context) { Text = link.LinkTextValue };
                linkButton.Click += (sender, e) => RequestNavigationTo(new RestaurantConceptFragment(link.SelectedBrand, link.LinkCMSGrupoValue), Resource.Id.pagerItemContainer);
                HighlightsView.AddView(linkButton);
            }
        }

        #endregion

        #region Override

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            return inflater.Inflate(Resource.Layout.fragment_home, container, false);
        }

        public override void OnViewCreated(View view, Bundle savedInstanceState)
        {
            base.OnViewCreated(view, savedInstanceState);

            var mainActivity = Activity as RootActivity;
            mainActivity.HeaderComponent.SetTitle();
            mainActivity.HeaderComponent.ToggleBackVisibility(false);
            mainActivity.HeaderComponent.ToggleNotificationVisibility(true);
            mainActivity.FooterComponent.SetNavigationItem(FooterComponent.NavigationItems.Home);
        }

        public override void OnStart()
        {
            base.OnStart();

            // The loading indicator shows here and is hidden in LoadData's UI callback, so every
            // start shows it until the lists arrive.
            ShowLoading();
            RunInBackground(LoadData);
        }

        #endregion
    }
}
