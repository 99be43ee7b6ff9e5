/*
 * Groups a client's vouchers with a VoucherUnderConstruction, a discounts total and a CacheTime.
 * ClientVoucher differs from PromotionVoucher in four ways. Its COD_VALE is int and its VALOR is
 * decimal. Its DATA_VALIDADE may be null, and its state is an INACTIVO flag rather than a numeric
 * code.
 */
using System;
using System.Collections.Generic;

namespace RestaurantApp
{
    public class VouchersObject
    {
        public VoucherUnderConstruction VoucherUnderConstruction { get; set; }
        public List<ClientVoucher> Vouchers { get; set; }
        public double Discounts { get; set; }
        public DateTime CacheTime { get; set; }
    }

    public class VoucherUnderConstruction
    {
        public decimal ComprasAcumuladasDia { get; set; }
        public decimal ValeDesconto { get; set; }
    }

    public class ClientVoucher
    {
        public int COD_VALE { get; set; }
        public DateTime DATA { get; set; }
        public DateTime? DATA_VALIDADE { get; set; }
        public bool INACTIVO { get; set; }
        public decimal VALOR { get; set; }
        public int COD_TIPOVALE { get; set; }
        public string DESCRICAO { get; set; }
        /// <summary>
        /// COD_PROMO, DATA_RESGATE, MultiMarcas and cod_desafio are nullable and stay null when
        /// absent.
        /// </summary>
        public int? COD_PROMO { get; set; }
        public DateTime? DATA_RESGATE { get; set; }
        public string Marca { get; set; }
        public int? MultiMarcas { get; set; }
        public long? cod_desafio { get; set; }
        public string desafio_trofeu_img { get; set; }
    }
}
