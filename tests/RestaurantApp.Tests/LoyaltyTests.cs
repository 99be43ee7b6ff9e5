/*
 * Drives the app's Loyalty client, reached through WinRestBookingManager.LoyaltyManager, against a
 * BackendServer started afresh for every test, and checks both return values and the server's
 * seeded state. SecureStorage.Current is replaced with a MemorySecureStorage before the server and
 * manager are made. Loyalty.Url is static and NewManager sets it every time. Tests that aim it at
 * a FakeBackEnd therefore build a new Loyalty after changing it. Codes and texts sent by SMS or
 * email are read from the server's outbox through LastMessage.
 */
using Backend;
using Newtonsoft.Json.Linq;
using RestaurantApp.Model;
using System;
using System.Collections.Generic;
using System.Linq;
using WinRestBooking;
using Xunit;
using static RestaurantApp.Loyalty;

namespace RestaurantApp.Tests
{
    /// <summary>
    /// The app's loyalty client against the back-end stand-in and its seed (Ana Silva: card 1000001,
    /// phone 912345678, password Segredo1; Bruno Costa: 1000002, 934567890, Segredo2; Carla Mendes:
    /// 1000003, 965432100, a till card with no password).
    /// </summary>
    public class LoyaltyTests : IDisposable
    {
        private readonly BackendServer Server;
        private readonly WinRestBookingManager Manager;
        /// <summary>
        /// Read from Manager on each use, so it follows the manager's current LoyaltyManager.
        /// </summary>
        private Loyalty Card => Manager.LoyaltyManager;
        /// <summary>
        /// Last() throws on an empty outbox, so use this only after a call that sends a message.
        /// </summary>
        private LoyaltyMessage LastMessage => Server.Loyalty.Outbox.Last();

        public LoyaltyTests()
        {
            SecureStorage.Current = new MemorySecureStorage();
            Server = BackendServer.Start();
            Manager = NewManager();
        }

        public void Dispose()
        {
            // xUnit calls Dispose synchronously, so the asynchronous disposal is waited on here.
            Server.DisposeAsync().AsTask().GetAwaiter().GetResult();
        }

        private WinRestBookingManager NewManager(string tokenApp = "YOUR_APP_SECRET", string locale = "pt-PT")
        {
            Loyalty.Url = Server.Address;
            // The default tokenApp is the one the server accepts;
            // CallsFromAnotherAppOrWithoutASessionAreRefused passes another. The locale picks the
            // language of the content tests.
            return new WinRestBookingManager("app-key", "app-secret", Server.Address, 53, 1001, tokenApp) { CurrentLanguage = new Language { LanguageID = 1, Locale = locale } };
        }

        private void LogIn(string card = "1000001", string password = "Segredo1")
        {
            Assert.True(Card.Login(card, password));
        }

        [Fact]
        public void LoginByCardPhoneOrEmailChecksThePassword()
        {
            // A failed login leaves no client set.
            Assert.False(Card.Login("1000001", "errada"));
            Assert.Null(Card.Client);
            LogIn();
            Assert.Equal("1000001", Card.Client.CodCartao);

            Card.Logout();
            // The phone is known but the password belongs to a different card, so the login fails.
            Assert.False(Card.LoginWithPhone("912345678", "Segredo2"));
            // The same phone also logs in when a country code with a leading plus is given.
            Assert.True(Card.LoginWithPhone("912345678", "Segredo1", "+351"));
            Assert.True(Card.LoginWithEmail("bruno.costa@example.pt", "Segredo2"));
            Assert.Equal("1000002", Card.Client.CodCartao);
            Assert.False(Card.LoginWithEmail("ninguem@example.pt", "Segredo2"));
            // Changing the seeded address directly on the server checks that an address containing
            // '+' still matches.
            Server.Loyalty.Clients.Single(c => c.CodCartao == "1000001").Email = "ana+loja@example.pt";
            Assert.True(Card.LoginWithEmail("ana+loja@example.pt", "Segredo1"));
            Assert.True(Card.UserResetPasswordEmail("ana+loja@example.pt"));
            // A till card with no password cannot be entered with an empty one.
            Assert.False(Card.Login("1000003", ""));
        }

        [Fact]
        public void RegistrationCreatesACardOrCompletesATillCard()
        {
            // A new registration takes the phone number as its card code, and the out token is the
            // client's access token.
            Assert.True(Card.RegisterUser(new UserLoginRegister { Name = "Diogo Reis", Email = "diogo.reis@example.pt", PhoneNumber = "911222333", PhoneCountryCode = "351", Password = "Nova1234", AcceptPrivacyPolicy = true }, out var token));
            Assert.Equal(("911222333", token), (Card.Client.CodCartao, Card.Client.AccessToken));
            var created = Card.GetCardInfo();
            Assert.Equal(("Diogo Reis", "diogo.reis@example.pt", true, false), (created.Nome, created.Email, created.ACEITA_POLITICA_PRIVACIDADE, created.ACEITA_SMS_MARKETING));
            Assert.True(Card.Login("911222333", "Nova1234"));

            // With the range arguments, the card code comes from the range; the first number,
            // 2000000, is free and is used.
            Assert.True(Card.RegisterUser(new UserLoginRegister { Name = "Eva Lopes", PhoneNumber = "913000111", Password = "Eva12345" }, out token, true, "2000000", "2999999"));
            Assert.Equal("2000000", Card.Client.CodCartao);

            // This phone already belongs to a till card, so registering completes that card: it
            // keeps 1000003 and gains the password and the marketing consent.
            Assert.True(Card.RegisterUser(new UserLoginRegister { PhoneNumber = "965432100", Password = "Carla123", AcceptMarketingCommunication = true }, out token));
            Assert.True(Card.GetCardInfo(token).ACEITA_SMS_MARKETING);
            Assert.True(Card.Login("965432100", "Carla123"));
            Assert.Equal("1000003", Card.Client.CodCartao);

            // An email already used by another card refuses the registration.
            Assert.False(Card.RegisterUser(new UserLoginRegister { Name = "Outra Ana", Email = "ana.silva@example.pt", PhoneNumber = "919999999", Password = "x" }, out token));
            // Every number in 1000001 to 1000003 is taken, so no card can be made.
            Assert.False(Card.RegisterUser(new UserLoginRegister { Name = "Sem Vaga", PhoneNumber = "919999998", Password = "x" }, out token, true, "1000001", "1000003"));

            // The phone's card is found but its data can't be read, so the consents can't be kept.
            using var backEnd = new FakeBackEnd();
            // Only these two routes answer here; every other path, including the read of the
            // card's data, gets 404 from FakeBackEnd.
            backEnd.Answer("/Card/GetCardAndToken", "{\"CodCard\":\"1000009\",\"AccessToken\":\"t-9\"}");
            backEnd.Answer("/Account/SetPassword", "true");
            Loyalty.Url = backEnd.Address;
            Assert.False(new Loyalty(53, "YOUR_APP_SECRET", 1001, Manager).RegisterUser(new UserLoginRegister { PhoneNumber = "919000000", Password = "x", AcceptPrivacyPolicy = true }, out token));
        }

        [Fact]
        public void PasswordsAreResetWithACodeOrChangedWithTheOldOne()
        {
            // The last argument asks for a six-digit code, which the test then reads from the
            // outbox.
            Assert.True(Card.UserResetPasswordSms("912345678", "hAsH123", 6));
            var code = LastMessage.Code;
            Assert.Equal(6, code.Length);
            // A wrong code is refused and leaves the old password in place.
            Assert.Equal(ChangePasswordResult.Error, Card.ChangePassword("1000001", "errado", "Nova1"));
            Assert.Equal(ChangePasswordResult.Ok, Card.ChangePassword("1000001", code, "Nova1"));
            // A code works only once: the second change with it fails.
            Assert.Equal(ChangePasswordResult.Error, Card.ChangePassword("1000001", code, "Outra1"));
            Assert.False(Card.Login("1000001", "Segredo1"));
            LogIn("1000001", "Nova1");
            // The two-argument overload changes the logged-in card's password and needs the
            // current one.
            Assert.Equal(ChangePasswordResult.Error, Card.ChangePassword("errada", "Nova2"));
            Assert.Equal(ChangePasswordResult.Ok, Card.ChangePassword("Nova1", "Nova2"));
            // The new password also works when logging in by phone.
            LogIn("912345678", "Nova2");

            // The text sent for this reset carries the card number.
            Assert.True(Card.UserResetPasswordSmsForCard("934567890", "351"));
            Assert.Contains("1000002", LastMessage.Text);
            // The email reset leaves a code in the outbox, which then changes the password when
            // given with the phone number.
            Assert.True(Card.UserResetPasswordEmail("bruno.costa@example.pt"));
            Assert.Equal(ChangePasswordResult.Ok, Card.ChangePassword("934567890", LastMessage.Code, "Bruno3"));
            Assert.False(Card.UserResetPasswordEmail("ninguem@example.pt"));
            Assert.False(Card.UserResetPasswordSms("910000000"));
        }

        [Fact]
        public void ValidationCodesTellKnownPhonesAndEmailsAndCardNumbersAreChecked()
        {
            Assert.True(Card.UsersExist("912345678", out var code));
            // An unknown phone gives false but still sends a six-digit code, and the out value is
            // that code.
            Assert.False(Card.UsersExist("917777777", out code, "+351", null, 6));
            Assert.Equal((6, code), (code.Length, LastMessage.Code));
            Assert.True(Card.UsersExistEmail("ana.silva@example.pt", out code));
            // For an unknown email the code is sent to that address.
            Assert.False(Card.UsersExistEmail("novo+app@example.pt", out code));
            Assert.Equal(("novo+app@example.pt", code), (LastMessage.To, LastMessage.Code));
            // A known phone gets the code back as the return value; an unknown one gets null.
            var signIn = Card.SendSecurityValidationCode("934567890");
            Assert.Equal(LastMessage.Code, signIn);
            Assert.Null(Card.SendSecurityValidationCode("917777777"));

            Assert.False(Card.CardAvailable("1000002"));
            Assert.True(Card.CardAvailable("915555555"));
            LogIn();
            // After the change the client's card code is the new number, and that number is no
            // longer available.
            Assert.NotNull(Card.ChangeCardNumber("915555555"));
            Assert.Equal("915555555", Card.Client.CodCartao);
            // A number held by another card gives null.
            Assert.Null(Card.ChangeCardNumber("1000002"));
            Assert.False(Card.CardAvailable("915555555"));
        }

        [Fact]
        public void CardInfoIsReadAndUpdated()
        {
            LogIn();
            var info = Card.GetCardInfo();
            Assert.Equal(("Ana Silva", "912345678", "Lisboa", new DateTime(1990, 4, 15)), (info.Nome, info.Telemovel, info.Localidade, info.Dn));
            Assert.Equal((true, false), (info.ACEITA_EMAIL_MARKETING, info.ACEITA_SMS_MARKETING));
            info.Nome = "Ana Sofia Silva";
            info.Localidade = "Porto";
            info.ACEITA_SMS_MARKETING = true;
            Assert.True(Card.UpdateCardInfo(info));
            // A fresh manager reads the changes back without logging in again.
            var read = NewManager().LoyaltyManager.GetCardInfo();
            Assert.Equal(("Ana Sofia Silva", "Porto", true), (read.Nome, read.Localidade, read.ACEITA_SMS_MARKETING));
            info.Email = "bruno.costa@example.pt";
            // Saving with another card's email is refused.
            Assert.False(Card.UpdateCardInfo(info));

            Assert.True(Card.ChangeAccountEmail("ana.sofia@example.pt"));
            Assert.False(Card.ChangeAccountEmail("bruno.costa@example.pt"));
            Assert.Equal("912345678", Card.GetCardForEmail("ana.sofia@example.pt"));
            Assert.Equal("1000001", Card.GetCardForPhone("912345678", "351"));
            // The right phone with the wrong country code finds no card.
            Assert.Null(Card.GetCardForPhone("912345678", "34"));
            Assert.Null(Card.GetCardInfo("sessao-desconhecida"));
            // Quotes in the name must survive GetJson, so the parsed value equals the original
            // string.
            info.Nome = "Ana \"Sofia\" Silva";
            Assert.Equal(info.Nome, (string)JObject.Parse(info.GetJson())["Nome"]);
        }

        [Fact]
        public void AnEmailIsLinkedToACardWithAPassword()
        {
            // A phone finds its card code and a token, and that token can read the card even
            // though no one is logged in.
            Assert.Equal("1000003", Card.GetCardAndToken("965432100", out var token));
            Assert.Equal("Carla Mendes", Card.GetCardInfo(token).Nome);
            Assert.False(Card.SendLinkEmailAccountToken("ana.silva@example.pt"));
            // Linking a password is refused before a link token has been sent for the card.
            Assert.False(Card.LinkAccountPassword("1000003", "Carla2025"));
            Assert.True(Card.SendLinkEmailAccountToken("carla.mendes@example.pt"));
            Assert.Equal("carla.mendes@example.pt", LastMessage.To);
            // After the token is sent, linking is refused for a different card and accepted for
            // the right one.
            Assert.False(Card.LinkAccountPassword("1000001", "Carla2025"));
            Assert.True(Card.LinkAccountPassword("1000003", "Carla2025"));
            Assert.True(Card.LoginWithEmail("carla.mendes@example.pt", "Carla2025"));
        }

        [Fact]
        public void QuestionnaireAnswersAreKeptAndSurveysAnsweredInTheAppLanguage()
        {
            LogIn();
            var form = Card.GetQuestionsAndAnswers();
            // The seeded form has two questions and six options, plus one choice already answered
            // by this card.
            Assert.Equal((2, 6, 1m, "1000001"), (form.Questions.Count, form.Options.Count, form.ChoiceAnswers.Single().OptionNumber, form.ChoiceAnswers.Single().CardCode));
            OBLEROChoiceAnswer Choice(int question, int option) => new OBLEROChoiceAnswer { QuestionCode = question, GroupCode = 1, OptionNumber = option };
            // Two choices for question 1 and a free text for question 2 are accepted.
            Assert.True(Card.SaveQuestionsAndAnswers(form.Questions, new[] { Choice(1, 2), Choice(1, 3) }, new[] { new OBLEROFreeTextAnswer { QuestionCode = 2, GroupCode = 1, Text = "Alergia a marisco" } }));
            form = Card.GetQuestionsAndAnswers();
            // Saving replaces the earlier choice instead of adding to it.
            Assert.Equal(new[] { 2m, 3m }, form.ChoiceAnswers.Select(a => a.OptionNumber));
            Assert.Equal("Alergia a marisco", form.FreeTextAnswers.Single().Text);
            // Three choices, an option that does not exist and a free text on a choice question
            // are each refused.
            Assert.False(Card.SaveQuestionsAndAnswers(null, new[] { Choice(1, 1), Choice(1, 2), Choice(1, 3) }, null));
            Assert.False(Card.SaveQuestionsAndAnswers(null, new[] { Choice(1, 9) }, null));
            Assert.False(Card.SaveQuestionsAndAnswers(null, null, new[] { new OBLEROFreeTextAnswer { QuestionCode = 1, GroupCode = 1, Text = "Marisco" } }));

            // With the pt-PT locale the survey texts come in Portuguese.
            Assert.Equal(new[] { "Como avalia a sua última visita?", "O que podemos melhorar?", "Recomendaria o restaurante a um amigo?" }, Card.GetSurveyQuestions(1).Select(q => q.Texto));
            // Changing CurrentLanguage on the same manager switches the language of later calls.
            Manager.CurrentLanguage = new Language { LanguageID = 2, Locale = "en-US" };
            Assert.Equal((Pergunta.TipoPergunta.Classificacao, "How would you rate your last visit?"), (Card.GetSurveyQuestions(1)[0].Tipo, Card.GetSurveyQuestions(1)[0].Texto));
            // An unknown survey gives null.
            Assert.Null(Card.GetSurveyQuestions(99));
            Assert.True(Card.SendSurveyResponse(new List<Resposta> { new Resposta { IDPergunta = 11, Classificacao = 4 }, new Resposta { IDPergunta = 12, RespostaLivre = "Mais pratos vegetarianos" } }));
            // A rating of 9 is refused where 4 was accepted, and an answer with neither rating nor
            // text is refused too.
            Assert.False(Card.SendSurveyResponse(new List<Resposta> { new Resposta { IDPergunta = 11, Classificacao = 9 } }));
            Assert.False(Card.SendSurveyResponse(new List<Resposta> { new Resposta { IDPergunta = 12 } }));
        }

        [Fact]
        public void StoresBrandsAndContentPagesComeInTheAppLanguage()
        {
            var stores = Card.GetStores();
            Assert.Equal(new[] { "L001", "L002", "L003", "L004" }, stores.Select(s => s.cod_loja));
            // The fourth store has no booking store ID.
            Assert.Equal(new long?[] { 101, 102, 103, null }, stores.Select(s => s.booking_loja_id));
            Assert.Equal(101, stores[0].Store.store.StoreID);
            // Points close to the first store's location give a distance under 1.
            Assert.True(stores[0].GetDistance(new GoogleMapPlaceAPI.Location { lat = 38.71, lng = -9.14 }) < 1);

            var brands = Card.GetSBrands();
            Assert.Equal(new[] { "Mar Salgado", "Forno da Vila", "Horta Viva" }, brands.Select(b => b.Nome));
            // Only the first two brands have a delivery URL.
            Assert.Equal(new[] { 1, 2 }, brands.Where(b => !string.IsNullOrEmpty(b.URL_Delivery)).Select(b => b.Id));
            var concepts = Card.GetCMS(6);
            Assert.Equal(new[] { "Peixe fresco todos os dias", "A nossa história" }, concepts.Where(c => c.MarcaId == 1).Select(c => c.Titulo));
            Assert.Equal("Conceito", concepts[0].ParentName);
            // The counts are for four other content groups, each asserted as seeded.
            Assert.Equal((2, 3, 3, 2), (Card.GetCMS(1).Count, Card.GetCMS(7).Count, Card.GetCMS(16).Count, Card.GetCMS(94).Count));
            Assert.Equal("Ver o forno#cms6#", Card.GetCMS(7)[1].Link);

            // A manager with the en-US locale gets the translated brand and content titles.
            var english = NewManager(locale: "en-US").LoyaltyManager;
            Assert.Equal("Mar Salgado Seafood", english.GetSBrands()[0].Nome);
            Assert.Equal(("Fresh fish every day", "Concept"), (english.GetCMS(6)[0].Titulo, english.GetCMS(6)[0].ParentName));
            // A page with no English title keeps its Portuguese one.
            Assert.Equal("Da horta para a mesa", english.GetCMS(6).Single(c => c.MarcaId == 3).Titulo);

            LogIn();
            // Once logged in, the second argument adds a personal item at the end of the list.
            Assert.Equal("Tens uma sobremesa à tua espera", Card.GetCMS(7, true).Last().Titulo);
        }

        [Fact]
        public void PointsRankingStatisticsAndTransactionsFollowTheCard()
        {
            LogIn();
            // 820 points convert to 8.20, which is 100 points for each unit.
            Assert.Equal((820, 8.20m), (Card.Getpoints(), Card.GetConvertedPoints()));
            var rank = Card.GetCurrentRanking();
            Assert.Equal((2L, 820, 420), (rank.Position, rank.Points, rank.PointsToTop));
            var statistic = Card.GetCardStatistic();
            Assert.Equal((829d, 150d, 1, 4d), (statistic.PointsEarned, statistic.PointsRedeemed, statistic.NRedeemed, statistic.Discount));
            var discounts = Card.GetCardStatisticDiscounts();
            // Each statistics call returns its own object.
            Assert.NotSame(statistic, discounts);
            Assert.Equal(1, discounts.NRedeemed);

            var transactions = Card.GetTransactions();
            // Transactions come newest first.
            Assert.Equal(new[] { 90004m, 90003m, 90002m, 90001m }, transactions.Select(t => t.COD_TRANSACCAO));
            // Item details are only filled when asked for, as in GetTransactionsWithItemsDetails
            // below.
            Assert.Null(transactions[0].ItemsDetails);
            // minDate five days back keeps only the two latest transactions.
            Assert.Equal(new[] { 90004m, 90003m }, Card.GetTransactions(minDate: DateTime.Today.AddDays(-5)).Select(t => t.COD_TRANSACCAO));
            var detailed = Card.GetTransactionsWithItemsDetails(90001, withItems: true).Single();
            Assert.Equal(("Bacalhau à Brás", 2), (detailed.ItemsDetails[0].PRODUTO_DESC, detailed.Items.Count));
            // The two days are today and five days ago. Today's 0.62 earned is 5% of its 12.40
            // paid.
            var days = Card.GetTransactionsTopDays(2);
            Assert.Equal(new[] { DateTime.Today, DateTime.Today.AddDays(-5) }, days.Resume.Select(d => d.DATA));
            Assert.Equal((12.40m, 0.62m, 2), (days.Resume[0].VALOR_PAGO, days.Resume[0].VALES_DESCONTO_GANHO.Value, days.Transactions.Count));

            // A QR code registers once; repeating it and the two other codes are refused.
            Assert.True(Card.RegisterTransactionQRCode("QR-L001-000123"));
            Assert.False(Card.RegisterTransactionQRCode("QR-L001-000123"));
            Assert.False(Card.RegisterTransactionQRCode("QR-L002-000456"));
            Assert.False(Card.RegisterTransactionQRCode("QR-NAO-EXISTE"));
            // Points grow by 218 from the registered transaction and by 100 more, giving 1138.
            Assert.Equal(820 + 218 + 100, Card.Getpoints());
            Assert.Contains(Card.GetTransactions(), t => t.COD_TRANSACCAO == 90201 && t.Pontos == 218);
            var building = Card.VoucherUnderConstruction(true);
            // The voucher being built now totals 34.20 in purchases, and 1.71 is 5% of it.
            Assert.Equal((34.20m, 1.71m), (building.ComprasAcumuladasDia, building.ValeDesconto));
        }

        [Fact]
        public void VouchersAreListedAndOneIsActive()
        {
            LogIn();
            var vouchers = Card.GetClientVouchers();
            // The order of this list differs from the voucher numbers, and only 5001 is active at
            // the start.
            Assert.Equal(new[] { 5001, 5002, 5005, 5003, 5004 }, vouchers.Select(v => v.COD_VALE));
            Assert.Equal(new[] { 1, 2, 1, 8, 8 }, vouchers.Select(v => v.COD_TIPOVALE));
            Assert.Equal((4L, 1, "Mar Salgado"), (vouchers[4].cod_desafio.Value, vouchers[1].MultiMarcas.Value, vouchers[1].Marca));
            Assert.Equal(new[] { 5001 }, vouchers.Where(v => !v.INACTIVO).Select(v => v.COD_VALE));
            Assert.Equal(12.40m, Card.VoucherUnderConstruction().ComprasAcumuladasDia);
            Assert.Equal(new[] { 5006 }, Card.GetVoucherClientListRedeemed().Select(v => v.COD_VALE));
            Assert.Equal(5, Card.GetVoucherClientList().Count);

            // Activating 5002 makes it the only active voucher, so activating one turns the other
            // off.
            Assert.True(Card.ActiveVoucher(5002));
            Assert.Equal(new[] { 5002 }, Card.GetClientVouchers(true).Where(v => !v.INACTIVO).Select(v => v.COD_VALE));
            // An already redeemed voucher cannot be activated.
            Assert.False(Card.ActiveVoucher(5006));
            // 5005 is a promotion voucher: the plain call refuses it and ActivePromotionVoucher
            // accepts it.
            Assert.False(Card.ActiveVoucher(5005));
            Assert.True(Card.ActivePromotionVoucher(5005));
            var promotion = Card.GetPromotionVouchers().Single();
            Assert.Equal((PromotionVoucher.ESTADOENUM.activo, "VERAO-0001"), (promotion.ESTADOEnum, promotion.VOUCHER));
            // An ordinary voucher is refused by the promotion call.
            Assert.False(Card.ActivePromotionVoucher(5001));
        }

        [Fact]
        public void PromotionCodesGiveOneVoucherEachWithinTheLimit()
        {
            LogIn("1000002", "Segredo2");
            // Each outcome maps to its own ActiveVoucherResult value rather than a plain failure.
            Assert.Equal(ActiveVoucherResult.InvalidVoucherNumber, Card.CreateForExternalVoucher("NAO-EXISTE"));
            Assert.Equal(ActiveVoucherResult.Ok, Card.CreateForExternalVoucher("VERAO-0002"));
            // A voucher made from a promotion code starts inactive when the second argument is
            // left out.
            Assert.Equal(PromotionVoucher.ESTADOENUM.inactivo, Card.GetPromotionVouchers().Single(v => v.VOUCHER == "VERAO-0002").ESTADOEnum);
            Assert.Equal(ActiveVoucherResult.PromotionCodeAllreadyUsed, Card.CreateForExternalVoucher("VERAO-0001"));
            // This card has reached its limit of promotion vouchers, so a third code is refused.
            Assert.Equal(ActiveVoucherResult.VoucherLimitExceded, Card.CreateForExternalVoucher("VERAO-0003"));

            Card.Logout();
            LogIn();
            // A code used by one card is refused for another.
            Assert.Equal(ActiveVoucherResult.PromotionCodeAllreadyUsed, Card.CreateForExternalVoucher("VERAO-0002"));
            // Passing false gives a voucher that is active at once.
            Assert.Equal(ActiveVoucherResult.Ok, Card.CreateForExternalVoucher("BEMVINDO-A1", false));
            Assert.False(Card.GetClientVouchers(true).Single(v => v.COD_PROMO == 11).INACTIVO);

            // A refusal whose body is not JSON is an error, not a crash.
            using var backEnd = new FakeBackEnd();
            backEnd.Routes["/Vouchers/CreateForExternalVoucher"] = (request, body) => (400, "<html>Bad Request</html>");
            Loyalty.Url = backEnd.Address;
            Assert.Equal(ActiveVoucherResult.Error, new Loyalty(53, "YOUR_APP_SECRET", 1001, Manager).CreateForExternalVoucher("VERAO-0004"));
        }

        [Fact]
        public void PrizesAreRedeemedWithPointsAndStock()
        {
            LogIn();
            // Clearing the end date of prize 1 keeps it open whatever today is.
            Server.Loyalty.Prizes.Single(p => (int)p["Code"] == 1)["Date_End"] = null;
            var prizes = Card.GetAvailablePrizes();
            Assert.Equal((4, true, false, true), (prizes.Count, prizes.Single(p => p.Code == 3).isSoldOff, prizes.Single(p => p.Code == 4).isActive, prizes.Single(p => p.Code == 1).isActive));
            // Selects two units of prize 1 for the next redemption.
            Manager.LoyaltyPrizesSelect[1] = 2;
            // Without a store code the redemption is refused.
            Assert.False(Card.RedeemPrizes("Ana Silva", null, null, null));
            Assert.True(Card.RedeemPrizes("Ana Silva", null, null, null, "L001"));
            // Two units take 820 down to 520, 150 points each, and the redeemed count goes from 1
            // to 3.
            Assert.Equal((520, 18), (Card.Getpoints(), Card.GetAvailablePrizes().Single(p => p.Code == 1).Stock));
            Assert.Equal(3, Card.GetCardStatistic(true).NRedeemed);

            // per-card limit, too few points, sold out, not yet open
            foreach (var code in new[] { 1, 2, 3, 4 })
            {
                // A new dictionary per prize, so each attempt carries one prize only.
                Manager.LoyaltyPrizesSelect = new Dictionary<int, int> { [code] = 1 };
                Assert.False(Card.RedeemPrizes("Ana Silva", "Rua Augusta, 100", "1100-148", "Lisboa"));
            }
            // The failed attempts take no points.
            Assert.Equal(520, Card.Getpoints());
        }

        [Fact]
        public void ChallengesShowProgressTrophiesAndInvites()
        {
            LogIn();
            var challenges = Card.GetClientChallenges();
            // The second challenge is not completed and needs 4 for its target progress.
            Assert.Equal(new[] { true, false, false, true }, challenges.Select(c => c.IsCompleted));
            Assert.Equal((4, 1, 100L), (challenges[1].TargetProgress, challenges[3].available_vouchers.Value, challenges[3].ChallengesTrophies.Single().TrophieId));
            Assert.Equal(new[] { 4L }, Card.GetClientChallengesByTrophies(new List<long> { 100 }).Select(c => c.Id));
            Assert.Equal(new[] { 3L }, Card.GetClientInviteChallenges().Select(c => c.Id));

            var invite = new ChallengesInviteRequest { ChallengeCode = 3, MobilePhone = "917000001", URLString = "https://convite.example.pt/ana", Invite_Name = "Rui" };
            // A first invite returns a positive ID and sends an SMS to the invited phone.
            Assert.True(Card.RegisterChallengeInvite(invite) > 0);
            Assert.Equal("917000001", LastMessage.To);
            // The same invite again, a phone of an existing client and a challenge that is not an
            // invite challenge each return -1.
            Assert.Equal(-1, Card.RegisterChallengeInvite(invite));
            Assert.Equal(-1, Card.RegisterChallengeInvite(new ChallengesInviteRequest { ChallengeCode = 3, MobilePhone = "934567890" }));
            Assert.Equal(-1, Card.RegisterChallengeInvite(new ChallengesInviteRequest { ChallengeCode = 2, MobilePhone = "917000002" }));
            // The accepted invite counts 1 toward challenge 3's progress.
            Assert.Equal(1, Card.GetClientChallenges(true).Single(c => c.Id == 3).TargetProgress);
        }

        [Fact]
        public void ExternalCardsPaymentOptionsAndForgettingTheCard()
        {
            LogIn();
            // A new external card links; one already on the card is refused, and the list then
            // holds both.
            Assert.True(Card.LinkExternalCard("EXT-9900002"));
            Assert.False(Card.LinkExternalCard("EXT-7788001"));
            Assert.Equal(new[] { "EXT-7788001", "EXT-9900002" }, Card.GetExternalCards().Select(c => c.EXTERNAL_CARD));

            Assert.True(Card.GetMBWay());
            Assert.True(Card.SetMBWay(false));
            Assert.False(Card.GetMBWay());
            // Setting only qrcoderansom leaves the payment flag turned off just before still
            // false.
            Assert.True(Card.SetCardPayInformation(new CardPaymentInformation { qrcoderansom = true }));
            var payment = Card.GetCardPayInformation();
            Assert.Equal(((bool?)false, (bool?)true), (payment.mbway, payment.qrcoderansom));

            // After forgetting, the card's data cannot be read and its password no longer logs in.
            Assert.True(Card.ForgetClient());
            Assert.Null(Card.GetCardInfo());
            Assert.False(Card.Login("1000001", "Segredo1"));
        }

        [Fact]
        public void CallsFromAnotherAppOrWithoutASessionAreRefused()
        {
            var other = NewManager("OUTRA_APP").LoyaltyManager;
            // A manager made with a different app secret cannot log in and gets no brands.
            Assert.False(other.Login("1000001", "Segredo1"));
            Assert.Empty(other.GetSBrands());
            // With no one logged in, points and vouchers come back as null.
            Assert.Null(Card.Getpoints());
            Assert.Null(Card.GetClientVouchers());
        }
    }
}
