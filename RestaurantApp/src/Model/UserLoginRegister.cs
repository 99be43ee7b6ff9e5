using System;

namespace RestaurantApp.Model
{
    /// <summary>
    /// The data of a new client registration, sent as JSON to the booking middleware and mapped to the loyalty client.
    /// </summary>
    public class UserLoginRegister
    {
        public string Username { get; set; }
        public string Password { get; set; }
        public string Name { get; set; }
        public string Email { get; set; }
        public string Sex { get; set; }
        public DateTime? Birthdate { get; set; }
        public string TaxID { get; set; }
        public string PhoneNumber { get; set; }
        public string PhoneCountryCode { get; set; }
        public string ZipCode { get; set; }
        public string City { get; set; }
        public string LoyaltyCard { get; set; }
        public string LoyaltyCardToken { get; set; }
        public bool? AcceptMarketingCommunication { get; set; }
        public bool? AcceptPrivacyPolicy { get; set; }
        public bool? LinkEmailAccount { get; set; }
    }
}
