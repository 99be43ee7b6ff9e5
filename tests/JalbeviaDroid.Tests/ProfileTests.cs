/*
 * Drives the running app's profile tab through the shared AppFixture. The tests cover a refused
 * and then accepted login, logout, editing and saving personal data, rejection of malformed
 * fields, and promotion codes that are invalid, already used or valid. Each test acts by tapping
 * views by id and typing into them, then asserts on the text dump that Tap, Type and Screen
 * return. Every login is undone in a finally block, and any back-end client or promotion data a
 * test changes is put back there. All classes in the "App" collection share one fixture and expect
 * its seeded state.
 */
using Jalbevia.Droid.Code;
using System;
using System.Linq;
using Xunit;

namespace JalbeviaDroid.Tests
{
    /// <summary>
    /// The "App" collection shares a single AppFixture across classes, and xUnit runs tests in one
    /// collection one at a time, so these tests never overlap on the same app and back end.
    /// </summary>
    [Collection("App")]
    public class ProfileTests
    {
        /// <summary>
        /// Injected by xUnit; the login, stored keys and back-end data it holds persist from one
        /// test to the next.
        /// </summary>
        private readonly AppFixture App;

        public ProfileTests(AppFixture app)
        {
            App = app;
        }

        /// <summary>
        /// Bruno logged in, the app launched and the Profile tab open.
        /// </summary>
        private string OpenProfileLoggedIn()
        {
            App.Launch();
            App.LogIn("934567890", "Segredo2");
            // Launching again after LogIn restarts the app with the login already in place, so the
            // profile tab that follows is built for a logged client.
            App.Launch();
            return App.Tap("profileButton");
        }

        /// <summary>
        /// Fails the test unless Device.Type reports the text was accepted. It returns the dump
        /// taken after typing so callers can check formatting the field applies as it is filled,
        /// such as the postal code.
        /// </summary>
        private string Type(string idName, string text)
        {
            Assert.True(App.Device.Type(idName, text));
            return App.Screen();
        }

        /// <summary>
        /// Returns the dump after the dialog closes, for example the birthdate field after the date
        /// picker is confirmed with OK.
        /// </summary>
        private string PressDialogButton(string button)
        {
            App.Device.PressDialogButton(button);
            return App.Screen();
        }

        [Fact]
        public void LoginIsRefusedWithAWrongPasswordThenAcceptedAndTheHeaderGreetsTheClient()
        {
            App.Launch();
            // Logging out in finally keeps a failed assertion from leaving the shared fixture
            // logged in.
            try
            {
                Assert.Contains("ProfileLoginView", App.Tap("profileButton"));
                App.Tap("ProfileLoginView");
                Type("AuthenticationPhoneNumberView", "934567890");
                App.Tap("AuthenticationPhoneNumberNextView");
                // After the phone step, the password screen shows the header's back button.
                Assert.Contains("header_left", Type("AuthenticationPasswordView", "Errada1"));

                // A wrong password opens an error dialog; OK closes it and the same password field
                // is typed into again.
                Assert.Contains("O número de telemóvel ou a palavra-passe não estão corretos.", App.Tap("AuthenticationPasswordNextView"));
                PressDialogButton("OK");
                Type("AuthenticationPasswordView", "Segredo2");
                var screen = App.Tap("AuthenticationPasswordNextView");

                Assert.Contains("Olá, Bruno Costa", screen);
                Assert.Contains("ProfileLogoutView", screen);
                // A successful login leaves the profile fragment on top of the back stack, so the
                // login steps are not left above it.
                Assert.EndsWith(".ProfileFragment", App.Device.BackStackNames.Last());
            }
            finally
            {
                // LogIn(null) logs the fixture out.
                App.LogIn(null);
            }
        }

        [Fact]
        public void LogoutReturnsToTheLoginStep()
        {
            OpenProfileLoggedIn();
            var screen = App.Tap("ProfileLogoutView");

            // The logout is checked in the manager's state as well as on screen.
            Assert.False(App.Manager.UserLogged);
            Assert.Contains("ProfileLoginView", screen);
            Assert.DoesNotContain("Olá,", screen);
            // Tapping login again restarts at the phone number step.
            Assert.Contains("Número de telemóvel", App.Tap("ProfileLoginView"));
        }

        [Fact]
        public void PersonalDataEditedAndSavedIsReadBackFromTheBackEnd()
        {
            // This seeded client record is what the save writes to, so its four fields are copied
            // here and written back in finally.
            var client = App.Backend.Loyalty.Clients.Single(c => c.Telefone == "934567890");
            var (zipCode, city, taxId, birthDate) = (client.ZipCode, client.City, client.TaxId, client.BirthDate);
            try
            {
                OpenProfileLoggedIn();
                // Field values appear quoted in the dump. The save button only shows once a field
                // differs from the stored data.
                Assert.Contains("\"Porto\"", App.Tap("ProfileDataView"));
                Assert.DoesNotContain("PersonalDataNextButton", App.Screen());

                Type("PersonalDataCityView", "Matosinhos");
                // The field inserts the hyphen as digits are typed: "4450123" is shown as
                // "4450-123".
                Assert.Contains("\"4450-123\"", Type("PersonalDataPostalCodeView", "4450123"));
                Type("PersonalDataTaxNumberView", "123456789");
                App.Tap("PersonalDataBirthdateView");
                App.Device.SetDate(new DateTime(1986, 3, 4));
                // The date field shows the picked date as day.month.year.
                Assert.Contains("\"04.03.1986\"", PressDialogButton("OK"));

                Assert.Contains("atualizados com sucesso", App.Tap("PersonalDataNextButton"));
                // The client object already holds the new values when the tap returns, so the save
                // reached the fixture's back end before the success dialog showed.
                Assert.Equal(("4450-123", "Matosinhos", "123456789", new DateTime(1986, 3, 4)), (client.ZipCode, client.City, client.TaxId, client.BirthDate));
                PressDialogButton("OK");

                // Reopening the screen proves the values are read back rather than kept from the
                // edit.
                var screen = App.Tap("ProfileDataView");
                Assert.Contains("\"Matosinhos\"", screen);
                Assert.Contains("\"4450-123\"", screen);
                Assert.Contains("\"123456789\"", screen);
                Assert.Contains("\"04.03.1986\"", screen);
            }
            finally
            {
                // The logout comes before the restore, and the restore puts the client's four
                // fields back even if an assertion failed.
                App.LogIn(null);
                (client.ZipCode, client.City, client.TaxId, client.BirthDate) = (zipCode, city, taxId, birthDate);
            }
        }

        [Fact]
        public void SavingAWrongEmailPostalCodeOrTaxNumberShowsThatFieldsDialogAndSendsNothing()
        {
            var client = App.Backend.Loyalty.Clients.Single(c => c.Telefone == "934567890");
            // Each case pairs a field and a value that should be refused with the dialog text
            // expected for it.
            var cases = new[]
            {
                ("PersonalDataEmailView", "bruno@example", "Por favor, introduz um endereço email válido."),
                ("PersonalDataPostalCodeView", "41001", "Por favor, introduz um código-postal válido."),
                ("PersonalDataTaxNumberView", "123456780", "Por favor, introduz um NIF válido."),
            };
            try
            {
                foreach (var (field, invalid, message) in cases)
                {
                    // Each case starts from a fresh launch, so the previous case's unsaved edit is
                    // not on screen.
                    OpenProfileLoggedIn();
                    App.Tap("ProfileDataView");
                    // Changing the field is what makes the save button appear.
                    Assert.Contains("PersonalDataNextButton", Type(field, invalid));

                    Assert.Contains(message, App.Tap("PersonalDataNextButton"));
                    PressDialogButton("OK");
                    // After the dialog closes, the back-end record still holds its seeded email,
                    // postal code and empty tax number, so the save sent nothing.
                    Assert.Equal(("bruno.costa@example.pt", "4100-130", null), (client.Email, client.ZipCode, client.TaxId));
                }
            }
            finally
            {
                App.LogIn(null);
            }
        }

        [Fact]
        public void PromotionCodesValidInvalidAndAlreadyUsed()
        {
            var client = App.Backend.Loyalty.Clients.Single(c => c.Telefone == "934567890");
            try
            {
                OpenProfileLoggedIn();
                App.Tap("ProfilePromotionView");

                Type("ProfilePromotion_CodeView", "XPTO-0000");
                // An unknown code is refused. The next code is one this client has already used,
                // which gets its own message.
                Assert.Contains("O código promocional que inseriste não é válido.", App.Tap("ProfilePromotion_NextView"));
                PressDialogButton("OK");
                Type("ProfilePromotion_CodeView", "BEMVINDO-B2");
                Assert.Contains("Já utilizaste este código promocional.", App.Tap("ProfilePromotion_NextView"));
                PressDialogButton("OK");

                Type("ProfilePromotion_CodeView", "VERAO-0002");
                Assert.Contains("Vale adicionado com sucesso.", App.Tap("ProfilePromotion_NextView"));
                // A redeemed code navigates to the card fragment, and the voucher is added to the
                // client's list in the back end.
                Assert.EndsWith(".CardFragment", App.Device.BackStackNames.Last());
                Assert.Contains(client.Vouchers, v => v.VOUCHER == "VERAO-0002");
            }
            finally
            {
                App.LogIn(null);
                // Removing the voucher and setting that code's Codes entry back to null lets the
                // code be redeemed as valid again by a later run.
                client.Vouchers.RemoveAll(v => v.VOUCHER == "VERAO-0002");
                App.Backend.Loyalty.Promotions.Single(p => p.COD_PROMO == 10).Codes["VERAO-0002"] = null;
            }
        }
    }
}
