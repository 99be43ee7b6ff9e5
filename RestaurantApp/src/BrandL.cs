/*
 * Holds one brand record with its colour, delivery URL, images and Traducoes, and BrandsResponse
 * wraps a list of them.
 */
using System.Collections.Generic;
using System.Linq;

namespace RestaurantApp
{
    public class BrandL
    {
        public int Id { get; set; }
        public bool Ativa { get; set; }
        public string Cor { get; set; }
        public string URL_Delivery { get; set; }
        public List<Traduco> Traducoes { get; set; }
        public string Nome
        {
            get
            {
                // Nome reads only the first Traducoes entry, and a null or empty list yields null.
                if (Traducoes == null || Traducoes.Count == 0) return null;
                return Traducoes.FirstOrDefault().Nome;
            }
        }
        public List<ImageCms> Imagens { get; set; }
    }

    public class BrandsResponse
    {
        public List<BrandL> Items { get; set; }
    }
}
