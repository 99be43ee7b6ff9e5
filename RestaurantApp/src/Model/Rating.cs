using Logging;
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace RestaurantApp.Model
{
    /// <summary>
    /// A rating given by a client to a store.
    /// </summary>
    public class Rating
    {
        public long StoreID { get; set; }
        public int Value { get; set; }

        /// <summary>
        /// The client's ratings of the given type; an empty list on failure.
        /// </summary>
        public static List<Rating> GetRatings(Manager manager, int ratingType, long clientID)
        {
            try
            {
                return Utils.Deserialize<List<Rating>>(manager.http.getRestResponse($"api/client/GetRatings?ratingType={ratingType}&clientId={clientID}")) ?? new List<Rating>();
            }
            catch (Exception ex)
            {
                Log.WriteLine(TraceLevel.Error, ex.Message, "Rating->GetRatings");
                return new List<Rating>();
            }
        }
    }
}
