using System.Diagnostics;

namespace RestaurantApp
{
    /// <summary>
    /// A temperature in metric and imperial units.
    /// </summary>
    [DebuggerDisplay("Metric: {Metric.Value}, Imperial: {Imperial.Value}")]
    public class AccuWeatherTemperatureObject
    {
        public AccuWeatherTemperatureValueObject Metric { get; set; }
        public AccuWeatherTemperatureValueObject Imperial { get; set; }

    }

    /// <summary>
    /// One temperature reading with its unit.
    /// </summary>
    [DebuggerDisplay("{Value}{Unit}")]
    public class AccuWeatherTemperatureValueObject
    {
        public double Value { get; set; }
        public string Unit { get; set; }
        public int UnitType { get; set; }
    }
}
