/*
 * Bundles a card code with a list of Resposta, whose nullable fields and arrays let one answer
 * fill some fields and leave the rest unset.
 */
using System.Collections.Generic;

namespace RestaurantApp
{
    public class SurveyAnswerBulk
    {
        public string CodCartao { get; set; }
        public List<Resposta> Respostas { get; set; }
    }

    public class Resposta
    {
        public int IDPergunta { get; set; }
        public string RespostaLivre { get; set; }
        public int? Classificacao { get; set; }
        public string[] Imagens { get; set; }
        public int?[] RespostaMultipla {get;set;}
        public long? COD_TRANSACAO { get; set; }
    }
}
