// Stand-in for the booking middleware's data: the app credentials, the clients with their sessions,
// profile, addresses, allergens, images, ratings, inbox and favourite stores, the registered devices,
// the stores and the shopping codes. Seeded from middleware-seed.json, then kept in memory.
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Backend
{
    public partial class MiddlewareState
    {
        /// <summary>
        /// ErrorCode values of refused requests (1 is the client's generic ERROR).
        /// </summary>
        public const int InvalidData = 2, UsernameTaken = 3, CardAlreadyLinked = 4, UnknownLoyaltyToken = 5, WrongCredentials = 6, NoClientForCard = 7, InvalidCode = 8;

        public class AppCredential
        {
            public string Key { get; set; }
            public string Secret { get; set; }
        }

        public class Address
        {
            public long AddressID { get; set; }
            public long? EntityID { get; set; }
            public string Description { get; set; }
            public string Street { get; set; }
            public string ZipCode { get; set; }
            public string ZipCodeCity { get; set; }
            public string City { get; set; }
        }

        public class Rating
        {
            public int RatingType { get; set; }
            public long StoreID { get; set; }
            public int Value { get; set; }
        }

        public class Client
        {
            public long ClientID { get; set; }
            public long UserID { get; set; }
            public string Username { get; set; }
            public string Password { get; set; }
            public string Name { get; set; }
            public string Email { get; set; }
            public string Phone { get; set; }
            public string Sex { get; set; }
            public string LoyaltyCard { get; set; }
            public int? AppVersion { get; set; }
            public string Image { get; set; }
            public long? ShoppingID { get; set; }
            public string ResetCode { get; set; }
            /// <summary>
            /// Social account id per login mode ("1" Facebook, "2" Google, "3" Apple).
            /// </summary>
            public Dictionary<string, string> ExternalLogins { get; set; } = new Dictionary<string, string>();
            public List<Address> Addresses { get; set; } = new List<Address>();
            public List<long> Allergens { get; set; } = new List<long>();
            public List<JObject> Images { get; set; } = new List<JObject>();
            public List<Rating> Ratings { get; set; } = new List<Rating>();
            public List<JObject> Inbox { get; set; } = new List<JObject>();
            public List<long> FavoriteStores { get; set; } = new List<long>();
        }

        public class Session
        {
            public string Token { get; set; }
            public long ClientID { get; set; }
            /// <summary>
            /// Expiry, Unix seconds.
            /// </summary>
            public long Exp { get; set; }
        }

        public class Device
        {
            public int PlatformId { get; set; }
            public string FCMToken { get; set; }
            public long? ClientId { get; set; }
            public string DeviceName { get; set; }
            public string DeviceModel { get; set; }
        }

        public class ShoppingCode
        {
            public string Code { get; set; }
            public long ShoppingID { get; set; }
            public long? UsedBy { get; set; }
        }

        public long TokenLifetimeSeconds { get; set; } = 3600;
        public List<AppCredential> Apps { get; set; } = new List<AppCredential>();
        public List<Client> Clients { get; set; } = new List<Client>();
        public List<Session> Sessions { get; set; } = new List<Session>();
        /// <summary>
        /// StoreObject records as the client reads them (store, entity, BusinessHours, Characteristics).
        /// </summary>
        public List<JObject> Stores { get; set; } = new List<JObject>();
        public Dictionary<long, string> Allergens { get; set; } = new Dictionary<long, string>();
        public List<ShoppingCode> ShoppingCodes { get; set; } = new List<ShoppingCode>();
        /// <summary>
        /// Registered devices by device UID.
        /// </summary>
        public Dictionary<string, Device> Devices { get; set; } = new Dictionary<string, Device>();
        /// <summary>
        /// Codes handed out by Exist for usernames not yet taken.
        /// </summary>
        public Dictionary<string, string> ValidationCodes { get; set; } = new Dictionary<string, string>();

        public static MiddlewareState Load(string path)
        {
            return JsonConvert.DeserializeObject<MiddlewareState>(File.ReadAllText(path));
        }

        public static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        /// <summary>
        /// Whether the Authorization header is Basic key:secret of a seeded app.
        /// </summary>
        public bool AppAllowed(string authorization)
        {
            if (authorization == null || !authorization.StartsWith("Basic "))
                return false;
            try
            {
                var pair = Encoding.UTF8.GetString(Convert.FromBase64String(authorization.Substring(6))).Split(':', 2);
                return pair.Length == 2 && Apps.Any(a => a.Key == pair[0] && a.Secret == pair[1]);
            }
            catch (FormatException)
            {
                return false;
            }
        }

        /// <summary>
        /// The client of a known, unexpired token; null otherwise.
        /// </summary>
        public Client ClientOfToken(string token)
        {
            var session = Sessions.FirstOrDefault(s => s.Token == token && s.Exp > Now);
            return session == null ? null : Clients.FirstOrDefault(c => c.ClientID == session.ClientID);
        }

        /// <summary>
        /// A new session of the client, as the client's UserLogin.
        /// </summary>
        public object Login(Client client)
        {
            var session = new Session() { Token = Guid.NewGuid().ToString("N"), ClientID = client.ClientID, Exp = Now + TokenLifetimeSeconds };
            Sessions.Add(session);
            return new { access_token = session.Token, exp = session.Exp, user_id = client.UserID, client_id = client.ClientID, external_card_id = client.LoyaltyCard, client.AppVersion };
        }

        /// <summary>
        /// Makes a session expire now, as if its lifetime had run out; gives the new expiry.
        /// </summary>
        public long ExpireToken(string token)
        {
            lock (this)
            {
                var session = Sessions.Single(s => s.Token == token);
                session.Exp = Now - 1;
                return session.Exp;
            }
        }

        public Client NewClient(string username, string password, string name, string email, string phone, string sex, string loyaltyCard)
        {
            var client = new Client()
            {
                ClientID = Clients.Select(c => c.ClientID).DefaultIfEmpty(0).Max() + 1,
                UserID = Clients.Select(c => c.UserID).DefaultIfEmpty(0).Max() + 1,
                Username = username,
                Password = password,
                Name = name,
                Email = email,
                Phone = phone,
                Sex = sex,
                LoyaltyCard = loyaltyCard
            };
            Clients.Add(client);
            return client;
        }

        /// <summary>
        /// The client's profile as the client's UserProfile.
        /// </summary>
        public object Profile(Client client)
        {
            return new { client.ClientID, ExternalCardID = client.LoyaltyCard, client.Image };
        }

        /// <summary>
        /// A store list answer (StoreResult): the stores and all their characteristics.
        /// </summary>
        public object StoreResult(IEnumerable<JObject> stores)
        {
            stores = stores.Where(s => s != null).ToList();
            return new { Stores = stores, Characteristic = stores.SelectMany(s => s["Characteristics"] ?? new JArray()) };
        }

        public JObject Store(long storeId)
        {
            return Stores.FirstOrDefault(s => (long)s["store"]["StoreID"] == storeId);
        }
    }
}
