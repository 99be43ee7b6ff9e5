/*
 * Keeps connection settings for each build key in one static table, and the settable AppKey picks
 * which entry the parameterless getters read. Each of these getters passes AppKey to a keyed
 * overload, which throws ArgumentException when the key has no entry. The setters work only on a
 * Manual entry that the first setter call creates, so manual values are seen only after AppKey is
 * set to Manual. GetAppKeyCountry reads the country bit out of AppKey with a bitwise AND against
 * the AppCountries values.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Jalbevia.Droid.Code
{
    /// <summary>
    /// Build settings per AppKeys value. Every getter reads from the current static AppKey, and the
    /// Set* methods write only to the Manual entry.
    /// </summary>
    class Configurations
    {
        public const int HomeCmsID = 1;
        public const int ConceptsCmsID = 6;
        public const int HighlightsCmsID = 7;
        public const int ExtraCmsID = 94;
        public const int TutorialCmsID = 16;
        public const string PackageName = "pt.jalbevia.android";

        #region Enums

        /// <summary>
        /// Portugal is 16, the same bit 4 that the Portugal keys in AppKeys carry, which is what
        /// lets GetAppKeyCountry find a key's country by masking.
        /// </summary>
        public enum AppCountries : int
        {
            NotSpecified = 0x00,

            Portugal = (1 << 4)
        }

        /// <summary>
        /// Bit flags: bit 4 selects the country and the low bits the state, for example
        /// PortugalRelease = 16 | 2 | 1 = 19. These combine the AppCountries and AppStates values.
        /// </summary>
        public enum AppKeys : int
        {
            NotSpecified = 0x00,

            /// <summary>
            /// Manual uses only bit 0 and no country bit, so GetAppKeyCountry gives NotSpecified
            /// for it: 1 &amp; 16 = 0.
            /// </summary>
            Manual = (1 << 0),

            /// <summary>
            /// Each Portugal key is Portugal OR'ed with an AppStates value: Debug gives 16 | 2 =
            /// 18, and Release gives 16 | 3 = 19.
            /// </summary>
            PortugalDebug = (1 << 4 | 1 << 1),
            PortugalRelease = (1 << 4 | 1 << 1 | 1 << 0)
        }

        public enum AppStates : int
        {
            NotSpecified = 0x00,

            /// <summary>
            /// Release (3) contains the Debug bit (2), so a test for the Debug bit alone also
            /// matches Release keys; only the full value tells them apart.
            /// </summary>
            Override = (1 << 0),
            Debug = (1 << 1),
            Release = (1 << 1 | 1 << 0)
        }



        #endregion

        #region Variables

        /// <summary>
        /// The table starts with only the two Portugal entries. The Manual entry is added later by
        /// the setters, and NotSpecified never gets one.
        /// </summary>
        private static Dictionary<AppKeys, Configuration> _configs = new Dictionary<AppKeys, Configuration>()
        {
            {AppKeys.PortugalDebug, new Configuration(apiKey: "YOUR_API_KEY", apiSecret: "YOUR_API_SECRET", apiUrl: "https://loyalty.example/api/v1.4/json/{0}?key={1}", keyStore: "chave_releases_android_jalbevia_zenrivik.jks", firebaseSenderId: "YOUR_FIREBASE_SENDER_ID")},
            {AppKeys.PortugalRelease, new Configuration(apiKey: "", apiSecret: "", apiUrl: "", keyStore: "", firebaseSenderId: "")}
        };

        #endregion

        #region Properties

        /// <summary>
        /// An enum auto-property starts at 0, which is NotSpecified, so every parameterless getter
        /// throws until AppKey is set to a key that has an entry.
        /// </summary>
        public static AppKeys AppKey { get; set; }

        /// <summary>
        /// The stylesheet address is the same for every key; AppKey does not affect it.
        /// </summary>
        public static string StylesheetHref
        {
            get
            {
                return "https://loyalty.example/Css/app.css";
            }
        }

        #endregion

        #region Methods

        public static string GetApiKey()
        {
            return GetApiKey(AppKey);
        }

        /// <summary>
        /// Throws ArgumentException for a key that has no entry, for example Manual before any Set*
        /// call or NotSpecified.
        /// </summary>
        public static string GetApiKey(AppKeys key)
        {
            // Checking with ContainsKey first means a missing key raises ArgumentException that
            // names the parameter, instead of the dictionary's KeyNotFoundException.
            if (!_configs.ContainsKey(key))
            {
                throw new ArgumentException("The specified key does not exist", nameof(key));
            }

            return _configs[key].ApiKey;
        }

        /// <summary>
        /// Creates the Manual entry with empty strings on first use. The setters only change what
        /// the getters return while AppKey is Manual.
        /// </summary>
        public static void SetApiKey(string value)
        {
            if (!_configs.ContainsKey(AppKeys.Manual))
            {
                _configs.Add(AppKeys.Manual, new Configuration(apiKey: "", apiSecret: "", apiUrl: "", keyStore: "", firebaseSenderId: ""));
            }

            _configs[AppKeys.Manual].ApiKey = value;
        }

        public static string GetApiSecret()
        {
            return GetApiSecret(AppKey);
        }

        public static string GetApiSecret(AppKeys key)
        {
            if (!_configs.ContainsKey(key))
            {
                throw new ArgumentException("The specified key does not exist", nameof(key));
            }

            return _configs[key].ApiSecret;
        }

        public static void SetApiSecret(string value)
        {
            // Every setter repeats the same create-if-missing step, so whichever one runs first
            // creates the Manual entry, and the fields it does not set keep their initial values.
            if (!_configs.ContainsKey(AppKeys.Manual))
            {
                _configs.Add(AppKeys.Manual, new Configuration(apiKey: "", apiSecret: "", apiUrl: "", keyStore: "", firebaseSenderId: ""));
            }

            _configs[AppKeys.Manual].ApiSecret = value;
        }

        public static string GetApiUrl()
        {
            return GetApiUrl(AppKey);
        }

        public static string GetApiUrl(AppKeys key)
        {
            if (!_configs.ContainsKey(key))
            {
                throw new ArgumentException("The specified key does not exist", nameof(key));
            }

            return _configs[key].ApiUrl;
        }

        public static void SetApiUrl(string value)
        {
            if (!_configs.ContainsKey(AppKeys.Manual))
            {
                _configs.Add(AppKeys.Manual, new Configuration(apiKey: "", apiSecret: "", apiUrl: "", keyStore: "", firebaseSenderId: ""));
            }

            _configs[AppKeys.Manual].ApiUrl = value;
        }

        public static string GetKeyStore()
        {
            return GetKeyStore(AppKey);
        }

        public static string GetKeyStore(AppKeys key)
        {
            if (!_configs.ContainsKey(key))
            {
                throw new ArgumentException("The specified key does not exist", nameof(key));
            }

            return _configs[key].KeyStore;
        }

        public static void SetKeyStore(string value)
        {
            if (!_configs.ContainsKey(AppKeys.Manual))
            {
                _configs.Add(AppKeys.Manual, new Configuration(apiKey: "", apiSecret: "", apiUrl: "", keyStore: "", firebaseSenderId: ""));
            }

            _configs[AppKeys.Manual].KeyStore = value;
        }

        public static string GetFirebaseSenderId()
        {
            return GetFirebaseSenderId(AppKey);
        }

        public static string GetFirebaseSenderId(AppKeys key)
        {
            if (!_configs.ContainsKey(key))
            {
                throw new ArgumentException("The specified key does not exist", nameof(key));
            }

            return _configs[key].FirebaseSenderId;
        }

        public static void SetFirebaseSenderId(string value)
        {
            if (!_configs.ContainsKey(AppKeys.Manual))
            {
                _configs.Add(AppKeys.Manual, new Configuration(apiKey: "", apiSecret: "", apiUrl: "", keyStore: "", firebaseSenderId: ""));
            }

            _configs[AppKeys.Manual].FirebaseSenderId = value;
        }

        /// <summary>
        /// Picks the first country whose bits overlap AppKey. NotSpecified (0) can never match,
        /// because x &amp; 0 is never greater than 0. For example 19 &amp; 16 = 16 gives Portugal,
        /// and an unmatched key falls back to NotSpecified, the default.
        /// </summary>
        public static AppCountries GetAppKeyCountry()
        {
            // Enum values are walked in ascending order and the first overlap wins. FirstOrDefault
            // yields 0 when nothing overlaps, and 0 is NotSpecified. For example, PortugalDebug 18
            // & 16 = 16 gives Portugal.
            var value = Enum.GetValues(typeof(AppCountries)).Cast<AppCountries>().FirstOrDefault(query => (((int)AppKey & (int)query) > 0));
            if (Enum.IsDefined(typeof(AppCountries), value))
            {
                return value;
            }
            return AppCountries.NotSpecified;
        }
        #endregion

        #region Subclasses

        /// <summary>
        /// The properties are mutable, so the setters change the instance held in the table in
        /// place and do not need to insert it again.
        /// </summary>
        private class Configuration
        {
            #region Properties

            public string ApiKey { get; set; }

            public string ApiSecret { get; set; }

            public string ApiUrl { get; set; }

            public string KeyStore { get; set; }

            public string FirebaseSenderId { get; set; }

            #endregion

            #region Constructors

            public Configuration(string apiKey, string apiSecret, string apiUrl, string keyStore, string firebaseSenderId)
            {
                ApiKey = apiKey;
                ApiSecret = apiSecret;
                ApiUrl = apiUrl;
                KeyStore = keyStore;
                FirebaseSenderId = firebaseSenderId;
            }

            #endregion
        }

        #endregion
    }
}
