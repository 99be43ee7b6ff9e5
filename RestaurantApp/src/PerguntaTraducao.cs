/*
 * Holds the Texto for one entry in a question's Traducoes.
 */
namespace RestaurantApp
{
    public class PerguntaTraducao
    {
        public string Texto { get; set; }
    }
}
