// Stand-in for the loyalty back end's data: cards and their clients, points, transactions, vouchers,
// promotion codes, challenges, prizes, stores, brands, content pages, surveys and the questionnaire,
// kept in memory and seeded from loyalty-seed.json. LoyaltyApi reads and changes it under its lock.
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Backend
{
    public class LoyaltyState
    {
        /// <summary>
        /// The day the seed's dates were written for; on load every seeded date moves by the days
        /// from it to today, so "today's" purchases stay today's and validities stay ahead.
        /// </summary>
        public DateTime SeedDate { get; set; }
        public LoyaltyApp App { get; set; }
        public List<LoyaltyClientRecord> Clients { get; set; }
        public List<JObject> Stores { get; set; }
        /// <summary>Id, Ativa, Cor, URL_Delivery, Imagens and Nomes by language.</summary>
        public List<JObject> Brands { get; set; }
        /// <summary>The Cms fields with Traducoes by language; Cartoes, when present, limits a page to those cards.</summary>
        public List<JObject> Cms { get; set; }
        public List<LoyaltyPromotion> Promotions { get; set; }
        /// <summary>Purchases printed with a QR code, waiting to be registered on a card.</summary>
        public List<LoyaltyTransactionRecord> QrTransactions { get; set; }
        /// <summary>The LoyaltyChallenge fields, plus TrophieId for challenges that give a trophy.</summary>
        public List<JObject> Challenges { get; set; }
        public List<JObject> Prizes { get; set; }
        /// <summary>Questionario fields; each question's Textos by language.</summary>
        public List<JObject> Surveys { get; set; }
        /// <summary>Questions and Options of the client questionnaire.</summary>
        public JObject Questionnaire { get; set; }
        public List<JObject> Invites { get; set; } = new List<JObject>();
        /// <summary>The SMS and e-mails the back end sent (codes, links, invites).</summary>
        public List<LoyaltyMessage> Outbox { get; set; } = new List<LoyaltyMessage>();

        public static LoyaltyState Load(string path)
        {
            var state = JsonConvert.DeserializeObject<LoyaltyState>(File.ReadAllText(path));
            var shift = DateTime.Today - state.SeedDate.Date;
            DateTime? Move(DateTime? date) => date + shift;
            foreach (var transaction in state.Clients.SelectMany(c => c.Transactions).Concat(state.QrTransactions))
            {
                transaction.DATAHORA += shift;
            }
            foreach (var voucher in state.Clients.SelectMany(c => c.Vouchers))
            {
                voucher.DATA += shift;
                voucher.DATA_VALIDADE = Move(voucher.DATA_VALIDADE);
                voucher.DATA_RESGATE = Move(voucher.DATA_RESGATE);
            }
            foreach (var date in state.Prizes.SelectMany(p => new[] { p.Property("Date_Start"), p.Property("Date_End") })
                .Concat(state.Clients.SelectMany(c => c.Trophies).Select(t => t.Property("DateCompleted")))
                .Where(p => p != null && p.Value.Type == JTokenType.Date))
            {
                date.Value = (DateTime)date.Value + shift;
            }
            return state;
        }

        public LoyaltyClientRecord ClientByToken(string accessToken)
        {
            return string.IsNullOrEmpty(accessToken) ? null : Clients.FirstOrDefault(c => c.AccessToken == accessToken);
        }

        /// <summary>
        /// The client whose card number or phone number is the given one.
        /// </summary>
        public LoyaltyClientRecord ClientByCardOrPhone(string number)
        {
            number = number?.Trim();
            return string.IsNullOrEmpty(number) ? null : Clients.FirstOrDefault(c => c.CodCartao == number) ?? Clients.FirstOrDefault(c => c.Telefone == number);
        }

        public LoyaltyClientRecord ClientByEmail(string email)
        {
            return string.IsNullOrWhiteSpace(email) ? null : Clients.FirstOrDefault(c => string.Equals(c.Email, email.Trim(), StringComparison.OrdinalIgnoreCase));
        }
    }

    /// <summary>
    /// The app allowed to call (its StoreExternalId and TokenApp headers), its company's stores, the
    /// card numbers it may create and how purchases turn into points and the daily voucher.
    /// </summary>
    public class LoyaltyApp
    {
        public int StoreExternalId { get; set; }
        public string TokenApp { get; set; }
        public int CodEmpresa { get; set; }
        public long CardLowerLimit { get; set; }
        public long CardHigherLimit { get; set; }
        public double PointsPerEuro { get; set; }
        public decimal EurosPerPoint { get; set; }
        public decimal DailyVoucherRate { get; set; }
    }

    public class LoyaltyClientRecord
    {
        public long Id { get; set; }
        public string CodCartao { get; set; }
        public string Nome { get; set; }
        public string Email { get; set; }
        public string Telefone { get; set; }
        public string CountryCode { get; set; } = "351";
        /// <summary>Null for a card made at the till that has no app password yet.</summary>
        public string Password { get; set; }
        public string AccessToken { get; set; }
        public string TaxId { get; set; }
        public string Sex { get; set; }
        public DateTime? BirthDate { get; set; }
        public string ZipCode { get; set; }
        public string City { get; set; }
        public string Street { get; set; }
        public string Facebook { get; set; }
        public string Instagram { get; set; }
        public string Twitter { get; set; }
        /// <summary>ACEITA_* consent flags by name.</summary>
        public Dictionary<string, bool> Consents { get; set; } = new Dictionary<string, bool>();
        public int Points { get; set; }
        public bool MbWay { get; set; }
        public bool QrCodeRansom { get; set; }
        public List<string> ExternalCards { get; set; } = new List<string>();
        public List<LoyaltyVoucher> Vouchers { get; set; } = new List<LoyaltyVoucher>();
        public List<LoyaltyTransactionRecord> Transactions { get; set; } = new List<LoyaltyTransactionRecord>();
        /// <summary>Progress by challenge id.</summary>
        public Dictionary<long, int> ChallengeProgress { get; set; } = new Dictionary<long, int>();
        /// <summary>LoyaltyChallengesTrophies won.</summary>
        public List<JObject> Trophies { get; set; } = new List<JObject>();
        /// <summary>Questionnaire answers: QuestionCode, GroupCode and OptionNumber or Text.</summary>
        public List<JObject> ChoiceAnswers { get; set; } = new List<JObject>();
        public List<JObject> FreeTextAnswers { get; set; } = new List<JObject>();
        public List<JObject> SurveyAnswers { get; set; } = new List<JObject>();
        /// <summary>CodPremio, Quantidade, Pontos, Data of each prize redeemed.</summary>
        public List<JObject> PrizeRedemptions { get; set; } = new List<JObject>();
        /// <summary>The last code sent to reset the password or confirm the phone.</summary>
        public string ResetCode { get; set; }
        /// <summary>An e-mail address waiting to be linked (SendLinkEmailAccountToken).</summary>
        public string PendingEmail { get; set; }
    }

    /// <summary>
    /// A client voucher with the ClientVoucher names; VOUCHER and NOME are the promotion code and
    /// promotion name of a voucher created from a promotion code.
    /// </summary>
    public class LoyaltyVoucher
    {
        public int COD_VALE { get; set; }
        public DateTime DATA { get; set; }
        public DateTime? DATA_VALIDADE { get; set; }
        public bool INACTIVO { get; set; }
        public decimal VALOR { get; set; }
        public int COD_TIPOVALE { get; set; }
        public string DESCRICAO { get; set; }
        public int? COD_PROMO { get; set; }
        public DateTime? DATA_RESGATE { get; set; }
        public string Marca { get; set; }
        public int? MultiMarcas { get; set; }
        public long? cod_desafio { get; set; }
        public string desafio_trofeu_img { get; set; }
        public string VOUCHER { get; set; }
        public string NOME { get; set; }
        public string TEXTO_VALE { get; set; }

        [JsonIgnore]
        public bool Expired => DATA_VALIDADE != null && DATA_VALIDADE.Value.Date < DateTime.Today;
        [JsonIgnore]
        public bool Usable => DATA_RESGATE == null && !Expired;
    }

    /// <summary>
    /// A promotion: each of its codes gives one voucher (Codes: code → id of the client who used it,
    /// null while unused), and one client holds at most LimitPerClient of its vouchers.
    /// </summary>
    public class LoyaltyPromotion
    {
        public int COD_PROMO { get; set; }
        public string NOME { get; set; }
        public string DESCRICAO { get; set; }
        public string TEXTO_VALE { get; set; }
        public decimal VALOR { get; set; }
        public int COD_TIPOVALE { get; set; }
        public int ValidDays { get; set; }
        public int LimitPerClient { get; set; }
        public Dictionary<string, long?> Codes { get; set; }
    }

    /// <summary>
    /// A purchase with the LoyaltyTransaction names; QrCode and RegisteredBy only for the printed ones.
    /// </summary>
    public class LoyaltyTransactionRecord
    {
        public decimal COD_TRANSACCAO { get; set; }
        public string COD_LOJA { get; set; }
        public string LOJA { get; set; }
        public DateTime DATAHORA { get; set; }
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
        public JArray Items { get; set; }
        public JArray ItemsDetails { get; set; }
        public string QrCode { get; set; }
        public long? RegisteredBy { get; set; }
    }

    public class LoyaltyMessage
    {
        public string To { get; set; }
        public string Text { get; set; }
        public string Code { get; set; }
    }
}
