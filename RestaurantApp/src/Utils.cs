namespace RestaurantApp
{
    using System;
    using CommonUtils;
    using Newtonsoft.Json;

    /// <summary>
    /// JSON and text helpers shared by the Manager, Cart and Loyalty.
    /// </summary>
    public static class Utils
    {
        public static string Serialize<T>(T value)
        {
            return JsonConvert.SerializeObject(value);
        }

        /// <summary>
        /// A null or empty text gives the type's default.
        /// </summary>
        public static T Deserialize<T>(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return default(T);
            }
            return JsonConvert.DeserializeObject<T>(value);
        }

        /// <summary>
        /// The message of the exception followed by those of its inner exceptions, for example
        /// "outer >> inner".
        /// </summary>
        public static string GetFullMessage(Exception ex)
        {
            var message = ex.Message;
            for (var inner = ex.InnerException; inner != null; inner = inner.InnerException)
            {
                message += $" >> {inner.Message}";
            }
            return message;
        }

        public static string UnZip(string value)
        {
            return CompressionUtils.UnZip(value);
        }
    }
}
