/*
 * Wraps a single external card string in an object.
 */
namespace RestaurantApp
{
    public class ExternalCard
    {
        public string EXTERNAL_CARD { get; set; }
    }
}
