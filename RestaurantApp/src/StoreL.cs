/*
 * Holds one store's codes, name, optional coordinates, contact details and hours, and
 * StoresResponse wraps a list of stores. GetDistance measures from a given Location to the store.
 */
using RestaurantApp.GoogleMapPlaceAPI;
using System.Collections.Generic;

namespace RestaurantApp
{
	public class StoreL
    {
        public string cod_loja { get; set; }
        public int cod_grupo { get; set; }
        public string nome { get; set; }
        public double? latitude { get; set; }
        public double? longitude { get; set; }
        public string email { get; set; }
        public string morada { get; set; }
        public string local { get; set; }
        public string horario { get; set; }
        public int id_brand { get; set; }        
        public long? booking_loja_id { get; set; }

        public Model.StoreObject Store { get; set; }
        public double GetDistance(Location currentLocation)
        {
            try
            {
                // If the location or either coordinate is missing, the calculation is skipped and
                // the method returns 9999999.
                if (currentLocation == null || this.latitude.HasValue == false || this.longitude.HasValue == false)
                    return 9999999;

                return GPSUtils.distance(currentLocation.lat, currentLocation.lng, this.latitude.Value, this.longitude.Value, 'K');
            }
            catch
            {
                // Any exception from GPSUtils.distance is swallowed and gives the same 9999999, so
                // callers never see an error.
                return 9999999;
            }
        }
    }

    public class StoresResponse
    {
        public List<StoreL> Items { get; set; }
    }
}
