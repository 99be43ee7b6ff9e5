// Stand-in for the booking middleware's loyalty paths (api/loyalty/...: the client's cards, the card
// read at the till, aborts, the external provider's channels, identity codes, card value and PIN) and
// the meal-voucher bracelets (api/query/Get360...), answered from MiddlewareState and the loyalty
// replacement's state. The external provider's channels answer zipped as CommonUtils zips.
using CommonUtils;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Linq;
using static Backend.MiddlewareState;

namespace Backend
{
    public static partial class MiddlewareApi
    {
        private static void MapLoyalty(WebApplication app, MiddlewareState state)
        {
            // The external card of the cardNumber query value (or of the body's param), or 404.
            void External(string method, string path, Func<HttpRequest, ExternalCard, IResult> answer) => app.MapMethods(path, new[] { method }, async (HttpRequest r) =>
            {
                var body = method == "POST" ? await Body<JObject>(r) : null;
                return App(state, r, () =>
                {
                    var card = state.ExternalCards.FirstOrDefault(c => c.CardNumber == (V(r.Query["cardNumber"]) ?? (string)body?["param"]));
                    return card == null ? Results.NotFound() : answer(r, card);
                });
            });
            IResult Abort(string token, string cardNumber)
            {
                var session = state.LoyaltySessions.FirstOrDefault(s => s.Token == token && s.CardNumber == cardNumber && s.Status == "OPEN");
                if (session == null)
                    return Results.NotFound();
                session.Status = "ABORTED";
                return BackendServer.Json(true);
            }
            string Mask(string value) => value == null || value.Length < 4 ? value : value.Substring(0, 2) + new string('*', value.Length - 4) + value.Substring(value.Length - 2);

            // The client's cards and the card read at the till
            app.MapGet("api/loyalty/GetLoyaltyCards", (HttpRequest r) => Client(state, r, c =>
                BackendServer.Json(state.LoyaltyCards.Where(l => (long)l["ClientID"] == c.ClientID))));
            app.MapGet("api/loyalty/DeleteLoyaltyCard", (HttpRequest r) => Client(state, r, c =>
                state.LoyaltyCards.RemoveAll(l => (long)l["ID"] == Id(r, "ID") && (long)l["ClientID"] == c.ClientID) == 0 ? Results.NotFound() : BackendServer.Json(true)));
            app.MapPost("api/loyalty/GetLoyaltyCard", async (HttpRequest r) =>
            {
                // The body is the cart; one that is not JSON is refused.
                var cart = await Body<JObject>(r);
                return App(state, r, () =>
                {
                    long storeId = Id(r, "storeID");
                    if (cart == null || state.Store(storeId)?["store"]?["LoyaltySystem"]?.Type is null or JTokenType.Null)
                        return Error(InvalidData);
                    var card = state.ReadCard(storeId, V(r.Query["cardNumber"]), out var session);
                    if (card == null)
                        return Results.NotFound();
                    // save keeps a loyalty card among the cards of the client of the session.
                    var client = state.ClientOfToken(V(r.Headers["AccessToken"]));
                    string number = session.CardNumber;
                    if (Flag(r, "save") && client != null && !state.LoyaltyCards.Any(l => (long)l["ClientID"] == client.ClientID && (string)l["CardNumber"] == number))
                        state.LoyaltyCards.Add(JObject.FromObject(new { ID = state.LoyaltyCards.Select(l => (long)l["ID"]).DefaultIfEmpty(0).Max() + 1, client.ClientID, CardNumber = number }));
                    return BackendServer.Json(card);
                });
            });
            app.MapPost("api/loyalty/AbortTransaction", (HttpRequest r) => App(state, r, () => Abort(V(r.Query["token"]), V(r.Query["loyaltyCard"]))));
            app.MapPost("api/loyalty/AbortSavedLoyaltyTransaction", async (HttpRequest r) =>
            {
                var saved = await Body<JObject>(r);
                return App(state, r, () => Abort((string)saved?["LoyaltyToken"], (string)saved?["LoyaltyCard"]));
            });

            // The external loyalty provider
            External("GET", "api/loyalty/ZalrenoGetCommunicationChannels", (r, card) =>
                Results.Text(CompressionUtils.Zip(JsonConvert.SerializeObject(new { cellphone = Mask(card.Cellphone), email = Mask(card.Email) }))));
            External("GET", "api/loyalty/ZalrenoSendIdentityCode", (r, card) =>
            {
                string to = r.Query["chanell"] == "cellphone" ? card.Cellphone : r.Query["chanell"] == "email" ? card.Email : null;
                if (to == null)
                    return Error(InvalidData);
                card.SentCode = Random.Shared.Next(100000, 1000000).ToString();
                card.Validated = false;
                state.Loyalty.Outbox.Add(new LoyaltyMessage() { To = to, Text = $"O seu código de identificação é {card.SentCode}.", Code = card.SentCode });
                return BackendServer.Json(true);
            });
            External("GET", "api/loyalty/ValidateIdentityCode", (r, card) =>
            {
                if (card.SentCode == null || card.SentCode != V(r.Query["code"]))
                    return Error(InvalidCode);
                card.Validated = true;
                return BackendServer.Json(true);
            });
            External("GET", "api/loyalty/ZalrenoObtainCardValueUseAuthorization", (r, card) =>
            {
                decimal value = decimal.TryParse(r.Query["card_value_to_use"], System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : -1;
                if (!card.Validated || card.Cellphone != V(r.Query["cellphone"]) || value < 0 || value > card.Balance)
                    return Error(InvalidData);
                return BackendServer.Json(new { Authorized = true, card.Balance });
            });
            External("POST", "api/loyalty/ZalrenoValidatePin", (r, card) =>
            {
                // Three wrong PINs in a row block the card.
                bool right = card.WrongPins < 3 && card.Pin == V(r.Query["card_pin_inserted"]);
                card.WrongPins = right ? 0 : card.WrongPins + 1;
                return BackendServer.Json(new { Response = right, Blocked = card.WrongPins >= 3 });
            });

            // Meal-voucher bracelets
            JObject Bracelet(HttpRequest r) => state.Bracelets.FirstOrDefault(b => (string)b["SerialNumber"] == V(r.Query["braceletNumber"]) &&
                ((bool?)b["Sandbox"] ?? false) == Flag(r, "sandbox"));
            app.MapGet("api/query/Get360NFCBraceletBalance", (HttpRequest r) => App(state, r, () =>
                Bracelet(r) is JObject bracelet ? BackendServer.Json(new { data = new { balance = (decimal)bracelet["Balance"] } }) : Results.NotFound()));
            app.MapGet("api/query/Get360NFTransactionHistory", (HttpRequest r) => App(state, r, () =>
                Bracelet(r) is JObject bracelet
                    ? BackendServer.Json(new { data = new[] { new { transactions = bracelet["Transactions"].Where(t => V(r.Query["storeID"]) == null || (long)t["StoreID"] == Id(r, "storeID")) } } })
                    : Results.NotFound()));
        }
    }
}
