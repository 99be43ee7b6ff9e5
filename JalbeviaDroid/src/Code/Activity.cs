/*
 * Base activity that hosts the app's fragments in a container and sends all forward and back
 * navigation through the support fragment manager's back stack. RequestNavigationTo names each
 * back-stack entry with a hex tick count followed by the fragment's type name, and later calls
 * match those names either to skip a duplicate screen or to pop back to a requesting fragment.
 * FinishOnBackStackCount is the stack depth at or below which going back closes the activity
 * instead of popping, and navigating forward or returning resets it to 1. A global-layout listener
 * compares the content view's size with a first-seen baseline to detect the soft keyboard and
 * raise KeyboardVisibilityChanged. The lifecycle overrides keep CurrentActivity pointing at the
 * started instance and hide the loading overlay on stop.
 */
using System;
using Android.OS;
using Android.Views;
using Android.Views.InputMethods;
using Android.Content;
using AndroidX.AppCompat.App;
using AndroidX.Fragment.App;
using RestaurantApp;
using MAUIUtils.Platforms.Utils;
using WinRestBooking.Unified;

namespace Jalbevia.Droid.Code
{
    public class Activity : AppCompatActivity
    {
        #region Override: Event Handlers

        /// <summary>
        /// Starts false, so the first detected change in layout size raises the event as "shown".
        /// </summary>
        private bool _keyboardVisible = false;

        /// <summary>
        /// OnStart sets this, and OnStop clears it only for the same instance, so other code can
        /// reach the visible activity; it is null when none is started.
        /// </summary>
        public static Activity CurrentActivity { get; set; }

        /// <summary>
        /// Runs on each layout pass of both the decor view and the content child. A zero baseline
        /// is filled from the current size, and after that any difference counts as an open
        /// keyboard. For example, with a 1080x1920 baseline, 1080x1100 gives visible and a return
        /// to 1080x1920 gives hidden.
        /// </summary>
        private void ViewTreeObserverGlobalLayoutEvent(object sender, EventArgs e)
        {
            ViewGroup mainLayout = FindViewById(Android.Resource.Id.Content) as ViewGroup;

            if (MeasuredWidth == 0)
            {
                MeasuredWidth = mainLayout.MeasuredWidth;
            }

            if (MeasuredHeight == 0)
            {
                MeasuredHeight = mainLayout.MeasuredHeight;
            }

            bool visible = false;
            if (MeasuredWidth != mainLayout.MeasuredWidth || MeasuredHeight != mainLayout.MeasuredHeight)
            {
                visible = true;
            }

            KeyboardVisible = visible;
        }

        //##########Fragment#############
        private Android.App.AlertDialog ActiveLoadingDialog { get; set; }
        //##########Fragment#############

        #endregion

        #region Methods

        //##########Fragment#############

        public int FinishOnBackStackCount { get; set; } = 1;


        /// <summary>
        /// Asks for confirmation before closing only when a user is logged in.
        /// </summary>
        private void FinishActivity()
        {
            if (DroidManager.GetInstance().UserLogged)
            {
                DialogUtils.ShowDialog(new DialogUtils.DialogOptions(this)
                {
                    Title = "App Jalbevia",
                    Message = "Desejas sair da aplicação?",
                    NegativeButton = new DialogUtils.DialogOptions.DialogButton("Não"),
                    PositiveButton = new DialogUtils.DialogOptions.DialogButton("Sair", (c, e) => { Finish(); })
                });
            }
            else
            {
                Finish();
            }
        }

        /// <summary>
        /// Passes no requester, so clearStack empties the whole back stack.
        /// </summary>
        public bool RequestNavigationTo(Fragment fragment, int containerId = Resource.Id.fragmentContainer, bool replace = true, TransitionAnimations transitionAnimation = TransitionAnimations.NoAnimation, bool clearStack = false)
        {
            return RequestNavigationTo(null, fragment, containerId, replace, transitionAnimation, clearStack);
        }

        /// <summary>
        /// Places the fragment in the resource container; with onlyIfNew nothing happens when the
        /// top of the back stack already shows a fragment of the same type.
        /// </summary>
        public bool RequestNavigationTo(Fragment fragment, int resource, bool onlyIfNew)
        {
            int count = SupportFragmentManager.BackStackEntryCount;
            // Entry names end in "." plus the type name. For example, a top entry
            // "1a2b3c.HomeFragment" with a new HomeFragment returns false and commits no
            // transaction.
            if (onlyIfNew && fragment != null && count > 0 && SupportFragmentManager.GetBackStackEntryAt(count - 1).Name.EndsWith("." + fragment.GetType().Name))
            {
                return false;
            }

            // This call resolves to the requester-less overload with replace, no animation and no
            // stack clearing.
            return RequestNavigationTo(fragment, resource);
        }

        public bool RequestNavigationTo(Fragment requester, Fragment fragment, int containerId = Resource.Id.fragmentContainer, bool replace = true, TransitionAnimations transitionAnimation = TransitionAnimations.NoAnimation, bool clearStack = false)
        {
            // Reset before the null check, so a raised threshold lasts only until the next
            // navigation attempt.
            FinishOnBackStackCount = 1;
            if (fragment == null)
            {
                return false;
            }

            HideLoading();

            if (clearStack)
            {
                // With a null requester the name stays null, and the loop pops every entry.
                string name = requester?.GetType().Name.ToUpperInvariant();
                while (SupportFragmentManager.BackStackEntryCount > 0)
                {
                    // Case-insensitive substring match. Popping stops at the requester's own
                    // entry, so it stays below the new fragment.
                    if (!string.IsNullOrWhiteSpace(name) && SupportFragmentManager.GetBackStackEntryAt(SupportFragmentManager.BackStackEntryCount - 1).Name.ToUpperInvariant().Contains(name))
                    {
                        break;
                    }

                    try
                    {
                        SupportFragmentManager.PopBackStackImmediate();
                    }
                    catch (Exception e)
                    {
                        Logging.Log.WriteLine(System.Diagnostics.TraceLevel.Error, e.Message, "Activity->RequestNavigationTo");
                        // A failed pop abandons the navigation with the stack already partly
                        // popped.
                        return false;
                    }
                }
            }

            AndroidX.Fragment.App.FragmentTransaction fragmentTransaction = SupportFragmentManager.BeginTransaction();

            // SetCustomAnimations takes enter, exit, pop-enter and pop-exit animations. Fade
            // animates only forward, Slide animates both ways, and SlideOut passes 0 to skip
            // forward animation and animate only the pop. NoAnimation matches no case and sets
            // nothing.
            switch (transitionAnimation)
            {
                case TransitionAnimations.Fade:
                    fragmentTransaction = fragmentTransaction.SetCustomAnimations(Resource.Animator.fade_in, Resource.Animator.fade_out);
                    break;
                case TransitionAnimations.Slide:
                    fragmentTransaction = fragmentTransaction.SetCustomAnimations(Resource.Animator.slide_in_right, Resource.Animator.slide_out_left, Resource.Animator.slide_out_right, Resource.Animator.slide_in_left);
                    break;
                case TransitionAnimations.SlideOut:
                    fragmentTransaction = fragmentTransaction.SetCustomAnimations(0, 0, Resource.Animator.slide_out_right, Resource.Animator.slide_in_left);
                    break;
            }

            if (replace)
            {
                fragmentTransaction = fragmentTransaction.Replace(containerId, fragment);
            }
            else
            {
                fragmentTransaction = fragmentTransaction.Add(containerId, fragment);
            }

            // The tick prefix makes names unique even for repeated fragment types, and the type
            // suffix lets the checks above match by type.
            fragmentTransaction = fragmentTransaction.AddToBackStack($"{DateTime.Now.Ticks.ToString("x")}.{fragment.GetType().Name}");
            // Commit schedules the transaction, so the fragment is attached after this method
            // returns.
            fragmentTransaction.Commit();
            return true;
        }

        /// <summary>
        /// At or below the threshold, popping would empty the container, so the activity closes
        /// instead. forceReturn pops at once without going through OnBackPressed. Otherwise
        /// OnBackPressed runs and repeats the depth check. For example, with a threshold of 1, a
        /// depth of 1 closes and a depth of 3 pops to 2.
        /// </summary>
        public void RequestReturnNavigation(bool forceReturn = false)
        {
            if (SupportFragmentManager.BackStackEntryCount <= FinishOnBackStackCount)
            {
                FinishActivity();
            }
            else if (forceReturn)
            {
                SupportFragmentManager.PopBackStackImmediate();
            }
            else
            {
                OnBackPressed();
            }

            FinishOnBackStackCount = 1;
        }
        //##########Fragment#############


        public bool CloseKeyboard()
        {
            // Returns false when the service or the focused view is missing, or when hiding
            // throws. The error is logged, not rethrown.
            try
            {
                var inputMethodManager = GetSystemService(Context.InputMethodService) as InputMethodManager;
                if (inputMethodManager == null || CurrentFocus == null)
                {
                    return false;
                }

                return inputMethodManager.HideSoftInputFromWindow(CurrentFocus.WindowToken, HideSoftInputFlags.None);
            }
            catch (Exception e)
            {
                Logging.Log.WriteLine(System.Diagnostics.TraceLevel.Error, e.Message, "Activity->CloseKeyboard");
            }

            return false;
        }

        public bool ShowLoading()
        {
            CloseKeyboard();

            // Returns false when the current layout has no rlLoading view.
            View loader = FindViewById(Resource.Id.rlLoading);
            if (loader == null)
            {
                return false;
            }

            loader.Visibility = ViewStates.Visible;
            return true;
        }

        public bool HideLoading()
        {
            View loader = FindViewById(Resource.Id.rlLoading);
            if (loader == null)
            {
                return false;
            }

            loader.Visibility = ViewStates.Gone;
            return true;
        }

        #endregion

        #region Events

        private void KeyboardVisibilityChangedEvent(object sender, KeyboardVisibilityEventArgs e)
        {
        }

        #endregion

        #region Override: Lifecycle

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            // Removing before adding keeps a recreated activity from subscribing the handler
            // twice.
            Window.DecorView.ViewTreeObserver.GlobalLayout -= ViewTreeObserverGlobalLayoutEvent;
            Window.DecorView.ViewTreeObserver.GlobalLayout += ViewTreeObserverGlobalLayoutEvent;
        }

        protected override void OnStart()
        {
            base.OnStart();

            CurrentActivity = this;
            // The content view's first child is the layout set by SetContentView. Its listener
            // feeds the same handler as the decor view's.
            View main_layout = ((FindViewById(Android.Resource.Id.Content) as ViewGroup).GetChildAt(0));
            if (main_layout != null)
            {
                main_layout.ViewTreeObserver.GlobalLayout -= ViewTreeObserverGlobalLayoutEvent;
                main_layout.ViewTreeObserver.GlobalLayout += ViewTreeObserverGlobalLayoutEvent;
            }

            KeyboardVisibilityChanged -= KeyboardVisibilityChangedEvent;
            KeyboardVisibilityChanged += KeyboardVisibilityChangedEvent;
        }

        protected override void OnStop()
        {
            // Android starts the next activity before stopping the previous one, so a newer
            // activity may already hold this slot.
            if (CurrentActivity == this)
            {
                CurrentActivity = null;
            }

            HideLoading();

            base.OnStop();
        }

        public override void OnBackPressed()
        {
            // Pressing back at the last counted entry closes the activity, with confirmation when
            // logged in, instead of leaving the container empty.
            if (SupportFragmentManager.BackStackEntryCount <= FinishOnBackStackCount)
            {
                FinishActivity();
            }
            else
            {
                FinishOnBackStackCount = 1;
                base.OnBackPressed();
            }
        }

        #endregion

        #region Keyboard related stuff

        public event EventHandler<KeyboardVisibilityEventArgs> KeyboardVisibilityChanged;

        /// <summary>
        /// Static, so every instance of this class shares one baseline size.
        /// </summary>
        private static int MeasuredWidth { get; set; }

        private static int MeasuredHeight { get; set; }

        public bool KeyboardVisible
        {
            get
            {
                return _keyboardVisible;
            }

            private set
            {
                if (value == _keyboardVisible)
                {
                    return;
                }

                _keyboardVisible = value;
                var mainLayout = FindViewById(Android.Resource.Id.Content) as ViewGroup;
                // Baseline height minus current height. For example, 1920 - 1100 = 820 while the
                // keyboard is shown and 0 once it hides.
                int suggestedBottomMargin = MeasuredHeight - mainLayout.MeasuredHeight;
                KeyboardVisibilityChanged?.Invoke(this, new KeyboardVisibilityEventArgs(_keyboardVisible, suggestedBottomMargin));
            }
        }

        public class KeyboardVisibilityEventArgs : EventArgs
        {
            public bool IsKeyboardVisible { get; private set; }

            public int SuggestedBottomMargin { get; private set; }

            public KeyboardVisibilityEventArgs(bool isVisible, int suggestedBottomMargin)
            {
                IsKeyboardVisible = isVisible;
                SuggestedBottomMargin = suggestedBottomMargin;
            }
        }

        #endregion

        #region Enums

        public enum TransitionAnimations : int
        {
            NoAnimation = 0,
            Fade = 1,
            Slide = 2,
            SlideOut = 3
        }

        #endregion
    }
}
