using Newtonsoft.Json;

namespace RestaurantApp.Model
{
    /// <summary>
    /// The logged-in client's profile.
    /// </summary>
    public class UserProfile
    {
        public enum SexEnum
        {
            Female,
            Male,
            Undefined
        }

        public long ClientID { get; set; }
        public string ExternalCardID { get; set; }
        public string Image { get; set; }

        /// <summary>
        /// The profile as the JSON body of an update.
        /// </summary>
        public string GetJson()
        {
            return JsonConvert.SerializeObject(this);
        }
    }
}
