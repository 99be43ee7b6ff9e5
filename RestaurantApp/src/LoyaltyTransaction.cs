/*
 * Holds one loyalty transaction with its store, amounts, points, redemptions and line data, and
 * TransactionsResponse wraps a page of them with paging counts. Items and ItemsDetails use types
 * that each carry COD_TRANSACCAO, matching the transaction's own decimal code.
 */
using System;
using System.Collections.Generic;

namespace RestaurantApp
{
    public class LoyaltyTransaction
    {
        public decimal COD_TRANSACCAO { get; set; }
        public string COD_LOJA { get; set; }
        public string LOJA { get; set; }
        public DateTime DATAHORA { get; set; }
        /// <summary>
        /// The purchase and paid amounts are double, while Desconto and ValorAcumulado are decimal.
        /// </summary>
        public double Valor_compra { get; set; }
        public double Valor_pago { get; set; }
        public decimal Desconto { get; set; }
        public int Pontos { get; set; }
        public int Pontos_resgatados { get; set; }
        public int Premios_resgatados { get; set; }
        public int Vales_resgatados { get; set; }
        public int Classificacao { get; set; }
        public decimal ValorAcumulado { get; set; }
        public int? LOJAMARCAID { get; set; }
        public string HardLock { get; set; }
        public int? SYMELIOBOOKING_DELIVERY { get; set; }

        public List<LoyaltyTransactionItem> Items { get; set; }
        public List<LoyaltyTransactionItemDetail> ItemsDetails { get; set; }
    }

    public class TransactionsResponse
    {
        public List<LoyaltyTransaction> Items { get; set; }
        /// <summary>
        /// Page, PageSize, TotalPages and TotalItemCount are held as given, and none of them is
        /// derived from Items.Count here.
        /// </summary>
        public int Page { get; set; }
        public int PageSize { get; set; }
        public int TotalPages { get; set; }
        public int TotalItemCount { get; set; }
    }
}
