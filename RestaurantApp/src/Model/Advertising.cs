using Logging;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;

namespace RestaurantApp.Model
{
    /// <summary>
    /// An advertisement, general or tied to a brand, company or shopping centre, in one language.
    /// </summary>
    public class Advertising
    {
        public long? BrandId { get; set; }
        public long? CompanyId { get; set; }
        public long? ShoppingId { get; set; }
        public int LanguageId { get; set; }

        /// <summary>
        /// Every advertisement; an empty list on failure.
        /// </summary>
        public static async Task<List<Advertising>> GetAll(Manager manager)
        {
            try
            {
                return await manager.http.GetRestResponseAsync<List<Advertising>>("api/query/GetAdvertising") ?? new List<Advertising>();
            }
            catch (Exception ex)
            {
                Log.WriteLine(TraceLevel.Error, ex.Message, "Advertising->GetAll");
                return new List<Advertising>();
            }
        }
    }
}
