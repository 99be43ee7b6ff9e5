/*
 * Plain property-bag types for weather readings read as nested objects. Most measurements are a
 * pair of Metric and Imperial values, and each of those holds a numeric Value, a Unit string and
 * an integer UnitType. The summary classes group such pairs by look-back window, so a caller
 * reaches a number through summary, window, unit system and then Value. The types hold no logic or
 * checks: an unset property stays null or zero. The DebuggerDisplay attributes only change how
 * instances appear in a debugger.
 */
using System.Diagnostics;

namespace RestaurantApp
{
    /// <summary>
    /// The debugger text reads through both Metric and Imperial, so it shows both systems' numbers
    /// only when both are set.
    /// </summary>
    [DebuggerDisplay("Metric: {Metric.Value}, Imperial: {Imperial.Value}")]
    public class AccuWeatherCeilingObject
    {
        public AccuWeatherCeilingValueObject Metric { get; set; }
        public AccuWeatherCeilingValueObject Imperial { get; set; }

    }

    /// <summary>
    /// Value and Unit are joined with no space, so a Value of 1200 with Unit "m" shows as 1200m.
    /// </summary>
    [DebuggerDisplay("{Value}{Unit}")]
    public class AccuWeatherCeilingValueObject
    {
        public double Value { get; set; }
        public string Unit { get; set; }
        public int UnitType { get; set; }
    }

    [DebuggerDisplay("Metric: {Metric.Value}, Imperial: {Imperial.Value}")]
    public class AccuWeatherPressureObject
    {
        public AccuWeatherPressureValueObject Metric { get; set; }
        public AccuWeatherPressureValueObject Imperial { get; set; }

    }

    [DebuggerDisplay("{Value}{Unit}")]
    public class AccuWeatherPressureValueObject
    {
        public double Value { get; set; }
        public string Unit { get; set; }
        public int UnitType { get; set; }
    }

    [DebuggerDisplay("{Value}{Unit}")]
    public class AccuWeatherPressureTendencyObject
    {
        /// <summary>
        /// Unlike the other readings, a tendency carries no number, only a text and a code.
        /// </summary>
        public string LocalizedText { get; set; }
        public string Code { get; set; }
    }


    [DebuggerDisplay("Metric: {Metric.Value}, Imperial: {Imperial.Value}")]
    public class AccuWeatherTemperatureDepartureObject
    {
        public AccuWeatherTemperatureDepartureValueObject Metric { get; set; }
        public AccuWeatherTemperatureDepartureValueObject Imperial { get; set; }

    }

    [DebuggerDisplay("{Value}{Unit}")]
    public class AccuWeatherTemperatureDepartureValueObject
    {
        public double Value { get; set; }
        public string Unit { get; set; }
        public int UnitType { get; set; }
    }

    [DebuggerDisplay("Metric: {Metric.Value}, Imperial: {Imperial.Value}")]
    public class AccuWeatherPrecipitationObject
    {
        public AccuWeatherPrecipitationValueObject Metric { get; set; }
        public AccuWeatherPrecipitationValueObject Imperial { get; set; }

    }

    [DebuggerDisplay("{Value}{Unit}")]
    public class AccuWeatherPrecipitationValueObject
    {
        public double Value { get; set; }
        public string Unit { get; set; }
        public int UnitType { get; set; }
    }


    /// <summary>
    /// Each window is its own Metric/Imperial pair, and nothing here derives one window from
    /// another.
    /// </summary>
    public class AccuWeatherPrecipitationSummaryObject
    {
        public AccuWeatherPrecipitationObject PastHour { get; set; }
        public AccuWeatherPrecipitationObject Past3Hours { get; set; }
        public AccuWeatherPrecipitationObject Past6Hours { get; set; }
        public AccuWeatherPrecipitationObject Past9Hours { get; set; }
        public AccuWeatherPrecipitationObject Past12Hours { get; set; }
        public AccuWeatherPrecipitationObject Past18Hours { get; set; }
        public AccuWeatherPrecipitationObject Past24Hours { get; set; }


    }

    public class AccuWeatherTemperatureSummaryObject
    {
        public AccuWeatherTemperatureRangeObject Past6HourRange { get; set; }
        public AccuWeatherTemperatureRangeObject Past12HourRange { get; set; }
        public AccuWeatherTemperatureRangeObject Past24HourRange { get; set; }


    }

    /// <summary>
    /// Nothing here checks that Minimum is not above Maximum.
    /// </summary>
    public class AccuWeatherTemperatureRangeObject
    {
        public AccuWeatherTemperatureObject Minimum { get; set; }
        public AccuWeatherTemperatureObject Maximum { get; set; }


    }
}
