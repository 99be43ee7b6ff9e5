/*
 * Holds a client session against the back end and the app state built around it. The constructor
 * sets up one shared HTTP client, derives a WebSocket address from the same base URL and then
 * restores the login. The user setter re-keys that client with each new access token, and model
 * classes reach it through the internal http property to send their own requests. Store lookups
 * hand this instance to StoreObject, and per-key caches of products, advertising and stores sit
 * here for those classes to fill.
 */
using RestaurantApp.GoogleMapPlaceAPI;
using RestaurantApp.Model;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace RestaurantApp
{
    public partial class Manager
    {
        #region Types

        public enum PlatformEnum
        {
            /// <summary>
            /// Zero is the default for an unassigned enum field, so a platform that was never set
            /// reads as Undefined.
            /// </summary>
            Undefined = 0,
            Android = 1,
            iOS = 2
        }

        /// <summary>
        /// A change pushed by the back end: a product's availability in a store, or a store or
        /// kiosk configuration to reload.
        /// </summary>
        public class UpdateData
        {
            public long? Product { get; set; }
            public bool? StoreAvailable { get; set; }
            public bool? Store { get; set; }
            public bool? KioskConfiguration { get; set; }
        }

        #endregion

        #region State

        /// <summary>
        /// Internal so model code such as Advertising.GetAll can send requests through this same
        /// client and its current token.
        /// </summary>
        internal HTTPUtils http { get; set; }

        private UserLogin _user;
        /// <summary>
        /// The logged-in client; setting it hands its access token to every request.
        /// </summary>
        private UserLogin user
        {
            get
            {
                return _user;
            }
            // The field is stored first, then http.Reset receives the token; a null user passes a
            // null token.
            set
            {
                _user = value;
                http.Reset(value?.access_token);
            }
        }

        private UserProfile userProfile;
        private UserLoginEmployee userLoginEmployee;
        private Dictionary<long, List<StoreObject>> _favorites;
        private BaseData baseData;
        public BaseData BaseData => baseData;
        /// <summary>
        /// Fixed in the constructor from apiUrl and never reassigned, because it is readonly.
        /// </summary>
        private readonly string urlSocket;

        public Loyalty LoyaltyManager { get; protected set; }

        private Cart currentCart;
        public Cart CurrentCart => currentCart;

        public string QRCode { get; set; }
        public string DeviceUID { get; set; }
        /// <summary>
        /// Defaults to language id 1 with locale "pt-PT" until the app assigns another.
        /// </summary>
        public Language CurrentLanguage { get; set; } = new Language() { LanguageID = 1, Locale = "pt-PT" };
        public Location CurrentLocation { get; set; }
        public bool LoadInit { get; set; } = true;
        public int ApiVersion { get; set; } = 1;
        public List<StagingConfigNotification> StagingConfigNotifications { get; set; }
        public IEnumerable<ProductTemplate> UsedProductTemplates { get; set; }
        public bool ApplyProductFilterOnlyAvailabled { get; set; }
        public List<SectionProductHighlight> ProductsHighlights { get; set; }
        /// <summary>
        /// Prize code and chosen quantity of the prizes the client is redeeming.
        /// </summary>
        public Dictionary<int, int> LoyaltyPrizesSelect { get; set; } = new Dictionary<int, int>();

        /// <summary>
        /// Each cache is created empty at construction, so lookups and inserts by key never meet a
        /// null dictionary.
        /// </summary>
        internal Dictionary<long, List<SectionProductObject>> _PRODUCTS_ = new Dictionary<long, List<SectionProductObject>>();
        internal Dictionary<long, List<SectionProductFamilyObject>> _PRODUCT_ALL_FAMILY_ = new Dictionary<long, List<SectionProductFamilyObject>>();
        internal Dictionary<long, ProductGroups> _PRODUCT_GROUPS = new Dictionary<long, ProductGroups>();
        internal Dictionary<long, List<SectionProductDeliveryExclusion>> _PRODUCT_EXCLUSION_DELIVERY_ = new Dictionary<long, List<SectionProductDeliveryExclusion>>();
        internal Dictionary<long, List<SectionProductDaily>> _PRODUCT_EXCLUSION_DAY_ = new Dictionary<long, List<SectionProductDaily>>();
        internal Dictionary<long, List<UpdateData>> _UPDATEDATA_PRODUCTS = new Dictionary<long, List<UpdateData>>();
        internal Dictionary<long, List<SectionProductCharacteristic>> _PRODUCT_CHARATERISTIC = new Dictionary<long, List<SectionProductCharacteristic>>();
        internal Dictionary<long, List<SectionProductUpgrade>> _PRODUCT_UPGRADE = new Dictionary<long, List<SectionProductUpgrade>>();
        internal Dictionary<long, List<SectionProductObject>> _PRODUCT_SEARCHABLE = new Dictionary<long, List<SectionProductObject>>();
        internal Dictionary<long, List<SectionProductIngredient>> _PRODUCT_INGREDIENT_ = new Dictionary<long, List<SectionProductIngredient>>();
        internal Dictionary<int, List<Advertising>> _ADVERTISING_ = new Dictionary<int, List<Advertising>>();
        internal Dictionary<long, StoreObject> _STORES_ = new Dictionary<long, StoreObject>();

        #endregion

        /// <summary>
        /// Client of the booking middleware at apiUrl (relative paths such as "api/client" are
        /// appended to it); the saved session, if any, is restored.
        /// </summary>
        public Manager(string apiKey, string apiSecret, string apiUrl)
        {
            http = new HTTPUtils(apiUrl, apiKey, apiSecret, false, true);
            // Replace swaps every "http" in the string, so an "https" scheme becomes "wss".
            // TrimEnd then removes trailing slashes. A null apiUrl leaves urlSocket null.
            urlSocket = apiUrl?.Replace("http", "ws").TrimEnd('/');
            // Runs only after http is assigned, because the user setter calls http.Reset.
            UserLogin();
        }

        public StoreObject GetStore(long storeId, bool refresh = false)
        {
            return StoreObject.GetStore(this, storeId, refresh);
        }

        public Task<List<StoreObject>> GetAllStores(bool refresh)
        {
            // Task.Run runs the synchronous StoreObject.GetAllStores on a pool thread. Any
            // exception it throws surfaces when the task is awaited.
            return Task.Run(() => StoreObject.GetAllStores(this, refresh));
        }

        public StoreClient CreateClientForStore(long storeId, string name, string email, string phone, string taxNumber, string street, string zipCode, string zipCodeCity)
        {
            // Only the fields passed in are sent. The anonymous object keeps the request body to
            // exactly these seven values.
            var client = new { Name = name, Email = email, Phone = phone, TaxNumber = taxNumber, Street = street, ZipCode = zipCode, ZipCodeCity = zipCodeCity };
            var content = new StringContent(Utils.Serialize(client), Encoding.UTF8, "application/json");
            // The store id travels in the query string and the client details in the JSON body.
            // The response text is deserialized into a StoreClient.
            return Utils.Deserialize<StoreClient>(http.postRestResponse($"api/client/CreateClientForStore?storeID={storeId}", content, false));
        }
    }
}
