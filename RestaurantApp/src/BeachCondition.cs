/*
 * Builds a beach-weather snapshot for a coordinate and reads values from it on demand.
 * GetBeachCondition is the only code that fills the two private data properties. It makes one
 * WorldWeatherOnline call for local weather and one for marine weather, each in its own try block,
 * so a failed call is logged and leaves only that property null. The public properties compute
 * nothing ahead of time. Each one reads the first day of stored data when it is accessed, so a
 * property backed by a failed fetch throws a NullReferenceException at access time, not at
 * creation.
 */
using Logging;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Threading.Tasks;
using WorldWeatherOnline;
using System.Linq;

namespace RestaurantApp
{
    public class BeachCondition
    {
        private LocalWeather.DataElement WeatherObject { get; set; }
        private MarineWeather.DataElement MarineWeatherObject { get; set; }

        public double WaterTemperature {
            get
            {
                // The local clock hour, 0 to 23, is used as the index into the hourly list, so at
                // 14:30 this reads hourly[14]. It works only if the list has an entry for every
                // hour up to the current one.
                int currentHour = DateTime.Now.Hour;
                // The invariant culture makes "18.5" parse as 18.5 whatever the device locale is.
                return Convert.ToDouble(MarineWeatherObject.weather[0].hourly[currentHour].waterTemp_C, CultureInfo.InvariantCulture);
            }
        }

        public double AirTemperature {
            get
            {
                int currentHour = DateTime.Now.Hour;
                return Convert.ToDouble(MarineWeatherObject.weather[0].hourly[currentHour].tempC, CultureInfo.InvariantCulture);
            }
        }

        public List<TimeSpan> HighTides {
            get
            {
                // Only "HIGH" entries from the first tide set of the first day are kept, matched
                // case-sensitively. A time such as "3:05 PM" becomes 15:05:00, and any other time
                // format makes ParseExact throw.
                return MarineWeatherObject.weather[0].tides[0].tide_data.Where(query => query.tide_type == "HIGH").Select(query => DateTime.ParseExact(query.tideTime, "h:mm tt", CultureInfo.InvariantCulture).TimeOfDay).ToList();
            }
        }

        public List<TimeSpan> LowTides {
            get
            {
                return MarineWeatherObject.weather[0].tides[0].tide_data.Where(query => query.tide_type == "LOW").Select(query => DateTime.ParseExact(query.tideTime, "h:mm tt", CultureInfo.InvariantCulture).TimeOfDay).ToList();
            }
        }

        public double WindSpeed {
            get {
                int currentHour = DateTime.Now.Hour;
                return Convert.ToDouble(MarineWeatherObject.weather[0].hourly[currentHour].windspeedKmph, CultureInfo.InvariantCulture);
            }
            
        }

        public int UVIndex {
            get 
            { 
                  // UV comes from the local-weather response rather than the marine one, and it is
                  // a single value for the day, not an hourly one.
                  return Convert.ToInt32(WeatherObject.weather[0].uvIndex, CultureInfo.InvariantCulture);
            }
        }


        public async static Task<BeachCondition> GetBeachCondition(double latitude, double longitude)
        {
            string route = "BeachCondition->GetBeachCondition";

            var result = new BeachCondition();


            try
            {
                result.WeatherObject = await WorldWeatherOnline.WorldWeatherOnline.GetLocalWeatherInfo(latitude, longitude);
            } catch (Exception ex)
            {
                Log.WriteLine(TraceLevel.Error, ex.Message, route);
            }

            try
            {
                result.MarineWeatherObject = await WorldWeatherOnline.WorldWeatherOnline.GetMarineWeatherInfo(latitude, longitude);
            } catch (Exception ex)
            {
                Log.WriteLine(TraceLevel.Error, ex.Message, route);
            }


            // The result is returned even when both fetches failed, so the method never returns
            // null.
            return result;

        }
    }
}
