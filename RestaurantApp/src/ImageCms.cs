/*
 * Holds one image reference with its Ordem position.
 */
namespace RestaurantApp
{
    public class ImageCms
    {
        public string Imagem { get; set; }
        public int Ordem { get; set; }
    }
}
