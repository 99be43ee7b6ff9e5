/*
 * Holds one catalogue prize and derives, from its dates and stock, whether it can be offered right
 * now.
 */
using System;

namespace RestaurantApp
{
    /// <summary>
    /// Prize from the catalogue with stock, points cost and validity dates.
    /// </summary>
    public class PrizeResponse
    {
        public int Code { get; set; }
        public string Name { get; set; }
        public string Descricao { get; set; }
        public int Points { get; set; }
        public int Stock { get; set; }
        public string Reference { get; set; }
        public string Imagem_nome { get; set; }
        public int Cod_category { get; set; }
        public int Cod_group { get; set; }
        public int Num_Rebates_Card { get; set; }
        public int Days_Limit_Num_Rebates_Card { get; set; }
        public string Description_Points { get; set; }
        public DateTime Date_Start { get; set; }
        /// <summary>
        /// Null means the prize has no end date, so isActive treats it as open-ended.
        /// </summary>
        public DateTime? Date_End { get; set; }
        public string ExternalReference { get; set; }
        public string DefaultStoreCode { get; set; }

        /// <summary>
        /// True when the start date has passed and the end date has not, both bounds inclusive and
        /// checked against local DateTime.Now; for example, a start of yesterday with a null end
        /// gives true.
        /// </summary>
        public bool isActive
        {
            get
            {
                return (Date_Start <= DateTime.Now && (this.Date_End == null || this.Date_End >= DateTime.Now));
            }
        }

        public bool isSoldOff
        {
            get
            {
                // Only exactly zero counts as sold out; negative stock does not.
                return this.Stock == 0;
            }
        }
    }
}
