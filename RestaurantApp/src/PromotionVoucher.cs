/*
 * Holds one promotion voucher with its dates, value, type, texts and an optional product category.
 */
using System;

namespace RestaurantApp
{
    public class PromotionVoucher
    {
        public long COD_VALE { get; set; }
        public string VOUCHER { get; set; }
        public DateTime DATA { get; set; }
        public DateTime DATA_VALIDADE { get; set; }
        public int ESTADO { get; set; }
        public enum ESTADOENUM { expirado = -1, resgatado = 0, inactivo = 1, activo = 2 }
        /// <summary>
        /// ESTADOEnum casts ESTADO without a check: 2 gives activo, -1 gives expirado, and a value
        /// such as 5 gives an enum value with no name.
        /// </summary>
        public ESTADOENUM ESTADOEnum { get { return (ESTADOENUM)this.ESTADO; } }
        public double VALOR { get; set; }
        public int COD_TIPOVALE { get; set; }
        public string NOME { get; set; }
        public string TEXTO_VALE { get; set; }
        public string DESCRICAO { get; set; }
        public Nullable<long> COD_CATEGORIA_PRODUTO { get; set; }
        public string CATEGORIA_PRODUTO_NOME { get; set; }
    }
}
