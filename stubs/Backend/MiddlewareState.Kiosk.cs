// Stand-in for the booking middleware's kiosks, analytics and log uploads: the seeded kiosks of the
// stores with their access codes and settings, the sessions their logins open, the statuses and
// acknowledgements they send, the configuration updates published to the kiosks' web sockets, the
// app's analytics sessions, the log files it uploads and the log lines its trace listener sends.
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Backend
{
    public partial class MiddlewareState
    {
        /// <summary>
        /// KioskID, StoreID, AccessCode and the settings a kiosk login hands out.
        /// </summary>
        public List<JObject> Kiosks { get; set; } = new List<JObject>();
        /// <summary>
        /// The kiosk of each access token handed out by a kiosk login.
        /// </summary>
        public Dictionary<string, long> KioskSessions { get; set; } = new Dictionary<string, long>();
        public List<JObject> KioskStatuses { get; set; } = new List<JObject>();
        public List<JObject> KioskUpdates { get; set; } = new List<JObject>();
        public List<JObject> KioskAcknowledgements { get; set; } = new List<JObject>();
        public List<JObject> AnalyticsSessions { get; set; } = new List<JObject>();
        public List<JObject> UploadedLogs { get; set; } = new List<JObject>();
        public List<JObject> ClientLogs { get; set; } = new List<JObject>();
        [JsonIgnore]
        public List<WebSocket> KioskSockets { get; } = new List<WebSocket>();

        /// <summary>
        /// A new session of the kiosk of that access code (as the kiosk types it, any case); null
        /// for an unknown code.
        /// </summary>
        public string KioskLogin(string accessCode)
        {
            var kiosk = Kiosks.FirstOrDefault(k => string.Equals((string)k["AccessCode"], accessCode?.Trim(), StringComparison.OrdinalIgnoreCase));
            if (kiosk == null)
                return null;
            var token = Guid.NewGuid().ToString("N");
            KioskSessions[token] = (long)kiosk["KioskID"];
            return token;
        }

        /// <summary>
        /// What a kiosk login answers (the client's KioskResponse): the kiosk, its session token, its
        /// configuration, fee products, templates, media, suggestion family and the external APIs of
        /// its store.
        /// </summary>
        public object KioskResponse(string token)
        {
            var kiosk = Kiosks.First(k => (long)k["KioskID"] == KioskSessions[token]);
            return new
            {
                Kiosk = new { KioskID = (long)kiosk["KioskID"], StoreID = (long)kiosk["StoreID"], Name = (string)kiosk["Name"] },
                AccessToken = token,
                KioskConfiguration = kiosk["Configuration"],
                TakeAwayFeeProductIds = kiosk["TakeAwayFeeProductIds"],
                RestaurantFeeProductIds = kiosk["RestaurantFeeProductIds"],
                BagFeeProductIds = kiosk["BagFeeProductIds"],
                Products_Templates = kiosk["ProductsTemplates"],
                Media_Schedules = kiosk["MediaSchedules"],
                KioskSuggestionFamily = (long?)kiosk["KioskSuggestionFamily"],
                ConfigShowUnavailableProducts = (bool?)kiosk["ConfigShowUnavailableProducts"] ?? false,
                ConfigLoyaltyZalrenoURL = (string)kiosk["ConfigLoyaltyZalrenoURL"],
                ExternalAPIS = OfStore(ExternalApis, (long)kiosk["StoreID"])
            };
        }

        /// <summary>
        /// Publishes an update for the kiosk: its store data and/or its configuration are to be
        /// reloaded. The kiosks' sockets carry no identity, so every open one gets it; the kiosk's
        /// acknowledgement names it.
        /// </summary>
        public async Task PublishKioskUpdate(long kioskId, bool? store, bool? kioskConfiguration)
        {
            WebSocket[] sockets;
            lock (this)
            {
                KioskUpdates.Add(JObject.FromObject(new { KioskID = kioskId, Store = store, KioskConfiguration = kioskConfiguration, Date = DateTime.Now }));
                sockets = KioskSockets.Where(s => s.State == WebSocketState.Open).ToArray();
            }
            var message = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new { Store = store, KioskConfiguration = kioskConfiguration }));
            foreach (var socket in sockets)
                await socket.SendAsync(new ArraySegment<byte>(message), WebSocketMessageType.Text, true, CancellationToken.None);
        }
    }
}
