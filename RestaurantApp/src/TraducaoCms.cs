/*
 * Holds three titles, a lead and a text, and Cms exposes all of them except Lead.
 */
namespace RestaurantApp
{
    public class TraducaoCms
    {
        public string Titulo { get; set; }
        public string Titulo2 { get; set; }
        public string Titulo3 { get; set; }
        public string Lead { get; set; }
        public string Texto { get; set; }
    }
}
