/*
 * Holds a loyalty client's profile, credentials, address, consent flags and social handles, and
 * GetJson turns a subset of them into a JSON object string. Text values go through Newtonsoft's
 * JsonConvert.ToString, which wraps each one in double quotes and escapes quotes and control
 * characters.
 */
using Newtonsoft.Json;
using System;

namespace RestaurantApp
{
    public class LoyaltyClient
    {
        public string Email { get; set; }
        public string Password { get; set; }
        public string Nome { get; set; }
        public DateTime? Dn { get; set; }
        public string Contribuinte { get; set; }
        public string Sexo { get; set; }
        public string Telemovel { get; set; }
        public string AccessToken { get; set; }
        public string CodCartao { get; set; }
        public string CP { get; set; }
        public string Localidade { get; set; }
        public string Rua { get; set; }
        /// <summary>
        /// Every consent flag is a plain bool that starts false, so an object built without setting
        /// them reports no consent.
        /// </summary>
        public bool ACEITA_POLITICA_PRIVACIDADE { get; set; } = false;
        public bool ACEITA_TELEFONE_PRIVACIDADE { get; set; } = false;
        public bool ACEITA_SMS_PRIVACIDADE { get; set; } = false;
        public bool ACEITA_EMAIL_PRIVACIDADE { get; set; } = false;
        public bool ACEITA_POSTAL_PRIVACIDADE { get; set; } = false;
        public bool ACEITA_POLITICA_MARKETING { get; set; } = false;
        public bool ACEITA_TELEFONE_MARKETING { get; set; } = false;
        public bool ACEITA_SMS_MARKETING { get; set; } = false;
        public bool ACEITA_POSTAL_MARKETING { get; set; } = false;
        public bool ACEITA_EMAIL_MARKETING { get; set; } = false;
        /// <summary>
        /// Unlike the consent flags, APLICAR_RGPD is nullable, so it can be left unset.
        /// </summary>
        public bool? APLICAR_RGPD { get; set; }
        public string INDICATIVO_PAIS { get; set; }
        public string Facebook { get; set; }
        public string Instagram { get; set; }
        public string Twitter { get; set; }
        public DateTime? DateImported { get; set; }
        public bool? LinkEmailAccount { get; set; }

        /// <summary>
        /// Builds JSON by hand from the profile fields only, leaving out password, token and
        /// consents. Each text is written as an escaped JSON string; null gives "".
        /// </summary>
        public string GetJson()
        {
            // Rua, INDICATIVO_PAIS, the social handles, DateImported and LinkEmailAccount are not
            // written either. Dn is added only when set, formatted as yyyy-MM-dd, and its segment
            // carries its own trailing comma. When Dn is null the segment is null, which adds
            // nothing to the concatenation. Example: with every field null the result is
            // {"Email":"","Nome":"","Contribuinte":"",...,"Localidade":""}, with Localidade last
            // and no trailing comma.
            return "{" +
                    "\"Email\":" + JsonConvert.ToString(Email ?? "") + "," +
                    "\"Nome\":" + JsonConvert.ToString(Nome ?? "") + "," +
                    (Dn != null ? "\"Dn\":\"" + Dn.Value.ToString("yyyy-MM-dd") + "\"," : null) +
                    "\"Contribuinte\":" + JsonConvert.ToString(Contribuinte ?? "") + "," +
                    "\"Sexo\":" + JsonConvert.ToString(Sexo ?? "") + "," +
                    "\"Telemovel\":" + JsonConvert.ToString(Telemovel ?? "") + "," +
                    "\"CP\":" + JsonConvert.ToString(CP ?? "") + "," +
                    "\"Localidade\":" + JsonConvert.ToString(Localidade ?? "") +
                   "}";
        }
    }
}
