/*
 * Tests the Manager's login, registration, token renewal, device, profile, address, allergen,
 * store and account calls, each starting from a Manager made by the inherited NewManager. Managers
 * share nothing but Storage, the key store whose Values the tests read: a successful login leaves
 * a JSON token under appToken, which SavedToken parses. A second Manager built later shows what
 * persisted in storage or on the middleware. The two login helpers assert success, so a test body
 * always begins with a logged-in client.
 */
using Backend;
using Newtonsoft.Json.Linq;
using RestaurantApp.Model;
using RestaurantApp.Utilities;
using System;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace RestaurantApp.Tests
{
    /// <summary>
    /// The Manager's account, device and profile jobs and the app's start, against the back-end
    /// stand-in and its seeds (middleware client 5001 "bruno.costa" holds loyalty card 1000002,
    /// password Segredo2; card 1000001, password Segredo1, has no middleware client).
    /// </summary>
    public class ManagerTests : BackendTests
    {
        /// <summary>
        /// The app's login: the loyalty card and its password, then the middleware client of that card.
        /// </summary>
        private Manager LoyaltyLogin(string card, string password)
        {
            var manager = NewManager();
            // This logs in through LoyaltyManager rather than UserLogin; a refused card or
            // password fails the test here, before the caller sees the Manager.
            Assert.True(manager.LoyaltyManager.Login(card, password));
            return manager;
        }

        /// <summary>
        /// Logs in the seeded client 5001 by username and password and fails the test at once if
        /// the middleware refuses it.
        /// </summary>
        private Manager PasswordLogin()
        {
            var manager = NewManager();
            Assert.True(manager.UserLogin("bruno.costa", "Robalo#2025"));
            return manager;
        }

        private JObject SavedToken()
        {
            // This throws when no login has stored a token, so tests that expect no token check
            // ContainsKey instead.
            return JObject.Parse(Storage.Values["appToken"]);
        }

        [Fact]
        public void LoyaltyLoginOfALinkedCardLogsInItsClient()
        {
            var manager = LoyaltyLogin("1000002", "Segredo2");

            Assert.True(manager.UserLogged);
            Assert.Equal(5001, manager.GetUserProfile().ClientID);
            // The saved token keeps the card it came from under external_card_id, beside the
            // client the card maps to.
            Assert.Equal("1000002", (string)SavedToken()["external_card_id"]);
        }

        [Fact]
        public void LoyaltyLoginOfAnUnlinkedCardRegistersItsClient()
        {
            var manager = LoyaltyLogin("1000001", "Segredo1");

            var profile = manager.GetUserProfile();
            Assert.True(manager.UserLogged);
            Assert.Equal("1000001", profile.ExternalCardID);
            // Any client other than 5001 shows that a new account was made, since 5001 already
            // holds card 1000002.
            Assert.NotEqual(5001, profile.ClientID);
            // The account's password is random, not the clock's ticks.
            Assert.False(long.TryParse(Server.Middleware.Clients.Single(c => c.ClientID == profile.ClientID).Password, out _));

            manager.UserLogout();
            // A second login after logout must find the client registered the first time instead
            // of creating another one.
            Assert.Equal(profile.ClientID, LoyaltyLogin("1000001", "Segredo1").GetUserProfile().ClientID);
        }

        [Fact]
        public void PasswordLoginChecksThePassword()
        {
            var manager = NewManager();
            Assert.False(manager.UserLogin("bruno.costa", "errada"));
            // A refused login must leave no token behind, not even a partial one.
            Assert.False(Storage.Values.ContainsKey("appToken"));

            Assert.True(manager.UserLogin("bruno.costa", "Robalo#2025"));
            // The token records the logged-in client under client_id as a number, and the profile
            // agrees with it.
            Assert.Equal(5001, (long)SavedToken()["client_id"]);
            Assert.Equal(5001, manager.GetUserProfile().ClientID);
        }

        [Fact]
        public void RegisterGivesTheServersErrorCodeForATakenUsername()
        {
            var manager = NewManager();
            // UserRegister is expected to pass the middleware's UsernameTaken code through
            // unchanged, cast to UserRegisterResult, so the two numberings must match.
            Assert.Equal((UserLogin.UserRegisterResult)MiddlewareState.UsernameTaken,
                manager.UserRegister("bruno.costa", "outra", "Bruno", UserProfile.SexEnum.Male, null, "bruno@exemplo.pt"));

            Assert.Equal(UserLogin.UserRegisterResult.OK, manager.UserRegister("rui.matos", "Bacalhau!1", "Rui Matos", UserProfile.SexEnum.Male, null, "rui.matos@exemplo.pt"));
            // A fresh Manager can log in with the new account, so registration reached the
            // middleware and did not only change local state.
            Assert.True(NewManager().UserLogin("rui.matos", "Bacalhau!1"));

            // A refusal whose body is not JSON is an error, not a crash.
            using var backEnd = new FakeBackEnd();
            // Every register request to this back end gets a 400 with an HTML body, which the
            // manager cannot parse as JSON.
            backEnd.Routes["/api/client/RegisterClient"] = (request, body) => (400, "<html>Bad Request</html>");
            Assert.Equal(UserLogin.UserRegisterResult.ERROR, new WinRestBooking.WinRestBookingManager("app-key", "app-secret", backEnd.Address, 53, 1001, "YOUR_APP_SECRET")
                .UserRegister("ana.reis", "Sardinha!1", "Ana Reis", UserProfile.SexEnum.Female, null, "ana.reis@exemplo.pt"));
        }

        [Fact]
        public void ExpiredTokenIsRenewedByUpdateUser()
        {
            var manager = PasswordLogin();
            var saved = SavedToken();
            // The expiry that ExpireToken returns is written into the saved token, so the Manager
            // reads that token as expired on its next call.
            saved["exp"] = Server.Middleware.ExpireToken((string)saved["access_token"]);
            Storage.Values["appToken"] = saved.ToString();
            // With the expired token the address call returns an empty list instead of throwing.
            Assert.Empty(manager.UserGetAddresses());

            manager.UpdateUser();

            var renewed = SavedToken();
            Assert.NotEqual((string)saved["access_token"], (string)renewed["access_token"]);
            // exp is stored in Unix seconds, so a renewed token must lie after the current UTC
            // second.
            Assert.True((long)renewed["exp"] > DateTimeOffset.UtcNow.ToUnixTimeSeconds());
            Assert.Equal("Avenida da Boavista, 1200", manager.UserGetAddresses().Single().Street);

            // The expiry is UTC: a token still valid for an hour stays on a clock ahead of UTC.
            var zone = Environment.GetEnvironmentVariable("TZ");
            // Kiritimati is fourteen hours ahead of UTC, so an expiry compared with local time
            // would make the hour-valid token look expired and trigger a renewal.
            Environment.SetEnvironmentVariable("TZ", "Pacific/Kiritimati");
            // TimeZoneInfo caches the local zone, and without clearing it the new TZ value would
            // be ignored.
            TimeZoneInfo.ClearCachedData();
            try
            {
                manager.UpdateUser();
                // An unchanged access token shows that UpdateUser did not renew it.
                Assert.Equal((string)renewed["access_token"], (string)SavedToken()["access_token"]);
            }
            finally
            {
                // The old zone is restored even on failure, so later tests do not run under the
                // shifted clock.
                Environment.SetEnvironmentVariable("TZ", zone);
                TimeZoneInfo.ClearCachedData();
            }
        }

        [Fact]
        public void RegisterDeviceKeepsAGeneratedUuidAndTheFcmToken()
        {
            var manager = PasswordLogin();

            // GetUUID below must return a parseable GUID, so the second argument is not kept as
            // the device's UUID.
            manager.RegisterDevice(Manager.PlatformEnum.Android, "curto", "fcm-1", "generic", "Pixel 8", true);

            var uuid = manager.GetUUID();
            Assert.True(Guid.TryParse(uuid, out _));
            Assert.Equal("fcm-1", manager.GetFCMToken());
            Assert.Equal(Manager.PlatformEnum.Android, manager.GetDevicePlatform());
            var device = Server.Middleware.Devices[uuid];
            // The middleware's device record links the FCM token, the logged-in client and the
            // model under the same UUID.
            Assert.Equal(("fcm-1", 5001L, "Pixel 8"), (device.FCMToken, device.ClientId.Value, device.DeviceModel));
        }

        [Fact]
        public void ProfileUpdateIsKeptAndReadBack()
        {
            var manager = PasswordLogin();
            var profile = manager.GetUserProfile();
            Assert.Equal("clientes/5001.jpg", profile.Image);

            profile.Image = "clientes/5001-praia.jpg";
            Assert.Equal("clientes/5001-praia.jpg", manager.UpdateUserProfile(profile).Image);

            // A new Manager reads the changed image, so the update was stored on the middleware
            // and not only in the returned object.
            Assert.Equal("clientes/5001-praia.jpg", NewManager().GetUserProfile().Image);
        }

        [Fact]
        public void AddressesAreAddedAndListed()
        {
            var manager = PasswordLogin();

            var added = manager.UserAddAddress("Porto", "Rua de Santa Catarina, 300", "4000-447", "Porto", "Trabalho");
            // The new address belongs to client 5001 through EntityID.
            Assert.Equal((2L, 5001L), (added.AddressID, added.EntityID.Value));
            // An empty street returns null and adds nothing, as the list of two below confirms.
            Assert.Null(manager.UserAddAddress("Porto", "", "4000-447", "Porto"));

            Assert.Equal(new[] { "Casa", "Trabalho" }, manager.UserGetAddresses().Select(a => a.Description));
            // Quotes in the street come back intact, so the request body escapes them.
            Assert.Equal("Rua do \"Bolhão\"", manager.UserAddAddress("Porto", "Rua do \"Bolhão\"", "4000-110", "Porto", "Mercado").Street);
        }

        [Fact]
        public void AllergensAreReplacedAndReadBack()
        {
            var manager = PasswordLogin();
            Assert.Equal(new[] { "Glúten", "Leite" }, manager.GetClientAllergens().Select(a => a.Name));

            // The update replaces the seeded set instead of merging with it, as the final read
            // shows only 3 and 4.
            Assert.True(manager.UpdateClientAllergens(new long[] { 3, 4 }));
            // An unknown allergen is refused, and the set saved just before stays in place.
            Assert.False(manager.UpdateClientAllergens(new long[] { 99 }));

            Assert.Equal(new long[] { 3, 4 }, manager.GetClientAllergens().Select(a => a.AllergenID));
        }

        [Fact]
        public void ClientReadsItsImagesRatingsAndInbox()
        {
            var manager = LoyaltyLogin("1000002", "Segredo2");

            Assert.Equal(new long[] { 101, 103 }, manager.UserGetSubmitedImages().Select(i => i.StoreID));
            Assert.Equal(new[] { (101L, 5), (103L, 4) }, manager.GetUserRatings().Select(r => (r.StoreID, r.Value)));
            Assert.Equal("Sexta-feira de marisco", manager.GetInboxMessages().Last().Title);
        }

        [Fact]
        public async Task StoresAndFavouriteStores()
        {
            var manager = PasswordLogin();
            Assert.Equal(new[] { "Mar Salgado Chiado", "Forno da Vila Boavista", "Horta Viva Baixa" },
                (await manager.GetAllStores(true)).Select(s => s.entity.Name));
            // Only store 101 starts as a favourite of client 5001.
            Assert.Equal(new long[] { 101 }, manager.GetFavoriteStores(true).Select(s => s.store.StoreID));

            Assert.True(manager.AddStoreToFavorite(manager.GetStore(103)));
            Assert.True(manager.DeleteFavoriteStore(manager.GetStore(101), true));

            // After adding 103 and removing 101, only 103 is left, and its characteristics come
            // back with it.
            Assert.Equal("Esplanada", manager.GetFavoriteStores().Single().Characteristics.First().Name);
        }

        [Fact]
        public void AccountRequestsOfTheMiddleware()
        {
            var manager = NewManager();
            Assert.True(manager._UsersExist("bruno.costa", out _));
            Assert.False(manager._UsersExist("novo.cliente", out var code));
            // For a free username the out value is the validation code the middleware issued for
            // that name.
            Assert.Equal(code, Server.Middleware.ValidationCodes["novo.cliente"]);
            Assert.True(manager.UserResetPassword("bruno.costa@example.pt"));
            // An e-mail that belongs to no client is refused.
            Assert.False(manager.UserResetPassword("ninguem@exemplo.pt"));

            Assert.True(manager.UserLoginSocial(LoginMode.Google, "g-77", "token-google", "Rita Lopes", "rita@exemplo.pt", null, null));
            var social = (long)SavedToken()["client_id"];
            Assert.True(NewManager().UserLoginSocial(LoginMode.Google, "g-77", "token-google", "Rita Lopes", "rita@exemplo.pt", null, null));
            // A second social login with the same provider ID reaches the same client instead of
            // creating another.
            Assert.Equal(social, (long)SavedToken()["client_id"]);

            Assert.True(manager.ActivateShoppingCode("BAIXA-2025"));
            // A shopping code can be activated only once.
            Assert.False(manager.ActivateShoppingCode("BAIXA-2025"));
        }

        [Fact]
        public void ForgetClientRemovesTheAccount()
        {
            var manager = PasswordLogin();

            Assert.True(manager.ForgetClient());

            // Once the account is forgotten, the old credentials no longer log in.
            Assert.False(NewManager().UserLogin("bruno.costa", "Robalo#2025"));
        }

        [Fact]
        public void LogoutClearsTheTokenAndTheUser()
        {
            var manager = LoyaltyLogin("1000002", "Segredo2");

            Assert.True(manager.UserLogout());

            Assert.False(manager.UserLogged);
            Assert.Null(manager.GetUserProfile());
            // Logout removes both the app token and the loyalty card from storage.
            Assert.False(Storage.Values.ContainsKey("appToken") || Storage.Values.ContainsKey("loyaltyCard"));
            // A new Manager finds nothing in storage to restore a session from.
            Assert.False(NewManager().UserLogged);
        }

        [Fact]
        public void FirstUseUuidAndFcmTokenAreKeptInSecureStorage()
        {
            var manager = NewManager();
            // FirstUse stays true until SaveFirstUse records that the app has started.
            Assert.True(manager.FirstUse());

            Assert.True(manager.SaveFirstUse());
            Assert.True(manager.SaveDeviceInfo((int)Manager.PlatformEnum.Android, "3f2a6c1e-8d4b-4c3a-9e1f-2b7d5a9c0e11", "fcm-2", "generic", "Pixel 8"));

            var restarted = NewManager();
            Assert.False(restarted.FirstUse());
            // A restarted Manager reads the UUID and FCM token back from storage.
            Assert.Equal(("3f2a6c1e-8d4b-4c3a-9e1f-2b7d5a9c0e11", "fcm-2"), (restarted.GetUUID(), restarted.GetFCMToken()));
        }
    }
}
