// Stand-in for the booking middleware's loyalty at the till: it reads the card, its points and its
// vouchers from the loyalty replacement's state (one back end, one state). A card read at a store
// opens a loyalty session; applying loyalty to a cart reserves the chosen vouchers, money and
// prizes, lowers the total and gives the session a new token; aborting gives them back and an order
// with the token uses them. Also the external loyalty provider (cards with their channels, PIN and
// identity codes) and the meal-voucher bracelets, a billing service that is only read here.
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Backend
{
    public partial class MiddlewareState
    {
        public class LoyaltySession
        {
            public string Token { get; set; }
            public long StoreID { get; set; }
            public string CardNumber { get; set; }
            public List<int> Vouchers { get; set; } = new List<int>();
            public decimal Money { get; set; }
            public List<int> Prizes { get; set; } = new List<int>();
            public decimal Discount { get; set; }
            /// <summary>
            /// OPEN, CLOSED (used by an order) or ABORTED.
            /// </summary>
            public string Status { get; set; } = "OPEN";
        }

        /// <summary>
        /// A card of the external loyalty provider: its channels, PIN and balance; the identity code
        /// last sent and whether it was validated; the wrong PINs in a row (three block it).
        /// </summary>
        public class ExternalCard
        {
            public string CardNumber { get; set; }
            public string Cellphone { get; set; }
            public string Email { get; set; }
            public string Pin { get; set; }
            public decimal Balance { get; set; }
            public string SentCode { get; set; }
            public bool Validated { get; set; }
            public int WrongPins { get; set; }
        }

        [JsonIgnore]
        public LoyaltyState Loyalty { get; set; }
        /// <summary>
        /// The loyalty cards each client keeps in the middleware (ID, ClientID, CardNumber).
        /// </summary>
        public List<JObject> LoyaltyCards { get; set; } = new List<JObject>();
        public List<LoyaltySession> LoyaltySessions { get; set; } = new List<LoyaltySession>();
        public List<ExternalCard> ExternalCards { get; set; } = new List<ExternalCard>();
        /// <summary>
        /// SerialNumber, Sandbox, Balance and Transactions of each meal-voucher bracelet.
        /// </summary>
        public List<JObject> Bracelets { get; set; } = new List<JObject>();

        private IEnumerable<LoyaltySession> Open(string cardNumber) => LoyaltySessions.Where(s => s.Status == "OPEN" && s.CardNumber == cardNumber);

        /// <summary>
        /// The card's points not held by an open session (money and prizes reserved).
        /// </summary>
        private int FreePoints(LoyaltyClientRecord card, LoyaltySession except = null)
        {
            return card.Points - Open(card.CodCartao).Where(s => s != except).Sum(s => Points(s));
        }

        private int Points(LoyaltySession session)
        {
            return (int)Math.Ceiling(session.Money / Loyalty.App.EurosPerPoint) + session.Prizes.Sum(p => (int)Loyalty.Prizes.First(x => (int)x["Code"] == p)["Points"]);
        }

        /// <summary>
        /// The card's active vouchers of an amount (1) or a percentage (2) that can be used and are
        /// not held by another open session.
        /// </summary>
        private IEnumerable<LoyaltyVoucher> FreeVouchers(LoyaltyClientRecord card, LoyaltySession except = null)
        {
            var held = Open(card.CodCartao).Where(s => s != except).SelectMany(s => s.Vouchers).ToList();
            return card.Vouchers.Where(v => v.Usable && !v.INACTIVO && (v.COD_TIPOVALE == 1 || v.COD_TIPOVALE == 2) && !held.Contains(v.COD_VALE));
        }

        /// <summary>
        /// The card read at the store (the client's CardInformation) with a new session: a loyalty
        /// card with its free vouchers and the prizes its points reach, or an external card, whose
        /// number is the extra information its PIN check needs. Null for an unknown card.
        /// </summary>
        public object ReadCard(long storeId, string cardNumber, out LoyaltySession session)
        {
            session = null;
            var card = Loyalty.ClientByCardOrPhone(cardNumber);
            var external = ExternalCards.FirstOrDefault(c => c.CardNumber == cardNumber);
            if (card == null && external == null)
                return null;
            session = new LoyaltySession() { Token = Guid.NewGuid().ToString("N"), StoreID = storeId, CardNumber = card?.CodCartao ?? external.CardNumber };
            LoyaltySessions.Add(session);
            if (card == null)
                return new { CardNumber = external.CardNumber, session.Token, ExtraInfo = external.CardNumber, Vouchers = new object[0], Prizes = new object[0] };
            int points = FreePoints(card);
            return new
            {
                CardNumber = card.CodCartao,
                session.Token,
                TaxNumber = card.TaxId,
                Points = points,
                Vouchers = FreeVouchers(card).Select(v => new { ID = v.COD_VALE.ToString(), Value = v.VALOR, Type = v.COD_TIPOVALE, Description = v.DESCRICAO }),
                Prizes = Loyalty.Prizes.Where(p => (int)p["Points"] <= points && (int)p["Stock"] > 0 && (DateTime)p["Date_Start"] <= DateTime.Now && DateTime.Now <= (DateTime)p["Date_End"])
                    .Select(p => new { Id = (long)p["Code"], Name = (string)p["Name"], Points = (int)p["Points"] })
            };
        }

        /// <summary>
        /// The open session of the cart's loyalty token; null when the cart has none. A token that
        /// is not an open session of the cart's card is refused (false).
        /// </summary>
        public bool SessionOf(JObject cart, out LoyaltySession session)
        {
            string token = (string)cart["LoyaltyToken"];
            session = LoyaltySessions.FirstOrDefault(s => s.Token == token && s.Status == "OPEN" && s.CardNumber == (string)cart["LoyaltyCard"]);
            return token == null || session != null;
        }

        /// <summary>
        /// Applies to the order what the cart chose of its session's card: the free vouchers asked
        /// for (the others come back as invalid), money up to what the free points are worth and the
        /// prizes they reach. The discount (at most the order's total) is held by the session, which
        /// gets a new token.
        /// </summary>
        public List<string> ApplyLoyalty(LoyaltySession session, JObject cart, Order order)
        {
            var card = Loyalty.ClientByCardOrPhone(session.CardNumber);
            decimal gross = order.Products.Sum(l => l.Value);
            var asked = ((string)cart["LoyaltyVouchersToRebate"] ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries);
            var free = card == null ? new List<LoyaltyVoucher>() : FreeVouchers(card, session).ToList();
            var vouchers = free.Where(v => asked.Contains(v.COD_VALE.ToString())).ToList();
            session.Vouchers = vouchers.Select(v => v.COD_VALE).ToList();
            session.Money = 0;
            session.Prizes = new List<int>();
            int points = card == null ? 0 : FreePoints(card, session);
            session.Money = Math.Min((decimal?)cart["LoyaltyValueToRebate"] ?? 0, points * Loyalty.App.EurosPerPoint);
            points -= Points(session);
            foreach (var prize in ((string)cart["LoyaltyPrizesToRebate"] ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries).Select(int.Parse))
            {
                int cost = (int?)Loyalty.Prizes.FirstOrDefault(p => (int)p["Code"] == prize)?["Points"] ?? int.MaxValue;
                if (cost <= points)
                {
                    session.Prizes.Add(prize);
                    points -= cost;
                }
            }
            session.Discount = Math.Min(gross, vouchers.Sum(v => v.COD_TIPOVALE == 2 ? Math.Round(gross * v.VALOR / 100, 2) : v.VALOR) + session.Money);
            session.Token = Guid.NewGuid().ToString("N");
            return asked.Except(session.Vouchers.Select(v => v.ToString())).ToList();
        }

        /// <summary>
        /// The order with its session's discount taken off the total.
        /// </summary>
        public Order WithLoyalty(Order order, LoyaltySession session)
        {
            if (session != null)
            {
                order.LoyaltyToken = session.Token;
                order.DiscountLoyalty = session.Discount;
                order.Total -= session.Discount;
            }
            return order;
        }

        /// <summary>
        /// The session is used by a kept order: its vouchers are redeemed and its points spent.
        /// </summary>
        public void Close(LoyaltySession session)
        {
            var card = Loyalty.ClientByCardOrPhone(session.CardNumber);
            if (card != null)
            {
                card.Points -= Points(session);
                foreach (var voucher in card.Vouchers.Where(v => session.Vouchers.Contains(v.COD_VALE)))
                    voucher.DATA_RESGATE = DateTime.Now;
                foreach (var prize in session.Prizes)
                {
                    var row = Loyalty.Prizes.First(p => (int)p["Code"] == prize);
                    row["Stock"] = (int)row["Stock"] - 1;
                }
            }
            session.Status = "CLOSED";
        }
    }
}
