/*
 * Drives one voucher card inside an Android layout. It looks up the card's child views under a
 * given root and fills them in one of three ways: for an issued voucher, for a voucher under
 * construction with its consumption and value, or as a plain message. It can also flip the card
 * between its details and a description text. Each layout method starts from ResetView, which
 * hides every optional part, and then shows and colours only what its case needs. Checking a
 * card's toggle raises VoucherSelected and a static event shared by all live cards, so the others
 * uncheck themselves and dim until Release removes a card from it.
 */
using System;
using Android.Animation;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Runtime;
using Android.Text;
using Android.Text.Style;
using Android.Views;
using Android.Widget;
using AndroidX.Core.Content;
using AndroidX.Core.Content.Resources;
using RestaurantApp;
using Jalbevia.Droid.Code;
using MAUIUtils.Platforms.Extensions;
using WinRestBooking.Unified;

namespace Jalbevia.Droid
{
    /// <summary>
    /// Must be built on a root view that holds every child view checked in the constructor, or
    /// construction throws ArgumentException.
    /// </summary>
    public class VoucherComponent
    {
        /// <summary>
        /// Raised with whatever Voucher holds each time this card's toggle becomes checked,
        /// including when SetVoucher checks it for an active voucher.
        /// </summary>
        public event EventHandler<ClientVoucher> VoucherSelected;
        /// <summary>
        /// Static, so every VoucherComponent subscribes to it until Release. Checking one card
        /// unchecks all the others.
        /// </summary>
        private static event EventHandler VoucherToggled;

        /// <summary>
        /// The idle colour is used for the under-construction layout and for inactive vouchers.
        /// </summary>
        private const string IdleColorHex = "#FF606060";
        /// <summary>
        /// The highlight colour is used for the value of active and challenge vouchers.
        /// </summary>
        private const string HighlightColorHex = "#FF4A834E";
        private const long AnimationDuration = 800L;

        View RootView { get; set; }

        /// <summary>
        /// Each view property runs FindViewById on every access rather than caching the result, so
        /// it returns null whenever the id is absent under RootView.
        /// </summary>
        RelativeLayout VoucherContainerView => RootView?.FindViewById<RelativeLayout>(Resource.Id.VoucherContainerView);
        ImageView VoucherBackgroundView => RootView?.FindViewById<ImageView>(Resource.Id.VoucherBackgroundView);
        TextView VoucherTextView => RootView?.FindViewById<TextView>(Resource.Id.VoucherTextView);
        LinearLayout VoucherConsumptionView => RootView?.FindViewById<LinearLayout>(Resource.Id.VoucherConsumptionView);
        TextView VoucherConsumptionValueView => RootView?.FindViewById<TextView>(Resource.Id.VoucherConsumptionValueView);
        LinearLayout VoucherInfoView => RootView?.FindViewById<LinearLayout>(Resource.Id.VoucherInfoView);
        TextView VoucherInfoTextView => RootView?.FindViewById<TextView>(Resource.Id.VoucherInfoTextView);
        TextView VoucherInfoActiveView => RootView?.FindViewById<TextView>(Resource.Id.VoucherInfoActiveView);
        ImageView VoucherInfoIconView => RootView?.FindViewById<ImageView>(Resource.Id.VoucherInfoIconView);
        LinearLayout VoucherDetailsView => RootView?.FindViewById<LinearLayout>(Resource.Id.VoucherDetailsView);
        FFImageLoading.Views.ImageViewAsync VoucherDetailsChallengeImageView => RootView?.FindViewById<FFImageLoading.Views.ImageViewAsync>(Resource.Id.VoucherDetailsChallengeImageView);
        ImageView VoucherDetailsIconView => RootView?.FindViewById<ImageView>(Resource.Id.VoucherDetailsIconView);
        TextView VoucherDetailsValueView => RootView?.FindViewById<TextView>(Resource.Id.VoucherDetailsValueView);
        TextView VoucherDetailsTomorrowView => RootView?.FindViewById<TextView>(Resource.Id.VoucherDetailsTomorrowView);
        LinearLayout VoucherDetailsExpirationDateView => RootView?.FindViewById<LinearLayout>(Resource.Id.VoucherDetailsExpirationDateView);
        TextView VoucherDetailsExpirationDateValueView => RootView?.FindViewById<TextView>(Resource.Id.VoucherDetailsExpirationDateValueView);
        Button VoucherButtonView => RootView?.FindViewById<Button>(Resource.Id.VoucherButtonView);
        CheckBox VoucherToggleView => RootView?.FindViewById<CheckBox>(Resource.Id.VoucherToggleView);

        public ClientVoucher Voucher { get; private set; }
        public VoucherUnderConstruction PendingVoucher { get; private set; }
        /// <summary>
        /// Reads the toggle's checked state directly, so it can be true while the toggle is hidden.
        /// </summary>
        public bool Active => VoucherToggleView.Checked;

        /// <summary>
        /// ResetView and SetBuildingVoucher treat null like false, while SetVoucherLayout treats
        /// null like true.
        /// </summary>
        private bool? ForceToggleVisibility { get; set; }
        /// <summary>
        /// Makes ToggleInfo ignore a second tap during a flip; it is cleared only when the second
        /// animation half ends.
        /// </summary>
        private bool IsAnimating { get; set; }
        /// <summary>
        /// Which face the card shows after the current or last flip. It is inverted at the start of
        /// ToggleInfo, before the layout is swapped.
        /// </summary>
        private bool ShowingVoucherInfo { get; set; }

        /// <summary>
        /// Hides every optional part so each layout method only turns on what it needs. The active
        /// label is the exception and is left visible. The toggle is shown only when
        /// ForceToggleVisibility is true.
        /// </summary>
        private void ResetView()
        {
            VoucherTextView.Visibility = ViewStates.Gone;
            VoucherConsumptionView.Visibility = ViewStates.Gone;
            VoucherInfoView.Visibility = ViewStates.Gone;
            VoucherInfoActiveView.Visibility = ViewStates.Visible;
            VoucherDetailsView.Visibility = ViewStates.Gone;
            VoucherDetailsChallengeImageView.Visibility = ViewStates.Gone;
            VoucherDetailsTomorrowView.Visibility = ViewStates.Gone;
            VoucherDetailsExpirationDateView.Visibility = ViewStates.Gone;
            VoucherToggleView.Visibility = ForceToggleVisibility.GetValueOrDefault()
                ? ViewStates.Visible
                : ViewStates.Gone;
        }

        /// <summary>
        /// For null, shows the placeholder message and leaves the toggle's checked state as it was.
        /// </summary>
        public void SetVoucher(ClientVoucher voucher)
        {
            Voucher = voucher;

            if (Voucher == null)
            {
                SetTextLayout("No dia seguinte, o teu vale de desconto vai estar disponível aqui. Tens 15 dias para o utilizar!");
                return;
            }

            SetVoucherLayout(Voucher);
            // Setting Checked raises CheckedChange. So displaying an active voucher also fires
            // VoucherSelected and unchecks every other card.
            VoucherToggleView.Checked = !Voucher.INACTIVO;
        }

        /// <summary>
        /// pendingVoucher must be non-null, because its fields are read at once.
        /// </summary>
        public void SetBuildingVoucher(VoucherUnderConstruction pendingVoucher)
        {
            PendingVoucher = pendingVoucher;

            SetBuildingLayout(PendingVoucher.ComprasAcumuladasDia, PendingVoucher.ValeDesconto);

            // Overrides ResetView's choice: a forced toggle becomes Invisible, which keeps its
            // space but hides it, and otherwise it is Gone.
            VoucherToggleView.Visibility = ForceToggleVisibility.GetValueOrDefault()
                ? ViewStates.Invisible
                : ViewStates.Gone;
        }

        private void SetTextLayout(string text)
        {
            ResetView();

            VoucherBackgroundView.SetImageResource(Resource.Drawable.vouchers_bg_idle);
            VoucherTextView.Visibility = ViewStates.Visible;
            VoucherTextView.Text = text;
        }
        /// <summary>
        /// Same as SetTextLayout except for the info background; ToggleInfo uses it for the face
        /// that shows the voucher description.
        /// </summary>
        private void SetInfoLayout(string text)
        {
            ResetView();

            VoucherBackgroundView.SetImageResource(Resource.Drawable.vouchers_bg_info);
            VoucherTextView.Visibility = ViewStates.Visible;
            VoucherTextView.Text = text;
        }
        /// <summary>
        /// Both amounts go through SetValue as currency, and the details icon and value both take
        /// the idle colour.
        /// </summary>
        private void SetBuildingLayout(decimal consumption, decimal value)
        {
            ResetView();

            VoucherBackgroundView.SetImageResource(Resource.Drawable.vouchers_bg_not_active);

            VoucherConsumptionView.Visibility = ViewStates.Visible;
            SetValue(VoucherConsumptionValueView, consumption, true);

            var color = Color.ParseColor(IdleColorHex);

            VoucherDetailsView.Visibility = ViewStates.Visible;
            VoucherDetailsIconView.SetColorFilter(color);
            VoucherDetailsValueView.SetTextColor(color);
            SetValue(VoucherDetailsValueView, value, true);
            VoucherDetailsTomorrowView.Visibility = ViewStates.Visible;
        }
        /// <summary>
        /// Chooses background and colours in priority order: a type 8 voucher with a challenge code
        /// first, then an active voucher, then an inactive one.
        /// </summary>
        private void SetVoucherLayout(ClientVoucher voucher)
        {
            ResetView();

            VoucherInfoView.Visibility = ViewStates.Visible;
            VoucherDetailsView.Visibility = ViewStates.Visible;
            VoucherDetailsExpirationDateView.Visibility = ViewStates.Visible;

            var isActive = !voucher.INACTIVO;
            int backgroundResource;
            Color textColor, valueColor;

            // This branch uses the active colours even when the voucher is inactive, and it loads
            // desafio_trofeu_img into the async image view.
            if (voucher.COD_TIPOVALE == 8 && voucher.cod_desafio != null)
            {
                backgroundResource = Resource.Drawable.vouchers_bg_challenges;
                textColor = Color.White;
                valueColor = Color.ParseColor(HighlightColorHex);

                VoucherDetailsChallengeImageView.Visibility = ViewStates.Visible;
                ImageViewExtension.LoadImage(VoucherDetailsChallengeImageView, Code.Activity.CurrentActivity, voucher.desafio_trofeu_img, "c_fit", true, null, null, true, null, null, true, false, null, null);
            }
            else if (isActive)
            {
                backgroundResource = Resource.Drawable.vouchers_bg_active;
                textColor = Color.White;
                valueColor = Color.ParseColor(HighlightColorHex);
            }
            else
            {
                backgroundResource = Resource.Drawable.vouchers_bg_not_active;
                textColor = Color.ParseColor(IdleColorHex);
                valueColor = Color.ParseColor(IdleColorHex);
                // Hides the active label but keeps its space; the brand check below can show it
                // again with the brand name.
                VoucherInfoActiveView.Visibility = ViewStates.Invisible;
            }

            // A multi-brand voucher with a brand name shows that name in the active label whatever
            // its state.
            if (voucher.MultiMarcas == 1 && !string.IsNullOrEmpty(voucher.Marca))
            {
                VoucherInfoActiveView.Text = voucher.Marca;
                VoucherInfoActiveView.Visibility = ViewStates.Visible;
            }

            // A non-null COD_PROMO takes precedence over the type. For type 8, VALOR is written
            // with no decimals and with the current culture's group separators.
            VoucherInfoTextView.Text = voucher.COD_PROMO != null ? "Vale promocional" : (voucher.COD_TIPOVALE != 8 ? "Vale de desconto" : $"Vale de {voucher.VALOR:N0} produto");
            VoucherInfoTextView.Gravity = voucher.COD_TIPOVALE == 8 ? GravityFlags.Center : GravityFlags.Right | GravityFlags.CenterVertical;

            VoucherBackgroundView.SetImageResource(backgroundResource);
            VoucherInfoTextView.SetTextColor(textColor);
            VoucherInfoActiveView.SetTextColor(textColor);
            VoucherInfoIconView.SetColorFilter(textColor);
            VoucherDetailsIconView.SetColorFilter(valueColor);
            VoucherDetailsValueView.SetTextColor(valueColor);
            // A type 8 voucher shows its value with no icon beside it.
            VoucherDetailsIconView.Visibility = voucher.COD_TIPOVALE == 8 ? ViewStates.Gone : ViewStates.Visible;

            // Type 1 shows currency, type 8 a plain number and type 2 a percentage; any other code
            // leaves the value text as it was.
            switch (voucher.COD_TIPOVALE)
            {
                case 1:
                    SetValue(VoucherDetailsValueView, voucher.VALOR, true);
                    break;
                case 8:
                    SetValue(VoucherDetailsValueView, voucher.VALOR, false, true);
                    break;
                case 2:
                    SetValue(VoucherDetailsValueView, voucher.VALOR, false);
                    break;
            }

            // A null expiry date clears the text; otherwise the date is written as day, month and
            // year separated by dots.
            VoucherDetailsExpirationDateValueView.Text = voucher.DATA_VALIDADE?.ToString("dd.MM.yyyy") ?? "";
            // Unlike ResetView, a null ForceToggleVisibility shows the toggle here. Only an
            // explicit false hides it. The check is left as it is, so a flip back keeps it.
            VoucherToggleView.Visibility = ForceToggleVisibility == false
                ? ViewStates.Gone
                : ViewStates.Visible;
        }

        /// <summary>
        /// isMonetary wins over isOther. Whatever the format, the last character of the result is
        /// drawn at 75% size in the light font.
        /// </summary>
        private void SetValue(TextView textView, decimal value, bool isMonetary, bool isOther = false)
        {
            string output;
            if (isMonetary)
            {
                output = UnifiedUtils.GetCurrencyString(value, "pt-PT", false);
                // The last two characters of the pt-PT string are replaced by the € sign. The
                // string needs at least two characters, or Substring throws.
                output = output.Substring(0, output.Length - 2) + "€";
            }
            else if (isOther)
            {
                output = value.ToString("F0");
            }
            else
            {
                // For example, 15 gives "15%", and the span below then covers the % sign.
                output = value.ToString("F0") + "%";
            }

            var valueString = new SpannableString(output);
            // The span always covers exactly the last character. With isOther a value of 3 gives
            // "3", so the span falls on the digit itself.
            var decimalStart = output.Length - 1;
            var decimalEnd = output.Length;
            valueString.SetSpan(new RelativeSizeSpan(.75f), decimalStart, decimalEnd, SpanTypes.ExclusiveExclusive);
            // TypefaceSpan resolves to the subclass at the end of this namespace, which draws with
            // the loaded font object rather than a family name.
            valueString.SetSpan(new TypefaceSpan(Android.Graphics.Typeface.Create(ResourcesCompat.GetFont(RootView.Context, Resource.Font.barlowcondensed_light), TypefaceStyle.Normal)), decimalStart, decimalEnd, SpanTypes.ExclusiveExclusive);
            textView.SetText(valueString, TextView.BufferType.Spannable);
        }

        /// <summary>
        /// Flips the card in two animated halves. The content is swapped when the first half ends,
        /// and the second half is started only after that swap.
        /// </summary>
        public void ToggleInfo()
        {
            if (IsAnimating)
                return;

            IsAnimating = true;
            ShowingVoucherInfo = !ShowingVoucherInfo;

            VoucherContainerView.SetCameraDistance(8.5070587e+37f);
            var context = RootView.Context;
            // The animators are inflated anew on each call, so the end handlers below attach to
            // fresh objects and do not pile up.
            var firstAnimation = ShowingVoucherInfo ? AnimatorInflater.LoadAnimator(context, Resource.Animator.voucher_info_first_half) as Android.Animation.AnimatorSet : AnimatorInflater.LoadAnimator(context, Resource.Animator.voucher_details_first_half) as Android.Animation.AnimatorSet;
            var secondAnimationHalf = ShowingVoucherInfo ? AnimatorInflater.LoadAnimator(context, Resource.Animator.voucher_info_second_half) as Android.Animation.AnimatorSet : AnimatorInflater.LoadAnimator(context, Resource.Animator.voucher_details_second_half) as Android.Animation.AnimatorSet;

            firstAnimation.SetTarget(VoucherContainerView);
            secondAnimationHalf.SetTarget(VoucherContainerView);

            firstAnimation.AnimationEnd += (object sender, EventArgs e) =>
            {
                if (ShowingVoucherInfo)
                {
                    // Voucher must be non-null here; the button click handler checks that before
                    // calling ToggleInfo.
                    SetInfoLayout(Voucher.DESCRICAO);
                }
                else
                {
                    SetVoucherLayout(Voucher);
                }

                secondAnimationHalf.Start();
            };
            secondAnimationHalf.AnimationEnd += (object sender, EventArgs e) =>
            {
                // Clearing the flag only here lets the next tap start a new flip only after both
                // halves have finished.
                IsAnimating = false;
            };

            firstAnimation.Start();
        }

        /// <summary>
        /// Runs on every live card, the sender included. Any other checked card unchecks itself,
        /// which raises its CheckedChange with false and so fires no further event. Active vouchers
        /// then go fully opaque if checked and to 0.6 alpha if not. A missing or inactive voucher
        /// keeps its alpha.
        /// </summary>
        private void VoucherComponentVoucherToggledEvent(object sender, EventArgs e)
        {
            if (VoucherToggleView.Checked && sender != this)
            {
                VoucherToggleView.Checked = false;
            }

            if (Voucher?.INACTIVO == false)
            {
                RootView.Alpha = VoucherToggleView.Checked
                    ? 1f 
                    : 0.6f;
            }
        }

        /// <summary>
        /// Leaves the cards' shared toggle, once the card is no longer shown.
        /// </summary>
        public void Release()
        {
            // The static event's delegate list holds a reference to this instance. Until it is
            // removed, the card and its views stay reachable and keep reacting to other cards.
            VoucherToggled -= VoucherComponentVoucherToggledEvent;
        }

        private void VoucherButtonViewClickEvent(object sender, EventArgs e)
        {
            // Does nothing before a voucher is set, which keeps the Voucher uses in ToggleInfo
            // from meeting null.
            if (Voucher == null)
                return;

            ToggleInfo();
        }

        /// <summary>
        /// Only a check notifies, not an uncheck. VoucherSelected is raised first, then the shared
        /// event that makes the other cards uncheck.
        /// </summary>
        private void VoucherToggleViewCheckedChangeEvent(object sender, CompoundButton.CheckedChangeEventArgs e)
        {
            if (e.IsChecked)
            {
                VoucherSelected?.Invoke(this, Voucher);
                VoucherToggled?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// rootView must be non-null and must contain each child view checked below; each check
        /// goes through the lookup properties.
        /// </summary>
        public VoucherComponent(View rootView, bool? forceToggleVisibility = null)
        {
            RootView = rootView ?? throw new ArgumentNullException(nameof(rootView));
            ForceToggleVisibility = forceToggleVisibility;

            if (VoucherBackgroundView == null)
            {
                throw new ArgumentException("Invalid parent view, missing VoucherBackgroundView");
            }
            if (VoucherTextView == null)
            {
                throw new ArgumentException("Invalid parent view, missing VoucherTextView");
            }
            if (VoucherConsumptionView == null)
            {
                throw new ArgumentException("Invalid parent view, missing VoucherConsumptionView");
            }
            if (VoucherConsumptionValueView == null)
            {
                throw new ArgumentException("Invalid parent view, missing VoucherConsumptionValueView");
            }
            if (VoucherInfoView == null)
            {
                throw new ArgumentException("Invalid parent view, missing VoucherInfoView");
            }
            if (VoucherInfoTextView == null)
            {
                throw new ArgumentException("Invalid parent view, missing VoucherInfoTextView");
            }
            if (VoucherInfoActiveView == null)
            {
                throw new ArgumentException("Invalid parent view, missing VoucherInfoActiveView");
            }
            if (VoucherInfoIconView == null)
            {
                throw new ArgumentException("Invalid parent view, missing VoucherInfoIconView");
            }
            if (VoucherDetailsView == null)
            {
                throw new ArgumentException("Invalid parent view, missing VoucherDetailsView");
            }
            if (VoucherDetailsIconView == null)
            {
                throw new ArgumentException("Invalid parent view, missing VoucherDetailsIconView");
            }
            if (VoucherDetailsValueView == null)
            {
                throw new ArgumentException("Invalid parent view, missing VoucherDetailsValueView");
            }
            if (VoucherDetailsTomorrowView == null)
            {
                throw new ArgumentException("Invalid parent view, missing VoucherDetailsTomorrowView");
            }
            if (VoucherDetailsExpirationDateView == null)
            {
                throw new ArgumentException("Invalid parent view, missing VoucherDetailsExpirationDateView");
            }
            if (VoucherDetailsExpirationDateValueView == null)
            {
                throw new ArgumentException("Invalid parent view, missing VoucherDetailsExpirationDateValueView");
            }
            if (VoucherButtonView == null)
            {
                throw new ArgumentException("Invalid parent view, missing VoucherButtonView");
            }
            if (VoucherToggleView == null)
            {
                throw new ArgumentException("Invalid parent view, missing VoucherToggleView");
            }

            // The handlers are attached before ResetView. ResetView changes only visibility, so it
            // raises no CheckedChange.
            VoucherButtonView.Click += VoucherButtonViewClickEvent;
            VoucherToggleView.CheckedChange += VoucherToggleViewCheckedChangeEvent;

            ResetView();

            // The subscription is made last, so a constructor that throws leaves nothing on the
            // static event.
            VoucherToggled += VoucherComponentVoucherToggledEvent;
        }
    }

    /// <summary>
    /// Applies a given Typeface object in both drawing and measuring, so the measured width matches
    /// the drawn glyphs.
    /// </summary>
    public class TypefaceSpan : Android.Text.Style.TypefaceSpan
    {
        Typeface Typeface { get; }

        public override void UpdateDrawState(TextPaint ds)
        {
            ds.SetTypeface(Typeface);
        }
        public override void UpdateMeasureState(TextPaint paint)
        {
            paint.SetTypeface(Typeface);
        }

        /// <summary>
        /// Passes an empty family to the base, because both overrides use the stored Typeface
        /// instead.
        /// </summary>
        public TypefaceSpan(Typeface typeface) : base("")
        {
            Typeface = typeface;
        }
        /// <summary>
        /// These constructors leave Typeface null, which both overrides then pass to the paint.
        /// </summary>
        public TypefaceSpan(Android.OS.Parcel src) : base(src) { }
        public TypefaceSpan(string family) : base(family) { }
        protected TypefaceSpan(nint javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }
    }
}
