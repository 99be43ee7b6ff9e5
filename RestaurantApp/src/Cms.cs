/*
 * Holds one CMS item with ordering, parent link, brand id, images and Traducoes, and CmsResponse
 * wraps a list of them. Titulo, Titulo2, Titulo3 and Texto are read-only shortcuts into the first
 * Traducoes entry, so no other entry is ever read through them.
 */
using System.Collections.Generic;
using System.Linq;

namespace RestaurantApp
{
    public class Cms
    {
        public int Id { get; set; }
        /// <summary>
        /// ParentId and ParentName sit side by side, and nothing here keeps them in step.
        /// </summary>
        public int ParentId { get; set; }
        public int Ordem { get; set; }
        public List<TraducaoCms> Traducoes { get; set; }
        public int MarcaId { get; set; }
        public List<ImageCms> Images { get; set; }
        public bool? Destaque { get; set; }
        public short? Versao { get; set; }
        public string Link { get; set; }
        public string ParentName { get; set; }
        public string Titulo
        {
            get
            {
                // A null or empty Traducoes gives null for every shortcut, and Lead has no
                // shortcut on this class.
                if (Traducoes == null || Traducoes.Count == 0) return null;
                return Traducoes.FirstOrDefault().Titulo;
            }
        }
        public string Titulo2
        {
            get
            {
                if (Traducoes == null || Traducoes.Count == 0) return null;
                return Traducoes.FirstOrDefault().Titulo2;
            }
        }
        public string Titulo3
        {
            get
            {
                if (Traducoes == null || Traducoes.Count == 0) return null;
                return Traducoes.FirstOrDefault().Titulo3;
            }
        }
        public string Texto
        {
            get
            {
                if (Traducoes == null || Traducoes.Count == 0) return null;
                return Traducoes.FirstOrDefault().Texto;
            }
        }
    }

    public class CmsResponse
    {
        public List<Cms> Items { get; set; }
    }
}
