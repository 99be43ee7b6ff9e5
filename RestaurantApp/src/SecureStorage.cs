namespace RestaurantApp
{
    /// <summary>
    /// Key and value store of the host platform; Current must be set by the host before the
    /// Manager or Loyalty read it.
    /// </summary>
    public abstract class SecureStorage
    {
        public static SecureStorage Current { get; set; }

        public abstract string GetKey(string key);

        public abstract bool SetKey(string key, string value);

        public abstract bool DeleteKey(string key);
    }
}
