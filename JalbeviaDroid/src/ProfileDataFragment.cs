/*
 * Shows the loyalty card holder's personal data in an editable form and saves the changes. On
 * start, LoadProfile fetches the card info and fills the fields with the handlers detached, then
 * attaches them again. Each text or gender change runs CheckForm, which shows the save button only
 * when the required fields are filled and something differs from the loaded profile. Pressing save
 * runs ValidateForm, which checks birth date, email, postal code and tax number, copies the values
 * into the profile and sends it on a background task. The result comes back on the UI thread as a
 * dialog, while a global layout listener keeps the form above the on-screen keyboard.
 */
using Android.App;
using Android.Graphics;
using Android.OS;
using Android.Text;
using Android.Views;
using Android.Widget;
using RestaurantApp;
using System;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using MAUIUtils.Platforms.Utils;
using Jalbevia.Droid.Code;
using WinRestBooking;
using WinRestBooking.Unified;

namespace Jalbevia.Droid {

	public class ProfileDataFragment : Code.Fragment {

		#region Properties

		/// <summary>
		/// Used for display, parsing and change comparison alike; 5 March 1990 becomes
		/// "05.03.1990".
		/// </summary>
		const string DateFormat = "dd.MM.yyyy";

		/// <summary>
		/// Each view property does a fresh lookup in the fragment's view on every access and yields
		/// null while there is no view.
		/// </summary>
		EditText NameView => View?.FindViewById<EditText>( Resource.Id.PersonalDataNameView );
		EditText BirthdateView => View?.FindViewById<EditText>( Resource.Id.PersonalDataBirthdateView );
		EditText EmailView => View?.FindViewById<EditText>( Resource.Id.PersonalDataEmailView );
		EditText PasswordView => View?.FindViewById<EditText>( Resource.Id.PersonalDataPasswordView );
		EditText PasswordConfirmationView => View?.FindViewById<EditText>( Resource.Id.PersonalDataPasswordConfirmationView );
		EditText PostalCodeView => View?.FindViewById<EditText>( Resource.Id.PersonalDataPostalCodeView );
		EditText CityView => View?.FindViewById<EditText>( Resource.Id.PersonalDataCityView );
		EditText PhoneNumberView => View?.FindViewById<EditText>( Resource.Id.PersonalDataPhoneNumberView );
		RadioGroup GenderView => View?.FindViewById<RadioGroup>( Resource.Id.PersonalDataGenderView );
		RadioButton GenderFemaleView => View?.FindViewById<RadioButton>( Resource.Id.PersonalDataGenderFemaleView );
		RadioButton GenderMaleView => View?.FindViewById<RadioButton>( Resource.Id.PersonalDataGenderMaleView );
		EditText TaxNumberView => View?.FindViewById<EditText>( Resource.Id.PersonalDataTaxNumberView );
		RelativeLayout NextViewContainer => View?.FindViewById<RelativeLayout>( Resource.Id.PersonalDataNextButtonContainer );
		Button NextView => View?.FindViewById<Button>( Resource.Id.PersonalDataNextButton );

		/// <summary>
		/// Set by LoadProfile; CheckForm compares the fields against it, and ValidateForm writes
		/// the accepted values into it before sending it.
		/// </summary>
		LoyaltyClient LoyaltyProfile { get; set; }

		#endregion

		#region Logic

		/// <summary>
		/// Detaching first lets this run more than once without attaching any handler twice;
		/// OnStart calls it and LoadProfile calls it again.
		/// </summary>
		void SubscribeEvents () {
			UnsubscribeEvents();
			NameView.TextChanged += TextViewTextChangedEvent;
			BirthdateView.TextChanged += TextViewTextChangedEvent;
			EmailView.TextChanged += TextViewTextChangedEvent;
			PostalCodeView.TextChanged += TextViewTextChangedEvent;
			// The postal code field has two handlers: one reformats the text, the other rechecks
			// the form.
			PostalCodeView.TextChanged += PostalCodeViewTextChangedEvent;
			CityView.TextChanged += TextViewTextChangedEvent;
			TaxNumberView.TextChanged += TextViewTextChangedEvent;
			NameView.EditorAction += TextViewEditorActionEvent;
			EmailView.EditorAction += TextViewEditorActionEvent;
			PasswordView.EditorAction += TextViewEditorActionEvent;
			PasswordConfirmationView.EditorAction += TextViewEditorActionEvent;
			PostalCodeView.EditorAction += TextViewEditorActionEvent;
			CityView.EditorAction += TextViewEditorActionEvent;
			TaxNumberView.EditorAction += TextViewEditorActionEvent;
			BirthdateView.Click += BirthdateViewClickEvent;
			BirthdateView.FocusChange += BirthdateViewFocusChangeEvent;
			GenderView.CheckedChange += GenderViewCheckedChangeEvent;
			NextView.Click += NextViewClickEvent;
			View viewGroup = View as ViewGroup;
			viewGroup.ViewTreeObserver.GlobalLayout -= ViewTreeObserverGlobalLayoutEvent;
			viewGroup.ViewTreeObserver.GlobalLayout += ViewTreeObserverGlobalLayoutEvent;
		}

		/// <summary>
		/// Removing a handler that is not attached has no effect, so this can run before any
		/// subscribe.
		/// </summary>
		void UnsubscribeEvents () {
			NameView.TextChanged -= TextViewTextChangedEvent;
			BirthdateView.TextChanged -= TextViewTextChangedEvent;
			EmailView.TextChanged -= TextViewTextChangedEvent;
			PostalCodeView.TextChanged -= TextViewTextChangedEvent;
			PostalCodeView.TextChanged -= PostalCodeViewTextChangedEvent;
			CityView.TextChanged -= TextViewTextChangedEvent;
			TaxNumberView.TextChanged -= TextViewTextChangedEvent;
			NameView.EditorAction -= TextViewEditorActionEvent;
			EmailView.EditorAction -= TextViewEditorActionEvent;
			PasswordView.EditorAction -= TextViewEditorActionEvent;
			PasswordConfirmationView.EditorAction -= TextViewEditorActionEvent;
			PostalCodeView.EditorAction -= TextViewEditorActionEvent;
			CityView.EditorAction -= TextViewEditorActionEvent;
			TaxNumberView.EditorAction -= TextViewEditorActionEvent;
			BirthdateView.Click -= BirthdateViewClickEvent;
			BirthdateView.FocusChange -= BirthdateViewFocusChangeEvent;
			GenderView.CheckedChange -= GenderViewCheckedChangeEvent;
			NextView.Click -= NextViewClickEvent;
			( View as ViewGroup ).ViewTreeObserver.GlobalLayout -= ViewTreeObserverGlobalLayoutEvent;
		}

		/// <summary>
		/// Handlers are detached while the fields are filled, so setting Text neither runs
		/// CheckForm nor reformats the postal code.
		/// </summary>
		void LoadProfile () {
			UnsubscribeEvents();
			LoyaltyClient profile = DroidManager.GetInstance().LoyaltyManager?.GetCardInfo();
			if( profile == null ) {

				DialogUtils.ShowDialog( Activity, "Indisponível", "Não é possível carregar o teu perfil de momento." );
				// Without card info the dialog is shown and, after a 100 ms pause on a pool
				// thread, navigation back is requested on the UI thread; the handlers stay
				// detached in that case.
				Task.Run( () => {
					Task.Delay( 100 ).Wait();
					RunOnUIThread( () => RequestReturnNavigation( false ) );
				} );
				return;
			}
			LoyaltyProfile = profile;
			NameView.Text = LoyaltyProfile.Nome;
			// A missing birth date shows as empty, matching how CheckForm compares it.
			BirthdateView.Text = LoyaltyProfile.Dn?.ToString( DateFormat ) ?? "";
			EmailView.Text = LoyaltyProfile.Email;
			PostalCodeView.Text = LoyaltyProfile.CP;
			CityView.Text = LoyaltyProfile.Localidade;
			PhoneNumberView.Text = LoyaltyProfile.Telemovel;
			TaxNumberView.Text = LoyaltyProfile.Contribuinte;
			// A tax number of "0" is cleared in both the field and the profile, so CheckForm sees
			// the empty field as unchanged.
			if( LoyaltyProfile.Contribuinte == "0" ) {
				TaxNumberView.Text = "";
				LoyaltyProfile.Contribuinte = "";
			}
			// Gender is matched in either case; any other value or null leaves neither button
			// checked.
			switch( LoyaltyProfile.Sexo ) {
				case "f":
				case "F":
					GenderFemaleView.Checked = true;
					break;
				case "m":
				case "M":
					GenderMaleView.Checked = true;
					break;
			}
			SubscribeEvents();
		}

		void ShowDatePicker () {
			// Without a stored birth date the picker opens at 1 January 2000; the month is passed
			// minus one because the Android picker counts months from zero.
			DateTime initialDate = LoyaltyProfile.Dn ?? new DateTime( 2000, 1, 1 );
			var dialog = new DatePickerDialog( Context, DatePickerDialogDateSelectedEvent, initialDate.Year, initialDate.Month - 1, initialDate.Day );
			DateTime jan1st1970 = new DateTime( 1970, 1, 1, 0, 0, 0 );
			TimeSpan timeSinceEpoch = DateTime.Now - jan1st1970;
			// MaxDate is milliseconds since 1970, so dates after now cannot be picked.
			dialog.DatePicker.MaxDate = (long)timeSinceEpoch.TotalMilliseconds;
			dialog.Show();
		}

		/// <summary>
		/// Only name, email and postal code are required; whitespace alone counts as empty.
		/// </summary>
		bool IsFormValid () {
			return
				!string.IsNullOrWhiteSpace( NameView.Text ) &&
				!string.IsNullOrWhiteSpace( EmailView.Text ) &&
				!string.IsNullOrWhiteSpace( PostalCodeView.Text );
		}

		void ValidateForm () {
			if( !IsFormValid() ) {
				DialogUtils.ShowDialog( Activity, null, "Por favor, preenche todos os campos obrigatórios marcados com um asterisco (*)" );
				return;
			}
			string name = NameView.Text;
			string birthdate = BirthdateView.Text;
			string email = EmailView.Text;
			string postalCode = PostalCodeView.Text;
			string city = CityView.Text;
			string taxNumber = TaxNumberView.Text;
			DateTime? birth = null;
			if( !string.IsNullOrWhiteSpace( birthdate ) ) {
				// A birth date must match dd.MM.yyyy exactly and not lie in the future; an empty
				// field leaves birth null, which clears Dn on save.
				if( !DateTime.TryParseExact( birthdate, DateFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out var date) ||
					date > DateTime.Now ) {
					DialogUtils.ShowDialog( Activity, null, "Por favor, seleciona uma data de nascimento válida." );
					return;
				}
				birth = date;
			}
			if( email.Count( c => c == '@' ) != 1 || !email.Substring( email.IndexOf( "@" ) ).Contains( "." ) ) {
				DialogUtils.ShowDialog( Activity, null, "Por favor, introduz um endereço email válido." );
				return;
			}
			if( !UnifiedUtils.ValidatePortuguesePostalCode( postalCode ) ) {
				DialogUtils.ShowDialog( Activity, null, "Por favor, introduz um código-postal válido." );
				return;
			}
			// The tax number is optional; only a non-blank value is checked.
			if( !string.IsNullOrWhiteSpace( taxNumber ) && !UnifiedUtils.ValidatePortugueseTaxId( taxNumber ) ) {
				DialogUtils.ShowDialog( Activity, null, "Por favor, introduz um NIF válido." );
				return;
			}
			// The values reach the profile only once they all passed, so CheckForm still sees a
			// refused edit as a change.
			LoyaltyProfile.Nome = name;
			LoyaltyProfile.Email = email;
			LoyaltyProfile.Contribuinte = taxNumber;
			LoyaltyProfile.CP = postalCode;
			LoyaltyProfile.Localidade = city;
			LoyaltyProfile.Dn = birth;
			// With no gender button checked, Sexo keeps its loaded value.
			switch( GenderView.CheckedRadioButtonId ) {
				case Resource.Id.PersonalDataGenderFemaleView:
					LoyaltyProfile.Sexo = "F";
					break;
				case Resource.Id.PersonalDataGenderMaleView:
					LoyaltyProfile.Sexo = "M";
					break;
			}
			ShowLoading();
			// The update runs off the UI thread and receives the same profile object just edited.
			Task.Run( () => UpdateProfile( LoyaltyProfile ) );
		}

		/// <summary>
		/// City and birth date treat a missing profile value as an empty string; the other text
		/// fields are compared directly. A checked gender button counts as a change whenever Sexo,
		/// in any case, is not its letter or is null.
		/// </summary>
		void CheckForm () {
			bool shouldSave =
				IsFormValid() &&
				(
				NameView.Text != LoyaltyProfile.Nome ||
				BirthdateView.Text != ( LoyaltyProfile.Dn?.ToString( DateFormat ) ?? "" ) ||
				EmailView.Text != LoyaltyProfile.Email ||
				PostalCodeView.Text != LoyaltyProfile.CP ||
				CityView.Text != ( LoyaltyProfile.Localidade ?? "" ) ||
				TaxNumberView.Text != LoyaltyProfile.Contribuinte ||
				( GenderFemaleView.Checked && LoyaltyProfile.Sexo?.ToUpperInvariant() != "F" ) ||
				( GenderMaleView.Checked && LoyaltyProfile.Sexo?.ToUpperInvariant() != "M" )
				);
			NextViewContainer.Visibility = shouldSave ? ViewStates.Visible : ViewStates.Gone;
		}

		/// <summary>
		/// Runs on a worker thread; hiding the spinner and showing the result are posted back to
		/// the UI thread.
		/// </summary>
		void UpdateProfile ( LoyaltyClient profile ) {
			WinRestBookingManager manager = DroidManager.GetInstance();
			bool successful = manager.LoyaltyManager.UpdateCardInfo( profile );
			RunOnUIThread( () => {
				HideLoading();
				HandleUpdateResult( successful );
			} );
		}

		/// <summary>
		/// The title stays empty either way; navigation back happens only on success, so after a
		/// failure the form stays open for another try.
		/// </summary>
		void HandleUpdateResult ( bool successful ) {
			string title = "";
			string message = "Os teus dados pessoais foram atualizados com sucesso.";
			if( !successful ) {
				title = "";
				message = "Não foi possível alterar os teus dados pessoais.";
			}
			DialogUtils.ShowDialog( Activity, title, message );
			if( successful )
				RequestReturnNavigation( false );
		}

		#endregion

		#region Events
		#region ViewController
		#region ViewController

		/// <summary>
		/// Keyboard height is the full screen height minus the bottom of the visible frame: 2000
		/// minus 1200 gives 800. The footer height is taken off when the first child's height
		/// differs from the fragment view's, and the save bar's height when it is shown. The result
		/// is floored at zero and becomes the first child's bottom margin.
		/// </summary>
		void ViewTreeObserverGlobalLayoutEvent ( object sender, EventArgs e ) {
			View rootView = ( View as ViewGroup ).GetChildAt( 0 );
			var rootViewLayoutParameters = rootView.LayoutParameters as LinearLayout.LayoutParams;
			Rect r = new Rect();
			Activity.Window.DecorView.GetWindowVisibleDisplayFrame( r );
			int keyboardHeight = ScreenUtils.ScreenFullHeight.Value - r.Bottom;
			if( rootView.Height != View.Height ) {
				RootActivity activity = Activity as RootActivity;
				keyboardHeight -= activity.FooterComponent.RootView.Height;
			}
			if( NextViewContainer.Visibility != ViewStates.Gone ) {
				keyboardHeight -= NextViewContainer.MeasuredHeight;
			}
			if( keyboardHeight < 0 )
				keyboardHeight = 0;
			// The layout parameters are reassigned only on a change, because reassigning them
			// triggers another layout pass and with it this handler again.
			if( rootViewLayoutParameters.BottomMargin != keyboardHeight ) {
				rootViewLayoutParameters.BottomMargin = keyboardHeight;
				rootView.LayoutParameters = rootViewLayoutParameters;
			}
		}

		#endregion

		void TextViewTextChangedEvent ( object sender, TextChangedEventArgs e ) => CheckForm();

		/// <summary>
		/// Only the Next action is handled, moving focus name to birth date, email to postal code,
		/// postal code to city, city to tax number. Focusing the birth date opens the date picker
		/// through its focus handler.
		/// </summary>
		void TextViewEditorActionEvent ( object sender, TextView.EditorActionEventArgs e ) {
			if( e.ActionId != Android.Views.InputMethods.ImeAction.Next ||
				sender is not EditText editText ) {
				e.Handled = false;
				return;
			}
			View nextView = null;
			switch( editText.Id ) {
				case Resource.Id.PersonalDataNameView:
					nextView = BirthdateView;
					break;
				case Resource.Id.PersonalDataEmailView:
					nextView = PostalCodeView;
					break;
				case Resource.Id.PersonalDataPostalCodeView:
					nextView = CityView;
					break;
				case Resource.Id.PersonalDataCityView:
					nextView = TaxNumberView;
					break;
			}
			if( nextView == null )
				return;
			nextView.RequestFocus();
		}

		void BirthdateViewClickEvent ( object sender, EventArgs e ) => ShowDatePicker();

		/// <summary>
		/// Focus is cleared before the picker opens, so the field is never typed into and a later
		/// focus opens the picker again.
		/// </summary>
		void BirthdateViewFocusChangeEvent ( object sender, View.FocusChangeEventArgs e ) {
			if( !e.HasFocus )
				return;
			BirthdateView.ClearFocus();
			ShowDatePicker();
		}

		void DatePickerDialogDateSelectedEvent ( object sender, DatePickerDialog.DateSetEventArgs e ) {
			// Writing the text fires TextChanged and thus CheckForm; the profile itself changes
			// only on save.
			BirthdateView.Text = e.Date.ToString( DateFormat );
		}

		/// <summary>
		/// Deletions are left alone so backspace can remove the hyphen, as is text with fewer than
		/// four digits.
		/// </summary>
		void PostalCodeViewTextChangedEvent ( object sender, TextChangedEventArgs e ) {
			if( e.BeforeCount > e.AfterCount )
				return;
			var digits = e.Text.Where( char.IsDigit );
			if( digits.Count() < 4 )
				return;
			const int firstPartLength = 4;
			const int secondPartLength = 3;
			// Digits are regrouped as four, hyphen, up to three: "12345" becomes "1234-5" and
			// "12345678" becomes "1234-567".
			string firstPart = new string( digits.Take( firstPartLength ).ToArray() );
			string secondPart = new string( digits.Skip( firstPartLength ).Take( secondPartLength ).ToArray() );
			string text = firstPart + "-" + secondPart;
			// Setting Text runs this handler again; once the text already has the formatted value
			// this check ends the recursion.
			if( text == PostalCodeView.Text )
				return;
			PostalCodeView.Text = text;
			// The cursor is put at the end after the text is replaced.
			PostalCodeView.SetSelection( PostalCodeView.Text.Length );
		}

		void GenderViewCheckedChangeEvent ( object sender, RadioGroup.CheckedChangeEventArgs e ) => CheckForm();

		void NextViewClickEvent ( object sender, EventArgs e ) => ValidateForm();

		#endregion
		#region System

		/// <summary>
		/// The layout is inflated without attaching, as the fragment manager adds it to the
		/// container.
		/// </summary>
		public override View OnCreateView ( LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState )
			=> inflater.Inflate( Resource.Layout.DataPersonalView, container, false );

		public override void OnViewCreated ( View view, Bundle savedInstanceState ) {
			base.OnViewCreated( view, savedInstanceState );
			( ( PasswordView.Parent as View ).Parent as View ).Visibility = ViewStates.Gone;
			NextView.Text = "Guardar";
			// The save bar starts hidden until CheckForm finds a valid change.
			NextViewContainer.Visibility = ViewStates.Gone;
			RootActivity activity = Activity as RootActivity;
			activity.HeaderComponent.SetTitle( null );
			activity.HeaderComponent.ToggleBackVisibility( true );
			activity.HeaderComponent.ToggleNotificationVisibility( false, false );
			activity.FooterComponent.SetNavigationItem( FooterComponent.NavigationItems.Profile );
		}

		/// <summary>
		/// SubscribeEvents runs before LoadProfile, which detaches, fills and attaches again.
		/// </summary>
		public override void OnStart () {
			base.OnStart();
			SubscribeEvents();
			LoadProfile();
		}

		/// <summary>
		/// Handlers are detached on stop so no form checks or layout adjustments run while the
		/// fragment is not visible.
		/// </summary>
		public override void OnStop () {
			UnsubscribeEvents();
			base.OnStop();
		}

		#endregion
		#endregion
	}
}
