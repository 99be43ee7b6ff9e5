/*
 * Holds a single Nome, which BrandL reads from the first entry.
 */
namespace RestaurantApp
{
    public class Traduco
    {
        public string Nome { get; set; }
    }
}
