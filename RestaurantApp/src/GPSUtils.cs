using System;

namespace RestaurantApp
{
    /// <summary>
    /// Great-circle distances between positions given in decimal degrees.
    /// </summary>
    public static class GPSUtils
    {
        /// <summary>
        /// The distance between two positions: 'K' in kilometres, 'N' in nautical miles, any
        /// other unit in statute miles.
        /// </summary>
        public static double distance(double lat1, double lon1, double lat2, double lon2, char unit)
        {
            double earthRadius;
            switch (unit)
            {
                case 'K':
                    earthRadius = 6371.0088;
                    break;
                case 'N':
                    earthRadius = 3440.0695;
                    break;
                default:
                    earthRadius = 3958.7613;
                    break;
            }

            double dLat = ToRadians(lat2 - lat1);
            double dLon = ToRadians(lon2 - lon1);
            double a = Math.Sin(dLat / 2) * Math.Sin(dLat / 2) +
                       Math.Cos(ToRadians(lat1)) * Math.Cos(ToRadians(lat2)) * Math.Sin(dLon / 2) * Math.Sin(dLon / 2);
            double c = 2 * Math.Atan2(Math.Sqrt(a), Math.Sqrt(1 - a));

            return earthRadius * c;
        }

        private static double ToRadians(double degrees)
        {
            return degrees * Math.PI / 180.0;
        }
    }
}
