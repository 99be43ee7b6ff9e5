/*
 * Holds an access token, card code, Nome and a nullable DateImported together.
 */
using System;

namespace RestaurantApp
{
    public class LoyaltyOffline
    {        
        public string AccessToken { get; set; }
        public string CodCartao { get; set; }
        public string Nome { get; set; }
        public DateTime? DateImported { get; set; }
    }
}
