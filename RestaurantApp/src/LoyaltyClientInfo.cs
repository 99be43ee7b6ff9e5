/*
 * Holds a client record whose upper-case fields mirror most of the LoyaltyClient data. Its consent
 * flags are nullable, so an unset flag stays null. The flags in LoyaltyClient are plain bool, so
 * copying into it means choosing a value for each null. DATA_NASCIMENTO and RECUPERADO_DATA are
 * nullable dates as well.
 */
using System;

namespace RestaurantApp
{
    public class LoyaltyClientInfo
    {
        public string COD_CARTAO { get; set; }
        public string EMAIL { get; set; }
        public string NOME { get; set; }
        public DateTime? DATA_NASCIMENTO { get; set; }
        public string NUMCONTR { get; set; }
        public string SEXO { get; set; }
        public string TELEFONE { get; set; }
        public string AccessToken { get; set; }
        public string COD_POSTAL { get; set; }
        public string LOCALIDADE { get; set; }
        public string RUA { get; set; }

        /// <summary>
        /// Here null means the flag was not given, which is distinct from false.
        /// </summary>
        public bool? ACEITA_EMAIL_PRIVACIDADE { get; set; }
        public bool? ACEITA_POLITICA_PRIVACIDADE { get; set; }
        public bool? ACEITA_POSTAL_PRIVACIDADE { get; set; }
        public bool? ACEITA_SMS_PRIVACIDADE { get; set; }
        public bool? ACEITA_TELEFONE_PRIVACIDADE { get; set; }
        public bool? ACEITA_EMAIL_MARKETING { get; set; }
        public bool? ACEITA_POLITICA_MARKETING { get; set; }
        public bool? ACEITA_POSTAL_MARKETING { get; set; }
        public bool? ACEITA_SMS_MARKETING { get; set; }
        public bool? ACEITA_TELEFONE_MARKETING { get; set; }
        public string Facebook { get; set; }
        public string Instagram { get; set; }
        public string Twitter { get; set; }
        public DateTime? RECUPERADO_DATA { get; set; }
    }
}
