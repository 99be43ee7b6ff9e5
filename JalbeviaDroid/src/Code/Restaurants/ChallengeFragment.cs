/*
 * Shows one loyalty challenge given to the constructor: header, description texts, a grid of
 * trophy icons, and two sentences whose numbers are set in a bold font. OnViewCreated lays the
 * trophies out in rows of at most five. The first TargetProgress icons, counted across all rows,
 * use the completed drawable, and the rest are tinted grey. Short rows are centred by weighted
 * spacer views on both sides. OnResume reports an analytics name built from the challenge title.
 */
using Android.Content.Res;
using Android.Graphics;
using Android.Text;
using Android.Views;
using Android.Widget;
using AndroidX.Core.Content.Resources;
using FFImageLoading.Views;
using MAUIUtils.Platforms.Utils;
using System;
using static Jalbevia.Droid.Code.Activity;

namespace Jalbevia.Droid.Code.Restaurants
{
    public class ChallengeFragment : Fragment
    {
        TextView ChallengeShortDescriptionTextView => View?.FindViewById<TextView>(Resource.Id.challengeShortDescriptionTextView);
        TextView ChallengeDescriptionTextView => View?.FindViewById<TextView>(Resource.Id.challengeDescriptionTextView);
        LinearLayout ChallengeTargetsContainerLayout => View?.FindViewById<LinearLayout>(Resource.Id.challengeTargetsContainerLayout);
        TextView ChallengeEarningsTextView => View?.FindViewById<TextView>(Resource.Id.challengeEarningsTextView);
        TextView ChallengeEarningsSublineTextView => View?.FindViewById<TextView>(Resource.Id.challengeEarningsSublineTextView);

        RestaurantApp.LoyaltyChallenge Challenge { get; set; }

        public ChallengeFragment(RestaurantApp.LoyaltyChallenge challenge)
        {
            Challenge = challenge;
        }


        /// <summary>
        /// Width 0 with weight 1 makes every trophy take one of the row's five equal weight units.
        /// </summary>
        ImageView BuildTargetView(bool isCompleted)
        {
            ImageView ret = new(Context);
            ret.SetScaleType(ImageView.ScaleType.FitCenter);

            if (isCompleted)
            {
                ret.SetImageResource(Resource.Drawable.ic_trophy_completed);
            }
            else
            {
                ret.SetImageResource(Resource.Drawable.ic_trophy);

                ret.ImageTintList = ColorStateList.ValueOf(Color.ParseColor("#FFC3C3C3"));
            }

            ret.LayoutParameters = new LinearLayout.LayoutParams(0, (int)ScreenUtils.GetPixels(30)) { Weight = 1f };

            return ret;
        }

        /// <summary>
        /// Pads a short row. With weight w the spacer fills w of the row's five units, so one
        /// spacer on each side centres the icons.
        /// </summary>
        View BuildEmptyTargetView(float weight)
        {
            View filledView = new(Context);
            filledView.LayoutParameters = new LinearLayout.LayoutParams(0, (int)ScreenUtils.GetPixels(30)) { Weight = weight };

            return filledView;
        }



        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Android.OS.Bundle savedInstanceState)
        {
            return inflater.Inflate(Resource.Layout.fragment_challenge, container, false);
        }

        public override void OnViewCreated(View view, Android.OS.Bundle savedInstanceState)
        {
            base.OnViewCreated(view, savedInstanceState);
            var act = Activity as RootActivity;

            act.HeaderComponent.SetTitle(Challenge?.TrophiesTag);
            act.HeaderComponent.ToggleBackVisibility(true);
            act.HeaderComponent.ToggleNotificationVisibility(false);

            act.FooterComponent.SetNavigationItem(FooterComponent.NavigationItems.Restaurants);

            ChallengeShortDescriptionTextView.Text = Challenge?.ShortDescription;
            ChallengeDescriptionTextView.Text = Challenge?.Description;

            // A null challenge gives 0 targets, and the grid is skipped.
            int targetCount = Challenge?.TargetCount ?? 0;
            // Decimal division keeps the fraction for Ceiling, so 12 targets give 12/5 = 2.4,
            // which rounds up to 3 rows.
            int maxTargetRows = (int)Math.Ceiling(targetCount / 5.0m);
            if (targetCount > 0)
            {
                int targetsBuiltCount = 0;
                for (int currentRow = 0; currentRow < maxTargetRows; currentRow++)
                {

                    LinearLayout crtLayout = new(Context);
                    crtLayout.Orientation = Orientation.Horizontal;

                    LinearLayout.LayoutParams crtLayoutLayoutParams = new LinearLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.WrapContent);
                    crtLayoutLayoutParams.Gravity = GravityFlags.CenterHorizontal;

                    // Only rows after the first get a top margin, which separates them without
                    // padding the top.
                    if (currentRow > 0)
                        crtLayoutLayoutParams.SetMargins(0, (int)ScreenUtils.GetPixels(15), 0, 0);

                    crtLayout.LayoutParameters = crtLayoutLayoutParams;


                    // targetCount is reduced after each row, so this is the remaining count. For
                    // 12 targets the rows hold 5, 5 and 2.
                    int rowTargetsCount = Math.Min(5, targetCount);
                    // For a row of 2, (5 − 2) / 2 = 1.5 weight goes on each side, so 1.5 + 2 + 1.5
                    // = 5 units.
                    float emptyViewsWeight = (5 - rowTargetsCount) / 2f;

                    if (rowTargetsCount < 5)
                    {
                        crtLayout.AddView(BuildEmptyTargetView(emptyViewsWeight));
                    }

                    for (int crtTargetColumn = 0; crtTargetColumn < rowTargetsCount; crtTargetColumn++)
                    {
                        // The counter spans rows, so with TargetProgress 7 the whole first row and
                        // the first two icons of the second row are completed. Comparing against a
                        // null int? yields false.
                        var targetView = BuildTargetView(targetsBuiltCount < Challenge?.TargetProgress);
                        crtLayout.AddView(targetView);

                        targetsBuiltCount++;
                    }

                    if (rowTargetsCount < 5)
                    {
                        crtLayout.AddView(BuildEmptyTargetView(emptyViewsWeight));
                    }

                    ChallengeTargetsContainerLayout.AddView(crtLayout);
                    targetCount -= rowTargetsCount;
                }
            }


            var earningsCount = Challenge?.available_vouchers ?? 0;
            int resId;
            // Only exactly 1 picks the singular text, so 0 uses the plural.
            if (earningsCount == 1)
                resId = Resource.String.challenge_earning_text_singular;
            else
                resId = Resource.String.challenge_earning_text_plural;
            // The count is format argument 0 and TrophiesDescription is argument 1.
            var txt = string.Format(Activity.GetString(resId), earningsCount, Challenge?.TrophiesDescription);
            // The bold span covers the first place where the count's digits appear in the
            // formatted text.
            var index = txt.IndexOf(earningsCount.ToString());
            var spannable = new SpannableString(txt);
            spannable.SetSpan(new TypefaceSpan(Typeface.Create(ResourcesCompat.GetFont(Context, Resource.Font.font_bold), TypefaceStyle.Normal)), index, index + earningsCount.ToString().Length, SpanTypes.InclusiveExclusive);

            // With a null description the search is for "", which returns 0. The span then starts
            // at 0 with length 0.
            var descIndex = txt.IndexOf(Challenge?.TrophiesDescription ?? "");
            spannable.SetSpan(new TypefaceSpan(Typeface.Create(ResourcesCompat.GetFont(Context, Resource.Font.font_bold), TypefaceStyle.Normal)), descIndex, descIndex + (Challenge?.TrophiesDescription?.Length ?? 0), SpanTypes.InclusiveExclusive);

            ChallengeEarningsTextView.SetText(spannable, TextView.BufferType.Spannable);


            // earningsCount is reused to hold the completion count.
            earningsCount = Challenge?.NrTimesCompleted ?? 0;
            if (earningsCount == 1)
                resId = Resource.String.challenge_times_completed_singular;
            else
                resId = Resource.String.challenge_times_completed_text_plural;

            var timesCompletedText = string.Format(Activity.GetString(resId), earningsCount);
            var timesCompletedIndex = timesCompletedText.IndexOf(earningsCount.ToString());
            var timesCompletedSpannable = new SpannableString(timesCompletedText);
            timesCompletedSpannable.SetSpan(new TypefaceSpan(Typeface.Create(ResourcesCompat.GetFont(Context, Resource.Font.font_bold), TypefaceStyle.Normal)), timesCompletedIndex, timesCompletedIndex + earningsCount.ToString().Length, SpanTypes.InclusiveExclusive);

            ChallengeEarningsSublineTextView.SetText(timesCompletedSpannable, TextView.BufferType.Spannable);
        }

        public override void OnResume()
        {
            base.OnResume();

            // With a null challenge only the prefix is sent.
            UpdateAnalyticsName("Marcas | " + Challenge?.Title);
        }
    }
}
