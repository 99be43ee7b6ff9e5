/*
 * Holds one questionnaire with its store code, type id and list of Pergunta items.
 */
using System.Collections.Generic;

namespace RestaurantApp
{
    public class Questionario
    {
        public int Id { get; set; }
        public string IdApp { get; set; }
        public string COD_LOJA { get; set; }
        public int ID_TIPO_QUESTIONARIO { get; set; }
        public List<Pergunta> Perguntas { get; set; }
    }
}
