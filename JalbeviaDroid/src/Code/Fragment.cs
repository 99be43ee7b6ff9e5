/*
 * Base fragment that reaches its host through the Activity property and forwards navigation,
 * return and loading-overlay calls to it. It passes itself as requester, so a cleared back stack
 * stops at its own entry. Unlike the activity's overloads, navigation here defaults to the Slide
 * transition. It also wraps UI-thread and background execution, reports screen views to Firebase
 * Analytics on resume, and sets view elevation during slide animations so the incoming fragment
 * draws on top.
 */
using System;
using System.Collections.Generic;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Views.Animations;
using Android.Widget;
using AndroidX.Core.View;
using AndroidX.Fragment.App;
using Firebase.Analytics;
using WinRestBooking.Unified;
using Jalbevia.Droid.Code;
using Jalbevia.Droid.Code.Authentication;
using Jalbevia.Droid.Code.Card;
using Jalbevia.Droid.Code.Home;
using Jalbevia.Droid.Code.Notifications;
using Jalbevia.Droid.Code.Profile;
using Jalbevia.Droid.Code.Restaurants;
using static Jalbevia.Droid.Code.Activity;

namespace Jalbevia.Droid.Code
{
    public class Fragment : AndroidX.Fragment.App.Fragment
    {
        #region Properties

        private FirebaseAnalytics _firebaseAnalytics;

        /// <summary>
        /// Null when the fragment is detached or the host is not a Jalbevia Activity.
        /// </summary>
        public Activity Activity
        {
            get
            {
                return base.Activity as Activity;
            }
        }

        /// <summary>
        /// Fetched once per fragment from the host activity, so first use must happen while
        /// attached.
        /// </summary>
        private FirebaseAnalytics FirebaseAnalytics
        {
            get
            {
                if (_firebaseAnalytics == null)
                {
                    _firebaseAnalytics = FirebaseAnalytics.GetInstance(Activity);
                }
                return _firebaseAnalytics;
            }
        }

        #endregion

        #region Methods

        public bool RequestNavigationTo(Fragment fragment, int containerId = Resource.Id.fragmentContainer, bool replace = true, TransitionAnimations transitionAnimation = TransitionAnimations.Slide, bool clearStack = false)
        {
            return Activity.RequestNavigationTo(this, fragment, containerId, replace, transitionAnimation, clearStack);
        }

        public void RequestReturnNavigation(bool forceReturn = false)
        {
            Activity?.RequestReturnNavigation(forceReturn);
        }

        /// <summary>
        /// Nothing is queued when detached. When it runs, the action is skipped if the context or
        /// view has gone in the meantime.
        /// </summary>
        public void RunOnUIThread(Action action)
        {
            Activity?.RunOnUiThread(() =>
            {
                if (Context == null || View == null)
                {
                    return;
                }

                action?.Invoke();
            });
        }

        public void RunInBackground(Action action, bool delayedWithAnimation = false)
        {
            if (action == null)
            {
                return;
            }

            // AsyncTask.Execute queues the work on AsyncTask's default serial executor, so tasks
            // run one after another. The optional delay blocks that thread for the transition
            // duration, so work starts after the fragment animation.
            AsyncTask.Execute(new Java.Lang.Runnable(() =>
            {
                if (delayedWithAnimation)
                {
                    System.Threading.Tasks.Task.Delay(Resources.GetInteger(Resource.Integer.anim_fragment_transition_duration)).Wait();
                }

                action?.Invoke();
            }));
        }

        // Loading
        public void ShowLoading()
        {
            Activity?.ShowLoading();
        }

        public void HideLoading()
        {
            Activity?.HideLoading();
        }

        public void UpdateAnalyticsName(string name)
        {
            Logging.Log.WriteLine(System.Diagnostics.TraceLevel.Verbose, $"UpdateAnalyticsName( {name} )", "Fragment->UpdateAnalyticsName");
            // The screen name is used as both name and class override. A view_item event with
            // category "screen" is then logged.
            FirebaseAnalytics.SetCurrentScreen(Activity, name, name);

            Bundle bundle = new Bundle();
            bundle.PutString("item_category", "screen");
            bundle.PutString("item_name", name);
            FirebaseAnalytics.LogEvent("view_item", bundle);
        }

        public override void OnResume()
        {
            base.OnResume();
            Dictionary<Type, string> analyticsNames = new Dictionary<Type, string>()
            {
                // Authentication
                { typeof(AuthenticationPasswordFragment), "Login | Password" },
                { typeof(AuthenticationPhoneNumberFragment), "Login | Número de telemóvel" },

                // Home
                { typeof(HomeFragment), "Home" },

                // Notifications
                { typeof(NotificationsFragment), "Notificações" },

                // Profile
                { typeof(ProfileFragment), "Perfil" },
                { typeof(ProfileDataFragment), "Perfil | Dados pessoais" },
                { typeof(ProfilePromotionFragment), "Perfil | Promoções" },
                { typeof(ProfileTutorialFragment), "Perfil | Tutorial" },

                // Restaurants
                { typeof(RestaurantsFragment), "Marcas | Listagem" },
                { typeof(RestaurantConceptFragment), "Marcas | Conceito" },
            };

            // Lookup uses the exact runtime type, so unmapped types and subclasses log nothing.
            // For example, ProfileFragment logs "Perfil".
            if (analyticsNames.ContainsKey(GetType()))
            {
                UpdateAnalyticsName(analyticsNames[GetType()]);
            }
        }

        public override void OnStop()
        {
            base.OnStop();
            HideLoading();
        }

        public override Android.Views.Animations.Animation OnCreateAnimation(int transit, bool enter, int nextAnim)
        {
            // nextAnim is the resource passed to SetCustomAnimations. Slide-ins get translation Z
            // 1 to draw above slide-outs at 0, while fades and no animation leave Z unchanged.
            switch (nextAnim)
            {
                case Resource.Animator.slide_in_right:
                case Resource.Animator.slide_in_left:
                    ViewCompat.SetTranslationZ(View, 1);
                    break;
                case Resource.Animator.slide_out_right:
                case Resource.Animator.slide_out_left:
                    ViewCompat.SetTranslationZ(View, 0);
                    break;
            }

            return base.OnCreateAnimation(transit, enter, nextAnim);
        }

        #endregion
    }
}
