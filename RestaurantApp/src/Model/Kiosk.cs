using Newtonsoft.Json.Linq;
using System.Collections.Generic;

namespace RestaurantApp.Model
{
    /// <summary>
    /// A logged-in kiosk with its access token and configuration sections.
    /// </summary>
    public class Kiosk
    {
        public long KioskID { get; set; }
        public string AccessToken { get; set; }
        /// <summary>
        /// The kiosk configuration document, kept as sent.
        /// </summary>
        public JToken Configuration { get; set; }
        public List<long> TakeAwayFeeProductIds { get; set; }
        public List<long> RestaurantFeeProductIds { get; set; }
        public List<long> BagFeeProductIds { get; set; }
        public List<ProductTemplate> ProductsTemplates { get; set; }
        /// <summary>
        /// The media schedules, kept as sent.
        /// </summary>
        public JToken MediaSchedules { get; set; }
        public long? KioskSuggestionFamily { get; set; }
        public bool ConfigShowUnavailableProducts { get; set; }
        public string ConfigLoyaltyZalrenoURL { get; set; }
        public List<APIExternal> ExternalAPIS { get; set; }
    }
}
