/*
 * Pairs a string key with a dynamic value whose members are checked only at runtime.
 */
namespace RestaurantApp
{
    public class KeyValue
    {
        public string Key { get; set; }
        public dynamic Value { get; set; }
    }
}
