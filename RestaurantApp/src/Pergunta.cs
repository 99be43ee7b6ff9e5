/*
 * Holds one question with its type code, order and Traducoes, and Tipo and Texto are read-only
 * views over them.
 */
using System.Collections.Generic;
using System.Linq;
namespace RestaurantApp
{
    public class Pergunta
    {
        public int Id { get; set; }
        public int PerguntaTipo { get; set; }
        public List<PerguntaTraducao> Traducoes { get; set; }
        public int Ordem { get; set; }
        public enum TipoPergunta
        {
            Multipla = 1,
            Livre = 2,
            Classificacao = 3,
            Simples = 4,
            Imagens = 5,
        }

        /// <summary>
        /// The cast is not range-checked, so a PerguntaTipo of 7 yields an enum value with no name.
        /// </summary>
        public TipoPergunta Tipo { get { return (TipoPergunta)this.PerguntaTipo; } }
        public string Texto {get {
                if (Traducoes == null || Traducoes.Count == 0) return null;
                return Traducoes.FirstOrDefault().Texto; } }
    }
}
