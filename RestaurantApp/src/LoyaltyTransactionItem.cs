/*
 * Holds transaction lines at two levels. LoyaltyTransactionItem gives a quantity and value per
 * COD_CATEGORIA. LoyaltyTransactionItemDetail gives one numbered line with product, prices,
 * discounts, points and IVA. Both carry COD_TRANSACCAO, which ties them to their transaction.
 */
namespace RestaurantApp
{
    public class LoyaltyTransactionItem
    {
        public decimal COD_TRANSACCAO { get; set; }
        public decimal COD_CATEGORIA { get; set; }
        public int QUANTIDADE { get; set; }
        public decimal VALOR { get; set; }
    }

    public class LoyaltyTransactionItemDetail
    {
        public decimal COD_TRANSACCAO { get; set; }
        public int COD_LINHA { get; set; }
        /// <summary>
        /// Apart from the transaction code and COD_LINHA, every detail field is nullable, so an
        /// absent value stays null instead of becoming zero.
        /// </summary>
        public decimal? COD_CATEGORIA { get; set; }
        public long? COD_FAMILIA { get; set; }
        public long? COD_PRODUTO { get; set; }
        public string PRODUTO_DESC { get; set; }
        public decimal? QUANTIDADE { get; set; }
        public decimal? PRECO { get; set; }
        public decimal? TOTAL { get; set; }
        public decimal? TOTAL_LIQUIDO { get; set; }
        public decimal? DESCONTO_LIQUIDO { get; set; }
        public decimal? DESCONTO { get; set; }
        public decimal? QUANTIDADE_DESCONTO { get; set; }
        public int? LINHA_NIVEL { get; set; }
        public int? PROMOCAO { get; set; }
        public int? ISPROMOCAO { get; set; }
        public int? PRODUTO_TIPO { get; set; }
        public bool? MENU_DETALHE { get; set; }
        public decimal? PONTOS_ATRIBUIDOS { get; set; }
        public decimal? PONTOS_RESGATADOS { get; set; }
        public decimal? IVA { get; set; }
    }
}
