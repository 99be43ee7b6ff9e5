/*
 * Runs the till features against the in-memory back end with card 1000002 logged in for each test.
 * Carts are built by one helper for store 101 so orders, loyalty rebates and table accumulation
 * can be traced in euros: products 1001 and 1003 together come to 26. Table tests tie orders to a
 * QR-read table until payment closes it; the kiosk test moves an anonymous transaction to the
 * logged-in client. Loyalty tests follow a card's token through rebates, reset, ordering and
 * abort, then the external provider's code, authorization and PIN limits, and the bracelet
 * balances.
 */
using Backend;
using RestaurantApp.Model;
using System;
using System.Linq;
using System.Threading.Tasks;
using Xunit;
using static RestaurantApp.Cart;

namespace RestaurantApp.Tests
{
    /// <summary>
    /// Tables and QR codes, loyalty at the till, the external loyalty provider and the meal-voucher
    /// bracelets against the back-end stand-in: store 101 has tables 5 ("MESA-101-5") and 7, card
    /// 1000002 (Bruno) an active 7,50 € voucher 5101 and 1240 points, external card ZL-550011 PIN 2468.
    /// </summary>
    public class TillTests : BackendTests
    {
        /// <summary>
        /// Base of every QR code read below; the store id, table code or transaction id follows it.
        /// </summary>
        private const string Site = "https://restaurants.booking.example/";
        private readonly Manager Manager;
        /// <summary>
        /// 13:00 today, used as the time of every order and payment.
        /// </summary>
        private static readonly DateTime Lunch = DateTime.Today.AddHours(13);

        public TillTests()
        {
            Manager = LoggedIn();
        }

        /// <summary>
        /// A manager with Bruno logged in by his loyalty card.
        /// </summary>
        private Manager LoggedIn()
        {
            var manager = NewManager();
            manager.LoyaltyManager.Login("1000002", "Segredo2");
            return manager;
        }

        /// <summary>
        /// Each call creates a new cart for store 101 and makes it current, so a test that orders
        /// twice deletes the old cart first.
        /// </summary>
        private Cart CartOf(Manager manager, DeliveryTypeEnum deliveryType, params long[] products)
        {
            manager.CreateCart(101);
            var cart = manager.CurrentCart;
            cart.DeliveryType = deliveryType;
            foreach (var id in products)
                cart.Add(manager.GetProduct(manager.GetStore(101), id));
            return cart;
        }

        [Fact]
        public void ATableAccumulatesItsOrdersUntilItIsPaid()
        {
            // Reading the table code ties later orders of this manager to table 5 until the table
            // is paid.
            Assert.Equal(QRCodeResult.ErrorResult.QRCodeTable_OK, Manager.ReadQRCode(Site + "101#MESA-101-5").Result);
            Assert.Equal(ValidationResult.OK, CartOf(Manager, DeliveryTypeEnum.DeliverHere, 1001).Order(Lunch));
            Manager.DeleteCart(101);
            Assert.Equal(ValidationResult.OK, CartOf(Manager, DeliveryTypeEnum.DeliverHere, 1003).Order(Lunch));
            // Both orders share one process id; the first order's id is checked against the
            // table's accumulator.
            var process = Server.Middleware.Orders[0].ProcessID;

            Assert.Equal(process, Manager.GetAccumulatorDetails(101).SymeLioProcessID);
            Assert.Equal(process, Manager.GetPendingAccumulatorOrder().SymeLioProcessID);
            Assert.NotNull(Manager.GetTableDetails("MESA-101-5", 101));
            Assert.Null(Manager.GetTableDetails("MESA-102-1", 101));
            // The accumulated total is 26, the two products ordered at the table.
            Assert.Equal(26m, (decimal)Newtonsoft.Json.Linq.JObject.FromObject(Server.Middleware.AccumulatorDetails(Server.Middleware.Table("MESA-101-5")))["Total"]);
            // Asking for the bill of an unknown table returns false, and only table 5 is recorded.
            Assert.True(Manager.RequestBill("MESA-101-5", 101));
            Assert.False(Manager.RequestBill("MESA-101-9", 101));
            Assert.Equal(new[] { "MESA-101-5" }, Server.Middleware.BillRequests);

            var other = LoggedIn();
            // Another manager finds no process on table 7, finds table 5's by the name "esplanada
            // 5", and gets null for a table 9 that does not exist.
            Assert.Null(other.GetAccumulatorDetails(101, 7).SymeLioProcessID);
            Assert.Equal(process, other.GetAccumulatorDetailsByTableName(101, "esplanada 5").SymeLioProcessID);
            Assert.Null(other.GetAccumulatorDetails(101, 9));

            // The payment id comes from the payment call and is marked paid, after which the table
            // no longer holds a pending order or token.
            Server.Middleware.MarkPaid(Manager.PayWithSIBS(new PaymentMethodStore() { StoreId = 101, MethodTypeId = 7 }, Lunch).TransactionPaymentID);
            Assert.Null(Manager.GetPendingAccumulatorOrder());
            Assert.Null(Manager.GetAccumulatorToken());

            // Table MESA-102-1 belongs to store 102, so an order from a store-101 cart is rejected
            // as an invalid QR code.
            Manager.ReadQRCode(Site + "101#MESA-102-1");
            Manager.DeleteCart(101);
            Assert.Equal(ValidationResult.InvalidQRCode, CartOf(Manager, DeliveryTypeEnum.DeliverHere, 1001).Order(Lunch));
        }

        [Fact]
        public void QRCodesOfAStoreAndOfAKioskTransaction()
        {
            // Clearing storage first leaves the kiosk manager with no saved login or loyalty
            // token.
            Storage.Values.Clear();
            var kiosk = NewManager();
            CartOf(kiosk, DeliveryTypeEnum.TakeAway, 1001).Order(Lunch);
            long transactionId = kiosk.CurrentCart.TransactionId.Value;
            // Without a login the kiosk cannot claim its own transaction.
            Assert.Equal(QRCodeResult.ErrorResult.TransactionKiosque_needLogin, kiosk.ReadQRCode(Site + $"101/{transactionId}").Result);

            // The logged-in manager reading the same code takes the transaction, and the order
            // becomes client 5001's.
            var read = Manager.ReadQRCode(Site + $"101/{transactionId}");
            Assert.Equal((QRCodeResult.ErrorResult.TransactionKiosque_OK, transactionId), (read.Result, read.TransactionID.Value));
            Assert.Equal(5001, Server.Middleware.Orders.Single().ClientID);
            read = Manager.ReadQRCode(Site + "102");
            Assert.Equal((QRCodeResult.ErrorResult.Store_OK, "Forno da Vila Boavista"), (read.Result, read.Store.entity.Name));
            // A non-numeric store part is invalid, and an unknown transaction id gives null
            // instead of an error result.
            Assert.Equal(QRCodeResult.ErrorResult.Store_Invalid, Manager.ReadQRCode(Site + "loja").Result);
            Assert.False(Manager.SetClient(1));
            Assert.Null(Manager.ReadQRCode(Site + "101/1"));
        }

        [Fact]
        public async Task LoyaltyAtTheTillLowersTheTotalAbortGivesItBackAndAnOrderUsesIt()
        {
            var cart = CartOf(Manager, DeliveryTypeEnum.TakeAway, 1003, 1001);
            // An unknown card number gives null; the real card lists its one active voucher.
            Assert.Null(await cart.SetLoyaltyCard("9999999"));
            var card = await cart.SetLoyaltyCard("1000002");
            Assert.Equal(new[] { "5101" }, card.Vouchers.Select(v => v.ID));
            // The token is saved in storage under LoyaltyToken.
            Assert.Contains("\"LoyaltyToken\":\"" + card.Token, Storage.Values["LoyaltyToken"]);

            // Rebates queue up and apply together: voucher 5101 at 7.50 plus 2 in money gives 9.5
            // off 26, leaving 16.5; the unknown 5102 is reported invalid.
            cart.RebateLoyaltyAllVouchers();
            cart.RebateLoyaltyVoucher("5102");
            cart.RebateLoyaltyMoney(2);
            Assert.Equal(ValidationResult.OK, cart.ApplyLoyalty());
            // The whole 9.5 discount falls on the first line.
            Assert.Equal((9.5m, 16.5m, "5102", 9.5m), (cart.DiscountLoyalty, cart.TotalWithDiscount, cart.InvalidVouchers, cart.Lines[0].LineLoyaltyDiscountValue.Value));
            // Applying loyalty issues a new token for the cart.
            Assert.NotEqual(card.Token, cart.LoyaltyToken);
            var elsewhere = CartOf(LoggedIn(), DeliveryTypeEnum.TakeAway, 1001);
            // While held by this cart the voucher is not offered to another session of the same
            // card.
            Assert.Empty((await elsewhere.SetLoyaltyCard("1000002")).Vouchers);

            // ResetLoyalty releases it, so a fresh session sees voucher 5101 again.
            cart.ResetLoyalty();
            Assert.Equal(new[] { "5101" }, (await CartOf(LoggedIn(), DeliveryTypeEnum.TakeAway).SetLoyaltyCard("1000002")).Vouchers.Select(v => v.ID));
            await Manager.SetLoyaltyCard("1000002", 101);
            cart.RebateLoyaltyVoucher("5101");
            // After the manager reloads the card, only the voucher is rebated: the order totals 26
            // - 7.50 = 18.5, points stay at 1240 and the voucher gets a redemption date.
            Assert.Equal(ValidationResult.OK, cart.ApplyLoyaltyForMB());
            Assert.Equal(ValidationResult.OK, cart.Order(Lunch));

            var bruno = Server.Loyalty.Clients.Single(c => c.CodCartao == "1000002");
            Assert.Equal((18.5m, 1240), (Server.Middleware.Orders.Single().Total, bruno.Points));
            Assert.NotNull(bruno.Vouchers.Single(v => v.COD_VALE == 5101).DATA_RESGATE);
            // Once the order has gone through, aborting the loyalty session returns false.
            Assert.False(Manager.AbortLoyalty(101, cart.LoyaltyToken, cart.ID.ToString(), "1000002", null));

            cart.RebateLoyaltyMoney(2);
            // Clean drops the money queued after the order.
            cart.Clean();
            Assert.Null(cart.LoyaltyValueToRebate);
        }

        [Fact]
        public async Task TheClientsCardsAndASavedLoyaltySession()
        {
            // Card 1 can be deleted only once.
            Assert.Equal(new long[] { 1 }, (await Manager.GetLoyaltyCardsAsync()).Select(c => c.ID));
            Assert.True(await Manager.DeleteLoyaltyCard(1));
            Assert.False(await Manager.DeleteLoyaltyCard(1));

            var cart = CartOf(Manager, DeliveryTypeEnum.TakeAway, 1001);
            // save: true registers the card again for the client, so the list has one card.
            Assert.NotNull(await cart.SetLoyaltyCard("1000002", save: true));
            Assert.Single(await Manager.GetLoyaltyCardsAsync());
            // Aborting the saved session removes the stored token and marks the server session
            // ABORTED.
            Manager.AbortSavedLoyalty();
            Assert.False(Storage.Values.ContainsKey("LoyaltyToken"));
            Assert.Equal("ABORTED", Server.Middleware.LoyaltySessions.Single().Status);
            cart.CleanLoyalty();
            Assert.Null(cart.LoyaltyCard);
        }

        [Fact]
        public async Task TheExternalProviderChecksTheIdentityCodeTheCardValueAndThePin()
        {
            // An unknown card number gives no channels.
            Assert.NotNull(await Manager.ZalrenoObtainCommunicationChannels("ZL-550011"));
            Assert.Null(await Manager.ZalrenoObtainCommunicationChannels("ZL-000000"));
            // An identity code is rejected before one has been sent.
            Assert.False(await Manager.ZalrenoValidateIdentityCode("ZL-550011", "123456", 101));
            Assert.True(await Manager.ZalrenoSendIdentityCode("ZL-550011", Manager.ZalrenoChannel.cellphone));
            // The last outbox entry holds the code sent to the card's mobile number.
            var sent = Server.Loyalty.Outbox.Last();
            Assert.Equal("916000111", sent.To);
            // Authorization to use card value is refused until the identity code is validated.
            Assert.False(await Manager.ZalrenoObtainCardValueUseAuthorization("ZL-550011", "916000111", 101, 10m));
            Assert.True(await Manager.ZalrenoValidateIdentityCode("ZL-550011", sent.Code, 101));

            var cart = CartOf(Manager, DeliveryTypeEnum.TakeAway, 1001);
            Assert.Equal("ZL-550011", (await cart.SetLoyaltyCard("ZL-550011")).ExtraInfo);
            // The cart asks for 10 and gets it, but 15 is refused.
            Assert.True(await cart.ZalrenoObtainCardValueUseAuthorization("916000111", 10m));
            Assert.False(await cart.ZalrenoObtainCardValueUseAuthorization("916000111", 15m));
            Assert.True((await cart.LoyaltyValidatePIN("2468")).Response);
            // Three wrong PINs in a row block the card on the third.
            for (int i = 1; i <= 3; i++)
                Assert.Equal(i == 3, (await Manager.ZalrenoValiatePin("1111", "ZL-550011", 101)).Blocked);
            // Once blocked, even the right PIN is refused and the response still reports the
            // block.
            var blocked = await Manager.ZalrenoValiatePin("2468", "ZL-550011", 101);
            Assert.Equal((false, true), (blocked.Response, blocked.Blocked));
        }

        [Fact]
        public void MealVoucherBraceletsShowTheirBalanceAndHistory()
        {
            // The last argument is passed as a string: with 101 and "false" the balance is 18.75,
            // with no store and "true" 100.
            Assert.Equal(18.75m, Manager.GetPendingBalanceFromNFCSerialNumber("04A1B2C3D4E5", 101, "false"));
            Assert.Equal(100m, Manager.GetPendingBalanceFromNFCSerialNumber("04A1B2C3D4E5", null, "true"));
            // An unknown serial gives a zero balance.
            Assert.Equal(0m, Manager.GetPendingBalanceFromNFCSerialNumber("FFFF", 101, "false"));
            // With no store the history has two entries; store 101 keeps one of them.
            Assert.Equal(2, Manager.Get360TransactionHistoryFromNFCSerialNumber("04A1B2C3D4E5", null, "false").Count);
            Assert.Single(Manager.Get360TransactionHistoryFromNFCSerialNumber("04A1B2C3D4E5", 101, "false"));
        }
    }
}
