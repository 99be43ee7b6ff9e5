/*
 * Pairs per-day totals with a LoyaltyTransaction list; the daily VALOR_PAGO is decimal, while
 * LoyaltyTransaction.Valor_pago is double.
 */
using System;
using System.Collections.Generic;

namespace RestaurantApp
{
    public class TransactionsResume
    {
        public List<ResumeDayTransaction> Resume { get; set; }
        public List<LoyaltyTransaction> Transactions { get; set; }
    }

    public class ResumeDayTransaction
    {
        public DateTime DATA { get; set; }
        public decimal VALOR_PAGO { get; set; }
        public decimal? VALES_DESCONTO_GANHO { get; set; }
    }    
}
