/*
 * PrizesModel bundles prize code and quantity pairs with store, group and address fields, and
 * CodGrupo is nullable, so it can be left unset.
 */
using System.Collections.Generic;

namespace RestaurantApp
{
    public class PrizeModel
    {
        public int CodPremio { get; set; }
        public int Quantidade { get; set; }
    }

    public class PrizesModel
    {
        public List<PrizeModel> Prizes { get; set; }
        public string CodLoja { get; set; }
        public decimal? CodGrupo { get; set; }
        public string Morada { get; set; }
        public string CodPostal { get; set; }
        public string Localidade { get; set; }
        public string Nome { get; set; }
    }
}
