// Stand-in for the booking middleware's REST API (api/...): client accounts and sessions, devices,
// profile, addresses, allergens, images, ratings, inbox, stores and favourite stores, answered from
// MiddlewareState. Every request needs the Basic key:secret of a seeded app; client requests also
// need the AccessToken header of an unexpired session (else 401). Refusals carry {"ErrorCode":n}.
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Primitives;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using static Backend.MiddlewareState;

namespace Backend
{
    public static partial class MiddlewareApi
    {
        public static void Map(WebApplication app, MiddlewareState state, LoyaltyState loyalty)
        {
            // Account and session
            app.MapPost("api/client/login", async (HttpRequest r) =>
            {
                // The credentials come in the form body.
                var form = await Form(r);
                return App(state, r, () =>
                {
                    var client = state.Clients.FirstOrDefault(c => Same(c.Username, V(form["username"])) && c.Password == V(form["password"]));
                    return client == null ? Error(WrongCredentials, 401) : BackendServer.Json(state.Login(client));
                });
            });
            app.MapGet("api/client/loginFromLoyalty", (HttpRequest r) => App(state, r, () =>
            {
                var card = loyalty.ClientByToken(V(r.Query["token"]));
                if (card == null)
                    return Error(UnknownLoyaltyToken, 401);
                var client = state.Clients.FirstOrDefault(c => c.LoyaltyCard == card.CodCartao);
                return client == null ? Error(NoClientForCard, 404) : BackendServer.Json(state.Login(client));
            }));
            app.MapPost("api/client/RegisterClient", async (HttpRequest r) =>
            {
                // The form (username, password, name, email, sex, LoyaltyCard) or the JSON UserLoginRegister.
                var body = r.HasFormContentType
                    ? new JObject((await r.ReadFormAsync()).Select(f => new JProperty(f.Key, f.Value.ToString())))
                    : await Body<JObject>(r);
                return App(state, r, () => Register(state, loyalty, body));
            });
            app.MapGet("api/client/token", (HttpRequest r) => App(state, r, () =>
            {
                // Renews a known session, expired or not; the old token stops working.
                var old = state.Sessions.FirstOrDefault(s => s.Token == V(r.Headers["AccessToken"]));
                var client = old == null ? null : state.Clients.FirstOrDefault(c => c.ClientID == old.ClientID);
                if (client == null)
                    return Results.StatusCode(401);
                state.Sessions.Remove(old);
                return BackendServer.Json(state.Login(client));
            }));
            app.MapGet("api/client/Exist", (HttpRequest r) => App(state, r, () =>
            {
                // "0" when taken, otherwise a validation code for the new username.
                var username = V(r.Query["username"]) ?? "";
                if (state.Clients.Any(c => Same(c.Username, username)))
                    return BackendServer.Json("0");
                return BackendServer.Json(state.ValidationCodes[username] = Random.Shared.Next(1000, 10000).ToString());
            }));
            app.MapGet("api/client/resetpassword", (HttpRequest r) => App(state, r, () =>
            {
                var email = V(r.Query["email"]);
                var client = state.Clients.FirstOrDefault(c => Same(c.Email, email) || Same(c.Username, email));
                if (client == null)
                    return Error(WrongCredentials, 404);
                client.ResetCode = Random.Shared.Next(100000, 1000000).ToString();
                return BackendServer.Json(true);
            }));
            app.MapPost("api/client/ExternalLogin", async (HttpRequest r) =>
            {
                var form = await Form(r);
                return App(state, r, () =>
                {
                    string mode = V(form["mode"]), id = V(form["id"]), email = V(form["email"]);
                    if (id == null || V(form["token"]) == null || !new[] { "1", "2", "3" }.Contains(mode))
                        return Error(InvalidData);
                    var client = state.Clients.FirstOrDefault(c => c.ExternalLogins.TryGetValue(mode, out var linked) && linked == id)
                        ?? state.Clients.FirstOrDefault(c => email != null && Same(c.Email, email))
                        ?? state.NewClient($"social-{mode}-{id}", Guid.NewGuid().ToString("N"), V(form["name"]), email, V(form["phone"]), null, null);
                    client.ExternalLogins[mode] = id;
                    client.Image = client.Image ?? V(form["photo"]);
                    return BackendServer.Json(state.Login(client));
                });
            });
            app.MapPost("api/client/UpdateUser", async (HttpRequest r) =>
            {
                var body = await Body<JObject>(r);
                return Client(state, r, c =>
                {
                    var card = V((string)body?["ExternalCardID"]);
                    if (card != null && state.Clients.Any(o => o != c && o.LoyaltyCard == card))
                        return Error(CardAlreadyLinked);
                    c.LoyaltyCard = card ?? c.LoyaltyCard;
                    c.AppVersion = (int?)body?["AppVersion"] ?? c.AppVersion;
                    return BackendServer.Json(new { StatusCode = 200, ErrorObject = new { ExternalCardID = c.LoyaltyCard, c.AppVersion } });
                });
            });
            app.MapPost("api/client/forgetClient", (HttpRequest r) => Client(state, r, c =>
            {
                state.Clients.Remove(c);
                state.Sessions.RemoveAll(s => s.ClientID == c.ClientID);
                foreach (var device in state.Devices.Values.Where(d => d.ClientId == c.ClientID))
                    device.ClientId = null;
                return BackendServer.Json(true);
            }));
            app.MapPost("api/client/logistic/activatecode/{code}", (HttpRequest r, string code) => Client(state, r, c =>
            {
                var entry = state.ShoppingCodes.FirstOrDefault(s => s.Code == code && s.UsedBy == null);
                if (entry == null)
                    return Error(InvalidCode);
                entry.UsedBy = c.ClientID;
                c.ShoppingID = entry.ShoppingID;
                return BackendServer.Json(new { entry.Code, entry.ShoppingID });
            }));
            app.MapPost("api/device/register", async (HttpRequest r) =>
            {
                var form = await Form(r);
                return App(state, r, () =>
                {
                    string uid = V(form["deviceUID"]), clientId = V(form["clientId"]);
                    if (uid == null || !int.TryParse(form["platformId"], out var platform))
                        return Error(InvalidData);
                    // A device is tied to a client only by that client's own session.
                    var owner = clientId == null ? null : state.ClientOfToken(V(r.Headers["AccessToken"]));
                    if (clientId != null && owner?.ClientID.ToString() != clientId)
                        return Results.StatusCode(401);
                    return BackendServer.Json(state.Devices[uid] = new Device() { PlatformId = platform, FCMToken = V(form["FCMToken"]), ClientId = owner?.ClientID, DeviceName = V(form["deviceName"]), DeviceModel = V(form["deviceModel"]) });
                });
            });

            // Profile and the client's own data
            app.MapGet("api/client", (HttpRequest r) => Client(state, r, c => BackendServer.Json(state.Profile(c))));
            app.MapPut("api/client/update", async (HttpRequest r) =>
            {
                var body = await Body<JObject>(r);
                return Client(state, r, c =>
                {
                    if (body == null)
                        return Error(InvalidData);
                    c.Image = V((string)body["Image"]);
                    return BackendServer.Json(state.Profile(c));
                });
            });
            app.MapGet("api/client/getAddresses", (HttpRequest r) => Client(state, r, c => BackendServer.Json(c.Addresses)));
            app.MapPost("api/client/addAddress", async (HttpRequest r) =>
            {
                var address = await Body<Address>(r);
                return Client(state, r, c =>
                {
                    if (V(address?.Street) == null || V(address.City) == null)
                        return Error(InvalidData);
                    address.AddressID = state.Clients.SelectMany(o => o.Addresses).Select(a => a.AddressID).DefaultIfEmpty(0).Max() + 1;
                    address.EntityID = c.ClientID;
                    c.Addresses.Add(address);
                    return BackendServer.Json(address);
                });
            });
            app.MapGet("api/client/getallergens", (HttpRequest r) => Client(state, r, c =>
                BackendServer.Json(c.Allergens.Select(id => new { AllergenID = id, Name = state.Allergens[id] }))));
            app.MapPost("api/client/updateallergens", async (HttpRequest r) =>
            {
                var ids = await Body<List<long>>(r);
                return Client(state, r, c =>
                {
                    if (ids == null || ids.Any(id => !state.Allergens.ContainsKey(id)))
                        return Error(InvalidData);
                    c.Allergens = ids.Distinct().ToList();
                    return BackendServer.Json(c.Allergens.Select(id => new { Key = id.ToString(), Value = state.Allergens[id] }));
                });
            });
            app.MapGet("api/store/ClientSubmetedImages", (HttpRequest r) => Client(state, r, c =>
                V(r.Query["clientId"]) != c.ClientID.ToString() ? Results.StatusCode(403) : BackendServer.Json(new { Data = c.Images })));
            app.MapGet("api/client/GetRatings", (HttpRequest r) => Client(state, r, c =>
                V(r.Query["clientId"]) != c.ClientID.ToString() ? Results.StatusCode(403)
                : BackendServer.Json(c.Ratings.Where(x => x.RatingType.ToString() == V(r.Query["ratingType"])).Select(x => new { x.StoreID, x.Value }))));
            app.MapGet("api/client/GetInboxMessages", (HttpRequest r) => Client(state, r, c => BackendServer.Json(c.Inbox)));

            // Stores and favourites
            app.MapGet("api/query/GetStores", (HttpRequest r) => App(state, r, () => BackendServer.Json(state.StoreResult(state.Stores))));
            app.MapGet("api/query/GetStore", (HttpRequest r) => App(state, r, () =>
            {
                var store = state.Store(Id(r, "storeID"));
                return store == null ? Results.NotFound() : BackendServer.Json(store);
            }));
            app.MapGet("api/client/GetFavoriteStores", (HttpRequest r) => Client(state, r, c =>
                BackendServer.Json(state.StoreResult(c.FavoriteStores.Select(state.Store)))));
            app.MapPost("api/client/favoritestores/add", (HttpRequest r) => Client(state, r, c =>
            {
                var id = Id(r, "storeId");
                if (state.Store(id) == null)
                    return Results.NotFound();
                if (!c.FavoriteStores.Contains(id))
                    c.FavoriteStores.Add(id);
                return BackendServer.Json(c.FavoriteStores);
            }));
            app.MapDelete("api/client/favoritestores/delete", (HttpRequest r) => Client(state, r, c =>
                c.FavoriteStores.Remove(Id(r, "storeId")) ? BackendServer.Json(c.FavoriteStores) : Results.NotFound()));

            state.Loyalty = loyalty;
            MapCatalogue(app, state);
            MapOrders(app, state);
            MapTill(app, state);
            MapLoyalty(app, state);
            MapReservations(app, state);
            MapQueues(app, state);
            MapKiosk(app, state);
        }

        /// <summary>
        /// A new client from the registration form or JSON; a loyalty card token links the card of
        /// its holder, whose loyalty data then fill name, e-mail and phone.
        /// </summary>
        private static IResult Register(MiddlewareState state, LoyaltyState loyalty, JObject body)
        {
            string F(string name) => V((string)body?.GetValue(name, StringComparison.OrdinalIgnoreCase));
            string username = F("Username"), password = F("Password"), card = F("LoyaltyCard"), name = F("Name"), email = F("Email"), phone = F("PhoneNumber"), token = F("LoyaltyCardToken");
            if (token != null)
            {
                var holder = loyalty.ClientByToken(token);
                if (holder == null || (card != null && card != holder.CodCartao))
                    return Error(UnknownLoyaltyToken);
                card = holder.CodCartao;
                name = V(holder.Nome) ?? name;
                email = V(holder.Email) ?? email;
                phone = V(holder.Telefone) ?? phone;
            }
            if (username == null || password == null)
                return Error(InvalidData);
            if (state.Clients.Any(c => Same(c.Username, username)))
                return Error(UsernameTaken);
            if (card != null && state.Clients.Any(c => c.LoyaltyCard == card))
                return Error(CardAlreadyLinked);
            return BackendServer.Json(state.Login(state.NewClient(username, password, name, email, phone, F("Sex"), card)));
        }

        /// <summary>
        /// The answer when the request carries a seeded app's Basic key:secret, else 401.
        /// </summary>
        private static IResult App(MiddlewareState state, HttpRequest request, Func<IResult> answer)
        {
            lock (state)
            {
                return state.AppAllowed(request.Headers.Authorization) ? answer() : Results.StatusCode(401);
            }
        }

        /// <summary>
        /// The answer for the client of the AccessToken header; 401 for an unknown or expired token.
        /// </summary>
        private static IResult Client(MiddlewareState state, HttpRequest request, Func<MiddlewareState.Client, IResult> answer)
        {
            return App(state, request, () =>
            {
                var client = state.ClientOfToken(V(request.Headers["AccessToken"]));
                return client == null ? Results.StatusCode(401) : answer(client);
            });
        }

        private static IResult Error(int code, int status = 400)
        {
            return BackendServer.Json(new { ErrorCode = code }, status);
        }

        private static async Task<T> Body<T>(HttpRequest request)
        {
            try
            {
                return await BackendServer.ReadBody<T>(request);
            }
            catch (JsonException)
            {
                return default(T);
            }
        }

        private static async Task<IFormCollection> Form(HttpRequest request)
        {
            return request.HasFormContentType ? await request.ReadFormAsync() : FormCollection.Empty;
        }

        /// <summary>
        /// A query, header or form value; null when missing or blank.
        /// </summary>
        private static string V(StringValues value)
        {
            return string.IsNullOrWhiteSpace(value) ? null : value.ToString();
        }

        private static long Id(HttpRequest request, string name)
        {
            return long.TryParse(request.Query[name], out var id) ? id : 0;
        }

        /// <summary>
        /// The language id of the query (language 1 when missing).
        /// </summary>
        private static int Language(HttpRequest request, string name = "languageID")
        {
            return int.TryParse(request.Query[name], out var id) ? id : 1;
        }

        /// <summary>
        /// A true/false query value, or the fallback when missing.
        /// </summary>
        private static bool Flag(HttpRequest request, string name, bool fallback = false)
        {
            return bool.TryParse(request.Query[name], out var flag) ? flag : fallback;
        }

        private static bool Same(string a, string b)
        {
            return a != null && string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }
    }
}
