/*
 * Each test gets a fresh OrderTests instance, so the constructor logs the seeded client in before
 * every test. CartOf makes the Manager's current take-away cart for a store and fills it through
 * Product, which reads products from the Manager's store data. Orders and payments land in the
 * middleware state, which assertions read through Server.Middleware, with LastPayment as the
 * newest payment record. Lunch gives an order time when both stores are open, and tests that
 * change the process culture restore it in a finally block.
 */
using Backend;
using RestaurantApp.Model;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Xunit;
using static RestaurantApp.Cart;

namespace RestaurantApp.Tests
{
    /// <summary>
    /// The cart's and the Manager's order, payment, wallet and transaction jobs against the back-end
    /// stand-in, whose payments stay pending until the test settles them (MarkPaid, MarkRejected).
    /// Client 5001 "bruno.costa" orders; store 101 sells in every day from 12:00, store 102 prices
    /// on the app (values sent) and manages stock.
    /// </summary>
    public class OrderTests : BackendTests
    {
        private readonly Manager Manager;
        /// <summary>
        /// One store-101 payment method reused by most pay calls; the method called decides how the
        /// cart is paid.
        /// </summary>
        private readonly PaymentMethodStore Card = new PaymentMethodStore() { StoreId = 101, MethodTypeId = 7, ExternalAPI = "gateway", ExternalAPIKey = "gateway-key" };

        /// <summary>
        /// Next Wednesday at 13:00, when both stores are open.
        /// </summary>
        private static readonly DateTime Lunch = DateTime.Today.AddDays(((int)DayOfWeek.Wednesday - (int)DateTime.Today.DayOfWeek + 7) % 7).AddHours(13);

        public OrderTests()
        {
            // The constructor runs anew for each test, so every test starts with its own logged-in
            // Manager.
            Manager = NewManager();
            Assert.True(Manager.UserLogin("bruno.costa", "Robalo#2025"));
        }

        private SectionProductObject Product(long storeId, long id)
        {
            return Manager.GetProduct(Manager.GetStore(storeId), id);
        }

        /// <summary>
        /// A take-away cart of the store with the given products, one unit each.
        /// </summary>
        private Cart CartOf(long storeId, params long[] products)
        {
            // CreateCart sets CurrentCart, which the next line reads, so both calls must happen in
            // this order.
            Manager.CreateCart(storeId);
            var cart = Manager.CurrentCart;
            cart.DeliveryType = DeliveryTypeEnum.TakeAway;
            foreach (var id in products)
                cart.Add(Product(storeId, id));
            return cart;
        }

        /// <summary>
        /// Last throws when no payment exists yet, so read it only after a pay call.
        /// </summary>
        private MiddlewareState.Payment LastPayment => Server.Middleware.Payments.Last();

        [Fact]
        public void AnOrderOfTwoProductsAndAMenuIsKeptWithTheRightTotal()
        {
            var cart = CartOf(101, 1005, 1003);
            cart.Add(Product(101, 1001), 2);
            cart.Add(Product(101, 1006), 1, ingredients: new List<SectionProductIngredient>() { new SectionProductIngredient() { ProductIngredientID = 1010, quantity = 1 } });
            // Remove with false drops the line that Add just returned, so 1002 reaches neither the
            // totals nor the order.
            cart.Remove(cart.Add(Product(101, 1002)), false);
            Assert.Equal((4m, 3m, 72.5m), (cart.Count, cart.CountLines, cart.Total));

            Assert.Equal(ValidationResult.OK, cart.Order(Lunch));

            var order = Server.Middleware.Orders.Single();
            Assert.Equal((cart.TransactionId.Value, cart.ShortTransactionId, 72.5m, 5001L, MiddlewareState.Ordered), (order.TransactionId, order.ShortTransactionId, order.Total, order.ClientID.Value, order.StatusID));
            // 1008 appears though no Add names it, right after 1003, so the order expands a cart
            // line into further products.
            Assert.Equal(new long[] { 1005, 1003, 1008, 1001, 1006 }, order.Products.Select(x => x.ProductId));

            Manager.DeleteCart(101);
            Assert.Empty(cart.Lines);
            cart = CartOf(101);
            // An empty cart is refused with StoreCommunicationFailure.
            Assert.Equal(ValidationResult.StoreCommunicationFailure, cart.Order(Lunch));
            cart.Add(Product(102, 2001));
            // A store-102 product in a store-101 cart is refused before anything is ordered, so
            // the order count stays one.
            Assert.Equal(ValidationResult.ProductNotAvailable, cart.OrderAndPayStoreCash(Card, 20, Lunch));
            Assert.Single(Server.Middleware.Orders);
        }

        [Fact]
        public void AnOrderCarriesItsProductsAndAResourceBookingWithItsExtra()
        {
            var cart = CartOf(101, 1001);
            var extra = new CartResourceExtra() { Resource = new ResourceExtra() { ResourceTypeExtraID = 1, Price = 2.5m }, Quantity = 2 };
            var booking = new CartResourceItem() { ResourceMatrixID = 12, ResourcePeriodID = 3, StartingTime = Lunch, EndingTime = Lunch };
            booking.AddExtra(extra);
            cart.Resources.Add(booking);
            Assert.Equal(2.5m, extra.Price);
            booking.Discount = 10;
            // The booking's 10% discount lowers the extra's unit price: 2.5 × (1 − 10/100) = 2.25.
            Assert.Equal(2.25m, extra.Price);

            Assert.Equal(ValidationResult.OK, cart.Order(Lunch));
            // The booking is not listed among the order's products.
            Assert.Equal(new long[] { 1001 }, Server.Middleware.Orders.Single().Products.Select(x => x.ProductId));
        }

        [Fact]
        public void ValidateSendsTheValuesWithDecimalDotsAndKeepsTheDiscount()
        {
            var culture = CultureInfo.CurrentCulture;
            // pt-PT writes decimals with a comma, which would show up in the message if the values
            // were formatted by culture.
            CultureInfo.CurrentCulture = new CultureInfo("pt-PT");
            try
            {
                var cart = CartOf(102);
                cart.Add(Product(102, 2001), 3);
                cart.Add(Product(102, 2003), 1, observations: "sem \"gelo\"");
                cart.GlobalDiscountPercentage = 10;

                Assert.Equal(ValidationResult.OK, cart.Validate(true));

                // A 10% global discount on a 30.00 subtotal gives 3 off and 27 left, formatted
                // with a dot despite the culture.
                Assert.Equal((3m, 27m, "Total: 27.00"), (cart.DiscountValue, cart.TotalWithDiscount, cart.LastValidationMessage));
                // Validate checks the cart with the store but does not place an order.
                Assert.Empty(Server.Middleware.Orders);
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }
        }

        [Fact]
        public void APaymentStaysUnpaidUntilTheProviderPaysItThenTheCardTokenIsSaved()
        {
            var cart = CartOf(101, 1001);

            // The payment stays pending, so the call reports PaymentFailed while a 9.5 payment
            // already waits under the cart's payment ID.
            Assert.Equal(ValidationResult.PaymentFailed, cart.OrderAndPayStoreCard(Card, Lunch));
            Assert.Equal(("PENDING", 9.5m, cart.CurrentPaymentId.Value), (LastPayment.Status, LastPayment.Amount, LastPayment.TransactionPaymentId));

            Server.Middleware.MarkPaid(LastPayment.TransactionPaymentId, "tok-4242");
            Assert.Equal(PaymentResult.success, cart.GetPaymentConfirmation());
            Assert.Equal(StatusCartEnum.PaymentOK, cart.StatusCart);
            // Marking the payment paid with a token lets the cart keep that card token for the
            // method.
            Assert.Equal("tok-4242", cart.GetCreditCardTokens(Card));

            // Paying a transaction that is already paid is refused, and the order stays in paid
            // status.
            Assert.Equal(ValidationResult.TransactionAlreadyPaid, cart.OrderAndPayStoreCash(Card, 20, Lunch));
            Assert.Equal(MiddlewareState.Paid, Server.Middleware.Orders.Single().StatusID);
        }

        [Fact]
        public void ACancelledPaymentIsRejectedAndTheTransactionCanBePaidAnew()
        {
            var cart = CartOf(101, 1001);
            Assert.Equal(ValidationResult.OK, cart.OrderAndPayPayPal(Card, "EC-7741", Lunch));
            Assert.Equal("https://www.paypal.example/checkoutnow?merchant=mar-salgado-chiado", Manager.GetPayPalURL(101));
            // A store without a configured URL gives null.
            Assert.Null(Manager.GetPayPalURL(103));

            Assert.True(cart.CancelPendingPayment());
            Assert.Equal(PaymentResult.rejected, cart.GetPaymentConfirmation());
            Assert.Equal(PaymentResult.rejected, Manager.GetPaymentConfirmation(cart.TransactionId.Value, Card));
            // Once cancelled, the payment is no longer pending, so a second cancel fails.
            Assert.False(cart.CancelPendingPayment());

            Assert.Equal(ValidationResult.OK, cart.OrderAndPayStoreCash(Card, 10, Lunch));
            // The cancelled payment stays on record, and the cash payment adds a new pending one
            // with its amount as a token, 10 written as 10.00.
            Assert.Equal(new[] { ("CANCELED", "EC-7741"), ("PENDING", "10.00") }, Server.Middleware.Payments.Select(p => (p.Status, p.Token)));
            Assert.True(Manager.CancelPaymentModel(101, 7, cart.ShortTransactionId, "5001", 950));
            // A payment can be cancelled by model only once.
            Assert.False(Manager.CancelPaymentModel(101, 7, cart.ShortTransactionId, "5001", 950));
        }

        [Fact]
        public void CardAndPhonePaymentsSendTheirTokens()
        {
            var cart = CartOf(101, 1001);
            Assert.Equal(ValidationResult.PaymentFailed, cart.OrderAndPayStripe(Card, "cus_1&src_1", Lunch, saveCard: true, cardDescription: "Pessoal", year: 2030, month: 5));
            // Saving the card adds &SaveCard to the sent token while the identifier keeps the
            // token as given.
            Assert.Equal(("cus_1&src_1&SaveCard", "cus_1&src_1"), (LastPayment.Token, LastPayment.Identifier));

            var mbway = new PaymentMethodStore() { StoreId = 101, MethodTypeId = 9, MethodType = PaymentMethodStore.PayMethodType.MBWAY_DPG };
            Assert.Equal(ValidationResult.PaymentFailed, cart.OrderAndPayMBWAY(mbway, "912345678", Lunch));
            Assert.Equal(("912345678#servertoserver#", 9), (LastPayment.Token, LastPayment.PaymentCode));
            Assert.NotNull(cart.GetMBWayToken("912345678", out decimal newTotal, out string description));
            // The quoted total applies the 5% discount to 9.5: 9.5 × 0.95 = 9.025, rounded to
            // 9.03.
            Assert.Equal((9.03m, "5% de desconto com MB WAY"), (newTotal, description));

            Assert.Equal(ValidationResult.OK, cart.RequestToPayWithAltice(cart.TransactionId.Value, "altice-1", 11));
            // Each of the three pay calls so far added its own payment record.
            Assert.Equal(("altice-1", 11, 3), (LastPayment.Token, LastPayment.PaymentCode, Server.Middleware.Payments.Count));
            var card = new CreditCard() { CustomerId = "altice-card-1" };
            Assert.Equal($"payment/{LastPayment.Identifier}", Manager.PayAlticePayToken(card, LastPayment.Identifier));
            Assert.Equal("altice-card-1", LastPayment.Token);
            Server.Middleware.MarkPaid(LastPayment.TransactionPaymentId);
            Assert.Equal(ValidationResult.OK, cart.OrderAndPayAltice());

            // A refused order (the store is closed at 04:00) gives no callback, not the last one.
            Manager.DeleteCart(101);
            cart = CartOf(101, 1001);
            Assert.StartsWith("payment/", cart.OrderAndPayAlticePay(Card, card, Lunch));
            // At 04:00 the store is closed, so the refused order returns null and not the callback
            // of the earlier payment.
            Assert.Null(cart.OrderAndPayAlticePay(Card, card, Lunch.Date.AddHours(4)));
        }

        [Fact]
        public void TheTillGetsItsRequestAndConfirmsMBAndKioskPaymentsForAGuestDelivery()
        {
            var cart = CartOf(101, 1001, 1007);
            cart.DeliveryType = DeliveryTypeEnum.Delivery;
            cart.delivery = new CartDelivery()
            {
                ClientName = "Marta Reis",
                ClientPhoneNumber = "961234567",
                Address = new Address() { Street = "Rua do Alecrim, 12", ZipCode = "1200-018", ZipCodeCity = "Lisboa" }
            };
            Assert.Equal(ValidationResult.OK, cart.Validate(false));

            // The payment reference joins the store, the cart's local ID and the total with
            // semicolons.
            Assert.Equal($"101;{cart.ID};27.50", cart.OrderAndPayMB(Card, Lunch, IsClientUser: false));
            var guest = Server.Middleware.GuestClients.Single();
            // The order belongs to the guest client created from the delivery contact.
            Assert.Equal(("Marta Reis", (long)guest["ClientID"]), ((string)guest["Name"], Server.Middleware.Orders.Single().ClientID.Value));
            Assert.True(cart.ConfirmMBPayment(77));
            cart.SetPhoneNumberForNotification("961234567");
            Assert.True(cart.ConfirmKioskPayment(78));
            Assert.Equal(new long[] { 77, 78 }, LastPayment.Confirmations);
            Assert.Equal("961234567", LastPayment.NotificationPhone);
            // Both confirmations and the notification phone are recorded, yet the payment itself
            // stays pending.
            Assert.Equal("PENDING", LastPayment.Status);
        }

        [Fact]
        public void ManagerPaymentsPayWhatTheTableAccumulatorOwes()
        {
            Manager.QRCode = "MESA-101-7";
            var cart = CartOf(101, 1001);
            cart.DeliveryType = DeliveryTypeEnum.DeliverHere;
            Assert.Equal(ValidationResult.OK, cart.Order(Lunch));
            // With a DeliverHere cart the QR code travels with the order as its accumulator token.
            Assert.Equal("MESA-101-7", Server.Middleware.Orders.Single().AccumulatorToken);
            Assert.Equal(Server.Middleware.Orders.Single().ProcessID, Manager.GetWinRestProcessID());

            // 9.03 again comes from 9.5 with 5% off.
            Assert.Equal(9.03m, Manager.GetMBWayToken(101, "912345678", out decimal newTotal, out _) == null ? 0 : newTotal);
            Manager.GetMBWayToken(101, "+351912345678", out _, out _);
            // The phone is sent exactly as given, with its country prefix.
            Assert.Equal("+351912345678", Server.Middleware.MBWayTokens.Last().Phone);
            // A card with no customer ID cannot be paid.
            Assert.Equal(Cart.ValidationResult.PaymentFailed, Manager.PayWithStripe(new PaymentMethodStore() { StoreId = 101, MethodTypeId = 2 }, new CreditCard(), Lunch).Result);
            var mbway = Manager.PayWithMBWay(Card, Lunch, "912345678");
            Assert.Equal((ValidationResult.PaymentFailed, "912345678", 9.5m), (mbway.Result, LastPayment.Token, LastPayment.Amount));
            Assert.Equal(ValidationResult.OK, Manager.PayWithSIBS(Card, Lunch).Result);
            Assert.StartsWith("payment/", Manager.PayWithSeqr(Card, Lunch).Callback);
            Assert.Equal(ValidationResult.OK, Manager.PayWithAlticePay(Card, new CreditCard() { CustomerId = "c-9" }, Lunch).Result);
            Assert.Equal(ValidationResult.PaymentFailed, Manager.PayWith360City(Card, Lunch, "912345678").Result);

            Server.Middleware.MarkPaid(LastPayment.TransactionPaymentId);
            Assert.Equal(ValidationResult.OK, Manager.GetAlticePayConfirmation(mbway.TransactionID, Card));
            // After the payment is settled the table's process ID is gone, so later table payments
            // have nothing to pay.
            Assert.Null(Manager.GetWinRestProcessID());
            Assert.Equal(ValidationResult.StoreCommunicationFailure, Manager.PayWithSIBS(Card, Lunch).Result);
            Assert.Equal(ValidationResult.StoreCommunicationFailure, Manager.PayWithSeqr(Card, Lunch).Result);
        }

        [Fact]
        public void WalletKeepsCardsTokensAndTheDefaultPayMethod()
        {
            Manager.SaveCard(new CreditCard() { CustomerId = "old", Description = "Antigo", BankEntity = "gateway", ExpireDate = DateTime.Now.AddDays(-1) }, "gateway");
            Manager.SaveCard(new List<CreditCard>(Manager.GetCreditCards())
            {
                new CreditCard() { CustomerId = "new", Description = "Novo", BankEntity = "gateway", ExpireDate = DateTime.Now.AddYears(1) },
                new CreditCard() { CustomerId = "other", Description = "Outro", BankEntity = "other", ExpireDate = DateTime.Now.AddDays(-1) }
            });
            // Only expired cards of the named bank entity go: old is removed, while the expired
            // card of the other entity stays.
            Manager.DeleteAllCards("gateway", expiredOnly: true);
            Assert.Equal(new[] { "new", "other" }, Manager.GetCreditCards().Select(c => c.CustomerId));
            Manager.SaveCard(new CreditCard() { CustomerId = "second", Description = "Segundo", BankEntity = "gateway", ExpireDate = DateTime.Now.AddYears(1) }, "gateway");
            Assert.Equal(new[] { "new", "other", "second" }, Manager.GetCreditCards().Select(c => c.CustomerId));
            Manager.DeleteCard(new CreditCard() { CustomerId = "new" }, 101);
            // Without an entity every expired card goes, so other is removed too.
            Manager.DeleteAllCards(expiredOnly: true);
            Assert.Equal(new[] { "second" }, Manager.GetCreditCards().Select(c => c.CustomerId));

            Manager.SavePayPalToken(new PayPalToken() { StoreID = 101, Token = "pp-1" }, 101);
            Manager.SavePayPalToken(new PayPalToken() { StoreID = 101, Token = "pp-1" }, 101);
            // Saving the same token twice keeps a single copy.
            Assert.Equal(new[] { "pp-1" }, Manager.GetPayPalTokens(101).Select(t => t.Token));
            Assert.Empty(Manager.GetPayPalTokens(102));
            Manager.SavePayPalToken(new PayPalToken() { StoreID = 102, Token = "pp-2" }, 102);
            Assert.Equal(new[] { "pp-1", "pp-2" }, Manager.GetPayPalTokens().Select(t => t.Token));
            Manager.SetDefaultPayMethodType(PaymentMethodStore.PayMethodType.MBWAY_DPG);
            Assert.Equal(PaymentMethodStore.PayMethodType.MBWAY_DPG, Manager.GetDefaultPayMethodType());

            Manager.QRCode = "MESA-3";
            Manager.SaveAccumulatorToken();
            Manager.QRCode = null;
            // With QRCode cleared, it reads back the saved accumulator token.
            Assert.Equal(("MESA-3", "MESA-3"), (Manager.GetAccumulatorToken(), Manager.QRCode));
            Manager.DeleteAccumulatorToken();
            Assert.Null(Manager.GetAccumulatorToken());
        }

        [Fact]
        public void TransactionsAreReadFilteredAndCopiedBackIntoACart()
        {
            var first = CartOf(101, 1001, 1003);
            first.Order(Lunch);
            long paidId = first.TransactionId.Value;
            Assert.Equal(ValidationResult.OK, first.OrderAndPayStoreCash(Card, 30, Lunch));
            string identifier = LastPayment.Identifier;
            // Settling the cash payment makes the first transaction paid, while the second stays
            // ordered.
            Server.Middleware.MarkPaid(LastPayment.TransactionPaymentId);
            Manager.DeleteCart(101);
            var second = CartOf(102, 2003);
            second.Order(Lunch);

            Assert.Equal(new long[] { 1001, 1003 }, Manager.GetTransaction(paidId).Products.Select(p => p.ProductId));
            // With ID 0 the transaction is found by its payment identifier instead.
            Assert.Equal(101, Manager.GetTransaction(0, identifier).StoreID);
            Assert.Null(Manager.GetTransaction(1));
            // History lists the newest transaction first.
            Assert.Equal(new long[] { 102, 101 }, Manager.GetTransactionsHistory().Select(t => t.StoreID));
            Assert.Equal(new long[] { 101 }, Manager.GetTransactionsHistory(storeID: 101).Select(t => t.StoreID));
            // The status filter keeps only the unpaid store-102 order.
            Assert.Equal(new long[] { 102 }, Manager.GetTransactionsHistory(statusID: MiddlewareState.Ordered, count: 5).Select(t => t.StoreID));
            Assert.Single(Manager.GetTransactionsHistory(localID: first.ID));
            Assert.Single(Manager.GetTransactionsHistory(transactionID: paidId, count: 1));

            Manager.DeleteCart(102);
            Assert.True(Manager.CopyTransactionToCart(Manager.GetTransaction(paidId)));
            Assert.Equal(101, Manager.CurrentCart.StoreId);
            // Copying a transaction makes a cart for its store and refills it with the same
            // products.
            Assert.Equal(new long[] { 1001, 1003 }, Manager.CurrentCart.Lines.Select(l => l.ProductId));
        }
    }
}
