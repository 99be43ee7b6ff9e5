// Stand-in for the booking middleware's order, payment and transaction paths (api/transaction/...,
// api/payment/..., api/client/CreateClientForStore), answered from the orders and payments of
// MiddlewareState. Refusals carry the ErrorCode the cart maps: 244 for a product the store does not
// sell or has no stock of (or no lines), 241 for a table that is not the store's or a payment with
// nothing to pay, 210 for a transaction already paid; a body that is not an order is refused with
// InvalidData, a loyalty token that is not an open session with UnknownLoyaltyToken.
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using static Backend.MiddlewareState;

namespace Backend
{
    public static partial class MiddlewareApi
    {
        private static void MapOrders(WebApplication app, MiddlewareState state)
        {
            // A posted order: a body that is not JSON is refused.
            void Post(string path, Func<HttpRequest, JObject, IResult> answer) => app.MapPost(path, async (HttpRequest r) =>
            {
                var body = await Body<JObject>(r);
                return App(state, r, () => body == null ? Error(InvalidData) : answer(r, body));
            });
            // The order of the cart with the loyalty session of its token, or the refusal.
            Order Priced(HttpRequest r, JObject body, out IResult refusal, out LoyaltySession session)
            {
                session = null;
                if (state.Store((long?)body["StoreId"] ?? 0) == null)
                {
                    refusal = Results.NotFound();
                    return null;
                }
                var order = state.Price(body, state.ClientOfToken(V(r.Headers["AccessToken"]))?.ClientID, out int error);
                refusal = order == null ? Error(error) : !state.SessionOf(body, out session) ? Error(UnknownLoyaltyToken) : null;
                return order;
            }
            // The cart's order kept with the given status, using what its loyalty session reserved.
            Order Placed(HttpRequest r, JObject body, short status, out IResult refusal)
            {
                var order = Priced(r, body, out refusal, out var session);
                if (refusal == null)
                {
                    state.Keep(state.WithLoyalty(order, session), status);
                    if (session != null)
                        state.Close(session);
                }
                return order;
            }
            Payment PaymentOf(HttpRequest r) => state.Payments.FirstOrDefault(p => p.TransactionPaymentId == Id(r, "transactionPaymentId"));

            Post("api/transaction/lookup", (r, body) =>
            {
                var order = Priced(r, body, out var refusal, out var session);
                if (refusal != null)
                    return refusal;
                var invalid = session == null ? null : state.ApplyLoyalty(session, body, order);
                state.WithLoyalty(order, session);
                // The loyalty discount is shared out over the lines in their order.
                decimal left = order.DiscountLoyalty;
                var lines = new List<object>();
                foreach (var line in order.Products)
                {
                    decimal share = Math.Min(left, line.Value);
                    left -= share;
                    lines.Add(new { line.ID, line.Value, DiscountLoyalty = share });
                }
                return BackendServer.Json(new
                {
                    DiscountValue = order.Discount + order.DiscountLoyalty,
                    order.DiscountLoyalty,
                    LoyaltyToken = session?.Token,
                    InvalidVouchers = invalid?.Count > 0 ? string.Join(",", invalid) : null,
                    LoyaltyPrint = session == null ? "" : $"Cartão {session.CardNumber}: -{order.DiscountLoyalty.ToString("0.00", CultureInfo.InvariantCulture)} €",
                    WinRestRequest = $"{order.StoreID};{order.LocalAppId};{order.Total.ToString("0.00", CultureInfo.InvariantCulture)}",
                    Message = $"Total: {order.Total.ToString("0.00", CultureInfo.InvariantCulture)}",
                    Products = lines
                });
            });
            Post("api/transaction/applyloyalty", (r, body) =>
            {
                var order = Priced(r, body, out var refusal, out var session);
                if (refusal == null && session == null)
                    refusal = Error(UnknownLoyaltyToken);
                if (refusal != null)
                    return refusal;
                state.ApplyLoyalty(session, body, order);
                return BackendServer.Json(session.Token);
            });
            Post("api/transaction/order", (r, body) =>
            {
                var order = Placed(r, body, Ordered, out var refusal);
                return refusal ?? BackendServer.Json(state.OrderAnswer(order, null));
            });
            Post("api/transaction/orderandpay", (r, body) =>
            {
                var order = Placed(r, body, AwaitingPayment, out var refusal);
                return refusal ?? BackendServer.Json(state.OrderAnswer(order, state.Pay(order, (int?)body["PaymentCode"] ?? 0, (string)body["Token"])));
            });
            Post("api/transaction/pay", (r, body) =>
            {
                // A transaction of the cart, or the unpaid orders of a table accumulator.
                long transactionId = (long?)body["TransactionId"] ?? 0;
                string accumulator = (string)body["AccumulatorToken"];
                var order = transactionId > 0
                    ? state.Orders.FirstOrDefault(o => o.TransactionId == transactionId)
                    : state.Orders.LastOrDefault(o => accumulator != null && o.AccumulatorToken == accumulator && o.StatusID != Paid);
                if (order == null)
                    return Error(MiddlewareState.InvalidQRCode);
                if (order.StatusID == Paid)
                    return BackendServer.Json(new { ErrorCode = MiddlewareState.TransactionAlreadyPaid, ErrorObject = new { order.ShortTransactionId } }, 400);
                return BackendServer.Json(state.OrderAnswer(order, state.Pay(order, (int?)body["PaymentCode"] ?? 0, (string)body["Token"])));
            });

            // Payment state
            app.MapGet("api/transaction/payment/get", (HttpRequest r) => App(state, r, () =>
            {
                var payment = state.Payments.LastOrDefault(p => p.TransactionId == Id(r, "transactionId"));
                return payment == null ? Results.NotFound() : BackendServer.Json(state.PaymentAnswer(payment));
            }));
            app.MapPost("api/transaction/payment/mbconfirmation", (HttpRequest r) => App(state, r, () =>
            {
                var payment = PaymentOf(r);
                if (payment == null)
                    return Results.NotFound();
                payment.Confirmations.Add(Id(r, "processID"));
                return BackendServer.Json(state.PaymentAnswer(payment));
            }));
            app.MapPost("api/transaction/payment/KioskConfirmation", (HttpRequest r) => App(state, r, () =>
            {
                var payment = PaymentOf(r);
                if (payment == null)
                    return Results.NotFound();
                payment.Confirmations.Add(Id(r, "processID"));
                payment.NotificationPhone = V(r.Query["PhoneNumberForNotification"]) ?? payment.NotificationPhone;
                return BackendServer.Json(new { payment.TransactionId });
            }));
            app.MapPost("api/payment/cancel", (HttpRequest r) => App(state, r, () =>
            {
                var payment = PaymentOf(r);
                if (payment == null || payment.TransactionId != Id(r, "transactionId") || payment.Status != "PENDING")
                    return Error(InvalidData);
                payment.Status = "CANCELED";
                return BackendServer.Json(state.PaymentAnswer(payment));
            }));
            app.MapPost("api/payment/CancelPaymentModel", async (HttpRequest r) =>
            {
                var model = await Body<JObject>(r);
                return App(state, r, () =>
                {
                    if (model?["StoreId"] == null)
                        return Error(InvalidData);
                    // The payment of the store's transaction (by short or full id) of that total.
                    var order = state.Orders.FirstOrDefault(o => o.StoreID == (long)model["StoreId"] && (o.ShortTransactionId == (string)model["InvoiceReference"] || o.TransactionId.ToString() == (string)model["InvoiceReference"]));
                    var payment = state.Payments.LastOrDefault(p => p.TransactionId == order?.TransactionId && p.PaymentCode == (int)model["PaymentCode"] && p.Amount == (decimal)model["Total"] && p.Status != "CANCELED");
                    if (payment == null)
                        return BackendServer.Json(new { StatusCode = 404 });
                    payment.Status = "CANCELED";
                    return BackendServer.Json(new { StatusCode = 200 });
                });
            });
            app.MapGet("api/transaction/GetMBWayTokenWihtPromotion", (HttpRequest r) => App(state, r, () =>
            {
                long storeId = Id(r, "storeId");
                var settings = MiddlewareState.OfStore(state.PaymentSettings, storeId).FirstOrDefault();
                if (settings == null || V(r.Query["phone"]) == null)
                    return Results.NotFound();
                // The cart's total, or what the table accumulator still owes.
                decimal total = V(r.Query["accumulatorToken"]) != null
                    ? state.Orders.Where(o => o.AccumulatorToken == r.Query["accumulatorToken"] && o.StatusID != Paid).Sum(o => o.Total)
                    : decimal.Parse(r.Query["total"], CultureInfo.InvariantCulture);
                var token = new MBWayToken() { Token = Guid.NewGuid().ToString("N"), StoreID = storeId, Phone = r.Query["phone"], Total = total };
                token.NewTotal = Math.Round(total * (100 - ((decimal?)settings["MBWayDiscountPercentage"] ?? 0)) / 100, 2, MidpointRounding.AwayFromZero);
                state.MBWayTokens.Add(token);
                return BackendServer.Json(new { token.Token, token.NewTotal, Description = (string)settings["MBWayDescription"] });
            }));
            app.MapGet("api/transaction/getpaypalurl", (HttpRequest r) => App(state, r, () =>
            {
                var settings = MiddlewareState.OfStore(state.PaymentSettings, Id(r, "storeID")).FirstOrDefault();
                return settings?["PayPalUrl"] == null ? Results.NotFound() : BackendServer.Json((string)settings["PayPalUrl"]);
            }));
            app.MapPost("api/transaction/payment/payAlticePayToken", (HttpRequest r) => App(state, r, () =>
            {
                // The pending payment of that reference is to be paid with the card of tokenCard.
                var payment = state.Payments.FirstOrDefault(p => p.Identifier == V(r.Query["token"]) && p.Status == "PENDING");
                if (payment == null || V(r.Query["tokenCard"]) == null)
                    return Results.NotFound();
                payment.Token = r.Query["tokenCard"];
                return BackendServer.Json(new { Callback = $"payment/{payment.Identifier}" });
            }));

            // Transactions of the client
            app.MapGet("api/transaction/get", (HttpRequest r) => Client(state, r, c =>
            {
                var payment = state.Payments.FirstOrDefault(p => V(r.Query["paymentidentifier"]) != null && p.Identifier == r.Query["paymentidentifier"]);
                long id = payment?.TransactionId ?? Id(r, "transactionID");
                var order = state.Orders.FirstOrDefault(o => o.TransactionId == id && o.ClientID == c.ClientID);
                return order == null ? Results.NotFound() : BackendServer.Json(state.Transaction(order));
            }));
            app.MapGet("api/transaction/history", (HttpRequest r) => Client(state, r, c =>
            {
                var orders = state.Orders.Where(o => o.ClientID == c.ClientID &&
                    (V(r.Query["transactionId"]) == null || o.TransactionId == Id(r, "transactionId")) &&
                    (V(r.Query["localAppId"]) == null || string.Equals(o.LocalAppId, r.Query["localAppId"], StringComparison.OrdinalIgnoreCase)) &&
                    (V(r.Query["storeID"]) == null || o.StoreID == Id(r, "storeID")) &&
                    (V(r.Query["statusID"]) == null || o.StatusID == Id(r, "statusID")))
                    .OrderByDescending(o => o.Transaction_Date).ThenByDescending(o => o.TransactionId);
                return BackendServer.Json((V(r.Query["count"]) == null ? orders : orders.Take((int)Id(r, "count"))).Select(state.Transaction));
            }));
            app.MapPost("api/client/CreateClientForStore", async (HttpRequest r) =>
            {
                var guest = await Body<JObject>(r);
                return App(state, r, () =>
                {
                    if (state.Store(Id(r, "storeID")) == null || V((string)guest?["Name"]) == null || V((string)guest["Street"]) == null)
                        return Error(InvalidData);
                    long clientId = state.Clients.Select(c => c.ClientID).Concat(state.GuestClients.Select(g => (long)g["ClientID"])).Max() + 1;
                    guest["ClientID"] = clientId;
                    guest["EntityID"] = clientId;
                    guest["AddressID"] = state.Clients.SelectMany(c => c.Addresses).Select(a => a.AddressID).Concat(state.GuestClients.Select(g => (long)g["AddressID"])).DefaultIfEmpty(0).Max() + 1;
                    guest["StoreID"] = Id(r, "storeID");
                    state.GuestClients.Add(guest);
                    return BackendServer.Json(new { ClientID = clientId, EntityID = clientId, AddressID = (long)guest["AddressID"] });
                });
            });
        }
    }
}
