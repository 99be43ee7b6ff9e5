/*
 * Carries the kiosk login answer as deserialized data with no logic of its own. The kiosk
 * configuration and the media schedules stay raw JSON tokens (JToken), so their shape is read only
 * where they are used. Fee products come as three separate id lists, one per fee kind.
 */
using Newtonsoft.Json.Linq;
using System.Collections.Generic;

namespace RestaurantApp.Model
{
    /// <summary>
    /// The kiosk login answer: the kiosk and the sections copied onto it.
    /// </summary>
    public class KioskResponse
    {
        public Kiosk Kiosk { get; set; }
        public string AccessToken { get; set; }
        public JToken KioskConfiguration { get; set; }
        public List<long> TakeAwayFeeProductIds { get; set; }
        public List<long> RestaurantFeeProductIds { get; set; }
        public List<long> BagFeeProductIds { get; set; }
        public List<ProductTemplate> Products_Templates { get; set; }
        public JToken Media_Schedules { get; set; }
        public long? KioskSuggestionFamily { get; set; }
        public bool ConfigShowUnavailableProducts { get; set; }
        public string ConfigLoyaltyZalrenoURL { get; set; }
        public List<APIExternal> ExternalAPIS { get; set; }
    }
}
