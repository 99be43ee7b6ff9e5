/*
 * Wraps a loyalty REST API for one store and one signed-in card. A single shared HTTP helper
 * carries fixed StoreExternalId and TokenApp headers, plus an AccessToken header that login,
 * registration and card-info calls switch as they run. The signed-in card is kept as a small
 * LoyaltyOffline record in _Client and persisted under the one secure-storage key "loyaltyCard",
 * so it survives restarts and is reloaded lazily through the Client property. Most methods build a
 * relative path with query values, call get, post or put, deserialize the reply, and turn any
 * exception into a neutral result such as null, false, an empty list or an Error value. Some reads
 * are cached in fields: stores and brands for the instance's life, CMS items until Logout or a
 * refresh, and card statistics and vouchers for 30 seconds. Logout and voucher activations clear
 * the caches tied to the card.
 */
using Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RestaurantApp.Model;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;

namespace RestaurantApp
{
    /// <summary>
    /// One instance holds all per-card state, so two instances share only what secure storage
    /// holds; the caches and the AccessToken header live in this object.
    /// </summary>
    public class Loyalty
    {
        /// <summary>
        /// Read only by the constructor when it builds the HTTP helper, so changing it affects
        /// instances created afterwards, not existing ones.
        /// </summary>
        public static string Url { get; set; } = "https://api-loyalty.example/";

        /// <summary>
        /// Sent as the TokenApp header on every request made through http.
        /// </summary>
        private readonly string TokenApp;
        /// <summary>
        /// Sent as the StoreExternalId header on every request; stored as int and turned into a
        /// string once in the constructor.
        /// </summary>
        private readonly int StoreExternalId;
        /// <summary>
        /// Used only as the codEmpresa filter when GetStores loads the store list.
        /// </summary>
        private readonly int CodEmpresa;

        /// <summary>
        /// Store list cache filled by GetStores; once set it is returned on every later call, and
        /// nothing in this class resets it, not even Logout.
        /// </summary>
        private List<StoreL> stores;
        /// <summary>
        /// Brand cache filled by GetSBrands, kept for the life of the instance like stores.
        /// </summary>
        private List<BrandL> Brands;

        /// <summary>
        /// Shared by every request; headers added here stay on it, so the AccessToken set by one
        /// method is the one later calls send until another method replaces it or Logout removes
        /// it.
        /// </summary>
        private HTTPUtils http { get; set; }
        /// <summary>
        /// Supplies the current language, user profile, restaurant stores, the local user login and
        /// registration, and the prize selection used by this class.
        /// </summary>
        private Manager Manager { get; set; }

        /// <summary>
        /// CMS cache; Logout empties it with Clear instead of setting it to null, and GetAllCMS
        /// treats an empty list as a miss, so the next read reloads it.
        /// </summary>
        private List<Cms> AllCMS { get; set; }
        /// <summary>
        /// Cached display name, filled by GetClientName, overwritten by UpdateCardInfo, cleared by
        /// Logout.
        /// </summary>
        private string ClientName { get; set; }
        /// <summary>
        /// Backing field for Client; holds only the card code, access token, name and import date,
        /// never the full profile.
        /// </summary>
        private LoyaltyOffline _Client { get; set; }
        /// <summary>
        /// Each read has side effects: it may load the saved card and it sets the AccessToken
        /// header again, so reading Client is also how the header is brought back in line with the
        /// stored card.
        /// </summary>
        public LoyaltyOffline Client {
            get {
                // A null field triggers a storage read each time, so with no saved card every
                // access goes back to secure storage.
                if (_Client == null)
                    LoadSavedCard();

                // With no card or no token, the header is left as it is, which may still hold a
                // token set by an earlier call.
                if (_Client?.AccessToken != null)
                    http.AddHeader("AccessToken", _Client.AccessToken);
                return _Client;
            }
        }

        /// <summary>
        /// The order here matters: the helper must exist and carry its fixed headers before
        /// LoadSavedCard, so that the first Client read can add the AccessToken header to a ready
        /// helper.
        /// </summary>
        public Loyalty(int storeExternalId, string tokenApp, int codEmpresa, Manager manager)
        {
            StoreExternalId = storeExternalId;
            TokenApp = tokenApp;
            Manager = manager;
            CodEmpresa = codEmpresa;

            // The helper is built from the static Url at construction time; the two nulls and two
            // false flags are passed through as they stand.
            http = new HTTPUtils(Url, null, null, false, false);
            http.AddHeader("StoreExternalId", StoreExternalId.ToString());
            http.AddHeader("TokenApp", TokenApp);
            // Only fills _Client; the AccessToken header is not set here but on the first Client
            // read.
            LoadSavedCard();
        }

        /// <summary>
        /// Replaces _Client with whatever is stored; when SecureStorage.Current is null the
        /// null-conditional passes null into Deserialize, and what comes back is then used as the
        /// card.
        /// </summary>
        public void LoadSavedCard()
        {
            _Client = Utils.Deserialize<LoyaltyOffline>(SecureStorage.Current?.GetKey("loyaltyCard"));
        }

        /// <summary>
        /// Returns false without saving when no secure storage is available, so callers that ignore
        /// the result keep the card in memory only.
        /// </summary>
        protected bool SaveCard(LoyaltyOffline card)
        {
            if (SecureStorage.Current == null)
                return false;

            return SecureStorage.Current.SetKey("loyaltyCard", Utils.Serialize(card));
        }

        /// <summary>
        /// Like SaveCard, returns false when there is no secure storage; Logout ignores the result
        /// and clears the in-memory card anyway.
        /// </summary>
        protected bool DeleteCard()
        {
            if (SecureStorage.Current == null)
                return false;

            return SecureStorage.Current.DeleteKey("loyaltyCard");
        }

        /// <summary>
        /// Reads Client, so a missing card makes Client null and this throws NullReferenceException
        /// before any request is sent.
        /// </summary>
        public LoyaltyClient GetCardInfo()
        {
            // Delegates to the overload, which also refreshes and persists the saved card.
            return GetCardInfo(Client.AccessToken);
        }
        /// <summary>
        /// Returns null on any failure; the error message is logged with the tag
        /// "Loyalty-&gt;GetQuestionsAndAnswers".
        /// </summary>
        public GetQuestionsAndAnswersResponse GetQuestionsAndAnswers()
        {
            try
            {
                return JsonConvert.DeserializeObject<GetQuestionsAndAnswersResponse>(http.getRestResponse("Account/GetQuestionsAndAnswers"));
            }
            catch (Exception e){ Log.WriteLine(TraceLevel.Error, e.Message, "Loyalty->GetQuestionsAndAnswers"); return null; }
        }
        /// <summary>
        /// Each null collection is sent as a null property instead of an empty list, so the server
        /// can tell "not given" from "given and empty".
        /// </summary>
        public bool SaveQuestionsAndAnswers(IEnumerable<OBLEROQuestion> questions, IEnumerable<OBLEROChoiceAnswer> choiceAnswers, IEnumerable<OBLEROFreeTextAnswer> freeTextAnswers)
        {
            try
            {
                string body = JsonConvert.SerializeObject(new SaveQuestionsAndAnswersRequest
                {
                    Questions = questions != null?questions.ToList():null, ChoiceAnswers = choiceAnswers != null? choiceAnswers.ToList() : null, FreeTextAnswers =  freeTextAnswers!=null? freeTextAnswers.ToList():null
                });

                // The reply body is ignored; success means only that the post did not throw.
                http.postRestResponse("Account/SaveQuestionsAndAnswers", new StringContent(body, Encoding.UTF8, "application/json"));
                return true;
            }
            catch (Exception e) { Log.WriteLine(TraceLevel.Error, e.Message, "Loyalty->SaveQuestionsAndAnswers"); return false; }
        }

        /// <summary>
        /// Answers from the ClientName cache first; only on a miss, with a stored access token,
        /// does it make a GetCardInfo request.
        /// </summary>
        public string GetClientName()
        {
            try
            {
                if (ClientName != null)
                    return ClientName;
                // Reading Client here also loads the saved card and sets the header the following
                // GetCardInfo call relies on.
                if (Client?.AccessToken == null)
                    return null;

                // GetCardInfo returns null on failure, so card.Nome throws; the catch then returns
                // null and ClientName stays unset, letting the next call retry.
                var card = GetCardInfo();
                ClientName = card.Nome;

                return ClientName;
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// Switches the shared AccessToken header to the given token before the request, so every
        /// later call uses this token even when this one fails.
        /// </summary>
        public LoyaltyClient GetCardInfo(string accessToken)
        {
            try
            {
                http.AddHeader("AccessToken", accessToken);

                // The server's upper-case field names are mapped to LoyaltyClient below; nullable
                // consent flags become false when absent through GetValueOrDefault.
                var clientInfo = Utils.Deserialize<LoyaltyClientInfo>(http.getRestResponse("Account/GetCardInfo"));
                var client = new LoyaltyClient
                {
                    CodCartao = clientInfo.COD_CARTAO,
                    AccessToken = clientInfo.AccessToken,
                    Contribuinte = clientInfo.NUMCONTR,
                    Dn = clientInfo.DATA_NASCIMENTO,
                    Email = clientInfo.EMAIL,
                    Nome = clientInfo.NOME,
                    Sexo = clientInfo.SEXO,
                    Telemovel = clientInfo.TELEFONE,
                    CP = clientInfo.COD_POSTAL,
                    Localidade = clientInfo.LOCALIDADE,
                    Rua = clientInfo.RUA,
                    ACEITA_EMAIL_MARKETING = clientInfo.ACEITA_EMAIL_MARKETING.GetValueOrDefault(),
                    ACEITA_EMAIL_PRIVACIDADE = clientInfo.ACEITA_EMAIL_PRIVACIDADE.GetValueOrDefault(),
                    ACEITA_POLITICA_MARKETING = clientInfo.ACEITA_POLITICA_MARKETING.GetValueOrDefault(),
                    ACEITA_POLITICA_PRIVACIDADE = clientInfo.ACEITA_POLITICA_PRIVACIDADE.GetValueOrDefault(),
                    ACEITA_POSTAL_MARKETING = clientInfo.ACEITA_POSTAL_MARKETING.GetValueOrDefault(),
                    ACEITA_POSTAL_PRIVACIDADE = clientInfo.ACEITA_POSTAL_PRIVACIDADE.GetValueOrDefault(),
                    ACEITA_SMS_MARKETING = clientInfo.ACEITA_SMS_MARKETING.GetValueOrDefault(),
                    ACEITA_SMS_PRIVACIDADE = clientInfo.ACEITA_SMS_PRIVACIDADE.GetValueOrDefault(),
                    ACEITA_TELEFONE_MARKETING = clientInfo.ACEITA_TELEFONE_MARKETING.GetValueOrDefault(),
                    ACEITA_TELEFONE_PRIVACIDADE = clientInfo.ACEITA_TELEFONE_PRIVACIDADE.GetValueOrDefault(),
                    Facebook = clientInfo.Facebook,
                    Instagram = clientInfo.Instagram,
                    Twitter = clientInfo.Twitter,
                    DateImported = clientInfo.RECUPERADO_DATA
                };
                // The saved card is replaced with a copy holding only code, token, name and import
                // date, which is what survives a restart.
                this._Client = new LoyaltyOffline
                {
                    CodCartao = client.CodCartao,
                    AccessToken = client.AccessToken,
                    Nome = client.Nome,
                    DateImported = clientInfo.RECUPERADO_DATA
                };
                // Passing this.Client instead of the field runs the getter, which sets the
                // AccessToken header once more from the new card before saving.
                SaveCard(this.Client);

                return client;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Sends the whole LoyaltyClient as JSON with a put to Account/UserInfo; the list of key
        /// values in the reply is parsed but not read.
        /// </summary>
        public bool UpdateCardInfo(LoyaltyClient card)
        {
            try
            {
                var content = new StringContent(JsonConvert.SerializeObject(card), Encoding.UTF8, "application/json");

                // Deserialization sits inside the try, so a reply that is not a key-value list
                // also makes the method return false.
                var result = Utils.Deserialize<List<KeyValue>>(http.putRestResponse("Account/UserInfo", content));
                // Only a successful put updates the cached name, keeping GetClientName in step
                // without another request.
                ClientName = card.Nome;
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
        public bool ChangeAccountEmail(string email)
        {
            try
            {
                // The address is URL-encoded so characters such as + and @ reach the server
                // intact; success means only that the request did not throw.
                http.getRestResponse("Account/ChangeAccountEmail?NewEmail=" + WebUtility.UrlEncode(email));
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
        /// <summary>
        /// Clears every piece of per-card state: the header, the CMS items, the stored card, the
        /// in-memory card and the cached statistics, vouchers and name; stores and brands are kept.
        /// </summary>
        public void Logout()
        {
            // Removing the header first means any request made after Logout goes out without a
            // token, even if storage deletion fails.
            http.RemoveHeader("AccessToken");
            // AllCMS is null until the first CMS load, hence the check before Clear.
            if (AllCMS != null)
                AllCMS.Clear();

            DeleteCard();

            _Client = null;
            _vouchersObject = null;
            _cardStatistic = null;
            _cardStatisticDiscounts = null;
            ClientName = null;
        }

        /// <summary>
        /// Returns the card code and passes the token back through the out parameter; on failure
        /// both are null, since token is set to null before the try.
        /// </summary>
        public string GetCardAndToken(string codCard, out string token)
        {
            token = null;
            try
            {
                // The card code is placed into the query as given, with no encoding.
                var cardAndToken = Utils.Deserialize<CardAndToken>(http.getRestResponse($"Card/GetCardAndToken?codCard={codCard}"));
                token = cardAndToken.AccessToken;
                return cardAndToken.CodCard;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Two flows: without autocreateCard it first looks for an existing card by phone number
        /// and, if one exists, attaches the password and consents to it; otherwise it creates a new
        /// account and stores the new card as the signed-in card.
        /// </summary>
        public bool RegisterUser(UserLoginRegister userRegister, out string accessToken, bool autocreateCard = false, string lowerLimit = null, string hightLimit = null)
        {
            // Set first, so every path that returns early leaves it null unless GetCardAndToken
            // filled it.
            accessToken = null;

            string card = null;
            // With autocreateCard the phone lookup is skipped, so card stays null and a new
            // account is always created.
            if (!autocreateCard)
            {
                card = GetCardAndToken(userRegister.PhoneNumber, out accessToken);
            }


            // An existing card was found; from here the method never falls through to the creation
            // path.
            if (card != null)
            {
                // Besides reading the profile, this switches the AccessToken header to the found
                // token and saves that card as the signed-in card.
                var client = GetCardInfo(accessToken);

                // The password is set with the same token; a failure here stops registration with
                // false, after the card has already been saved locally.
                if (!SetPassword(userRegister.Password, accessToken))
                    return false;

                // Consents are written only when the caller stated at least one of them; a missing
                // one of the two becomes false.
                if (userRegister.AcceptMarketingCommunication != null || userRegister.AcceptPrivacyPolicy != null)
                {
                    // GetCardInfo returned null, so there is no profile to update and registration
                    // is reported as failed.
                    if (client == null)
                        return false;
                    // AcceptMarketingCommunication drives the five *_MARKETING flags and
                    // AcceptPrivacyPolicy drives the five *_PRIVACIDADE flags, each null becoming
                    // false.
                    client.ACEITA_EMAIL_MARKETING = userRegister.AcceptMarketingCommunication ?? false;
                    client.ACEITA_POLITICA_MARKETING = userRegister.AcceptMarketingCommunication ?? false;
                    client.ACEITA_POSTAL_MARKETING = userRegister.AcceptMarketingCommunication ?? false;
                    client.ACEITA_SMS_MARKETING = userRegister.AcceptMarketingCommunication ?? false;
                    client.ACEITA_TELEFONE_MARKETING = userRegister.AcceptMarketingCommunication ?? false;
                    client.ACEITA_EMAIL_PRIVACIDADE = userRegister.AcceptPrivacyPolicy ?? false;
                    client.ACEITA_POLITICA_PRIVACIDADE = userRegister.AcceptPrivacyPolicy ?? false;
                    client.ACEITA_POSTAL_PRIVACIDADE = userRegister.AcceptPrivacyPolicy ?? false;
                    client.ACEITA_SMS_PRIVACIDADE = userRegister.AcceptPrivacyPolicy ?? false;
                    client.ACEITA_TELEFONE_PRIVACIDADE = userRegister.AcceptPrivacyPolicy ?? false;
                    // Set to true because at least one consent value was supplied in this branch,
                    // matching the rule used for new accounts.
                    client.APLICAR_RGPD = true;
                    // The result of UpdateCardInfo is not checked, so this branch returns true
                    // even if the consent update fails.
                    UpdateCardInfo(client);
                }
                return true;
            }

            // Creation path: the whole registration form becomes one LoyaltyClient, serialized as
            // JSON.
            try
            {
                // A missing birth date is sent as DateTime.MinValue, and APLICAR_RGPD is true only
                // when at least one consent answer was given.
                var client = new LoyaltyClient
                {
                    Contribuinte = userRegister.TaxID,
                    Dn = userRegister.Birthdate ?? DateTime.MinValue,
                    Email = userRegister.Email,
                    Nome = userRegister.Name,
                    Password = userRegister.Password,
                    Sexo = userRegister.Sex,
                    Telemovel = userRegister.PhoneNumber,
                    CP = userRegister.ZipCode,
                    Localidade = userRegister.City,
                    ACEITA_EMAIL_MARKETING = userRegister.AcceptMarketingCommunication ?? false,
                    ACEITA_POLITICA_MARKETING = userRegister.AcceptMarketingCommunication ?? false,
                    ACEITA_POSTAL_MARKETING = userRegister.AcceptMarketingCommunication ?? false,
                    ACEITA_SMS_MARKETING = userRegister.AcceptMarketingCommunication ?? false,
                    ACEITA_TELEFONE_MARKETING = userRegister.AcceptMarketingCommunication ?? false,
                    ACEITA_EMAIL_PRIVACIDADE = userRegister.AcceptPrivacyPolicy ?? false,
                    ACEITA_POLITICA_PRIVACIDADE = userRegister.AcceptPrivacyPolicy ?? false,
                    ACEITA_POSTAL_PRIVACIDADE = userRegister.AcceptPrivacyPolicy ?? false,
                    ACEITA_SMS_PRIVACIDADE = userRegister.AcceptPrivacyPolicy ?? false,
                    ACEITA_TELEFONE_PRIVACIDADE = userRegister.AcceptPrivacyPolicy ?? false,
                    APLICAR_RGPD = userRegister.AcceptPrivacyPolicy != null || userRegister.AcceptMarketingCommunication != null,
                    INDICATIVO_PAIS = userRegister.PhoneCountryCode,
                    LinkEmailAccount = userRegister.LinkEmailAccount ?? false
                };

                var content = new StringContent(JsonConvert.SerializeObject(client), Encoding.UTF8, "application/json");

                string result = null;

                // The two endpoints differ: Account/Register takes card number limits in the
                // query, while AccountWithPhone/Register takes the body only.
                if (autocreateCard)
                {
                    // lowerLimit and hightLimit go into the query unencoded; when null they become
                    // empty values.
                    result = http.postRestResponse($"Account/Register?lowerLimitCard={lowerLimit}&higherLimitCard={hightLimit}", content);
                }
                else
                {
                    result = http.postRestResponse("AccountWithPhone/Register", content);
                }
                // The reply is a list of key values, and the new card's data sits under the key
                // "LKA_CLIENTES".
                var keyValues = Utils.Deserialize<List<KeyValue>>(result);

                // When that key is missing, FirstOrDefault yields null and .Value throws; the
                // catch then logs and returns false, with accessToken left null.
                accessToken = keyValues.Where(x => x.Key == "LKA_CLIENTES").FirstOrDefault().Value.AccessToken;
                string codCard = keyValues.Where(x => x.Key == "LKA_CLIENTES").FirstOrDefault().Value.COD_CARTAO;

                // Only the token and card code are known here, so the saved card has no name until
                // GetCardInfo runs.
                _Client = new LoyaltyOffline
                {
                    AccessToken = accessToken,
                    CodCartao = codCard,
                };
                // Reading Client before saving also sets the AccessToken header to the new token.
                SaveCard(Client);


                return true;
            }
            catch (Exception e) { Log.WriteLine(TraceLevel.Error, e.Message, "Loyalty->RegisterUser"); return false; }
        }
        /// <summary>
        /// Switches the shared AccessToken header to the given token, which stays in place for
        /// later calls.
        /// </summary>
        public bool SetPassword(string password, string accessToken)
        {
            try
            {
                http.AddHeader("AccessToken", accessToken);
                // The password is URL-encoded into the query of a post with no body; any exception
                // makes the method return false.
                http.postRestResponse("Account/SetPassword?password=" + WebUtility.UrlEncode(password));

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns true when the server replies "0"; any other reply is treated as a validation
        /// code, returned through the out parameter with false.
        /// </summary>
        public bool UsersExist(string phone, out string validationCode, string countryCode = null, string hash = null, int pinSize = 4)
        {
            // Starts as an empty string, not null, so callers get "" both on the "0" reply and on
            // failure.
            validationCode = "";
            try
            {
                // Phone, country code and hash are all URL-encoded; the optional ones are added
                // only when non-empty.
                var call = "AccountWithPhone/SecurityValidationCode?telemovel=" + WebUtility.UrlEncode(phone);
                if (!string.IsNullOrEmpty(countryCode))
                    call += "&countrycode=" + WebUtility.UrlEncode(countryCode);
                if (!string.IsNullOrEmpty(hash))
                    call += "&hash=" + WebUtility.UrlEncode(hash);
                // pinSize is sent only when it differs from 4, so the server's own default applies
                // for 4.
                if (pinSize != 4)
                    call += $"&pinSize={pinSize}";

                var res = http.getRestResponse(call);
                // Quotes are stripped because the reply is a JSON string; for example a body of
                // "\"4821\"" becomes 4821, returned as the code with false, while "\"0\"" gives
                // true.
                if (res.Replace("\"", "") == "0")
                    return true;

                // Any exception falls to the catch and returns false with validationCode still "",
                // which a caller cannot tell apart from the "0" case by the code alone.
                validationCode = res.Replace("\"", "");
                return false;
            }
            catch
            {

                return false;
            }
        }

        /// <summary>
        /// Email variant of UsersExist against Account/SecurityValidationCode, with the same
        /// reading of the reply: "0" gives true, anything else is returned as the code.
        /// </summary>
        public bool UsersExistEmail(string email, out string validationCode)
        {
            validationCode = "";
            try
            {
                var call = "Account/SecurityValidationCode?email=" + WebUtility.UrlEncode(email);

                var res = http.getRestResponse(call);
                // Quotes are removed before the comparison, as in UsersExist, since the reply is a
                // JSON string.
                if (res.Replace("\"", "") == "0")
                    return true;

                validationCode = res.Replace("\"", "");
                return false;
            }
            catch
            {

                return false;
            }
        }

        /// <summary>
        /// Requests a code with authtype=2 and returns it with quotes removed; returns null on
        /// failure instead of the empty string the UsersExist methods use.
        /// </summary>
        public string SendSecurityValidationCode(string phone)
        {
            try
            {
                // The phone number goes into the query as given, without URL encoding.
                var res = http.getRestResponse("AccountWithPhone/SecurityValidationCode?telemovel=" + phone + "&authtype=2");
                var codigo = res.Replace("\"", "");
                return codigo;
            }
            catch
            {


                return null;
            }

        }

        /// <summary>
        /// Resends by calling UsersExist with no country code or hash, returning its out value: the
        /// code, or "" when the reply was "0" or the call failed.
        /// </summary>
        public string ReSendSecurityValidationCode(string phone, int pinSize = 4)
        {
            this.UsersExist(phone, out var validationCode, null, null, pinSize);
            return validationCode;
        }

        public class RegisterUserResponse
        {
            public KeyValuePair<string, object>[] Values { get; set; }
        }

        /// <summary>
        /// Availability is judged only by whether the request throws; the reply body is not read.
        /// </summary>
        public bool CardAvailable(string phone)
        {
            try
            {
                http.getRestResponse("Card/CardAvailable?card=" + phone);

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns the raw reply of the change request, or null on failure.
        /// </summary>
        public string ChangeCardNumber(string newCardNumber)
        {
            try
            {
                var resp = http.postRestResponse("Card/ChangeCardNumber?newCardNumber=" + newCardNumber);
                // Refreshes the profile so the saved card and header follow the new number; its
                // result is ignored, and a failure there returns null from GetCardInfo without
                // throwing.
                GetCardInfo();
                return resp;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Result values of both ChangePassword overloads.
        /// </summary>
        public enum ChangePasswordResult { Ok, WrongOld, Error }
        /// <summary>
        /// Signed-in variant: the current and new passwords go in a JSON body with a put, using
        /// whichever AccessToken header is set.
        /// </summary>
        public ChangePasswordResult ChangePassword(string oldPassword, string newPassword)
        {
            try
            {
                var content = new StringContent(Utils.Serialize(new ChangePasswordObj { currentPassword = oldPassword, newPassword = newPassword }), Encoding.UTF8, "application/json");
                http.putRestResponse("Account/ChangePassword", content);
            }
            catch(Exception) { return ChangePasswordResult.Error; }
            // Reached only when the put did not throw.
            return ChangePasswordResult.Ok;
        }

        /* Change Password NOT Logged <=> Card + Code*/
        public ChangePasswordResult ChangePassword(string card, string code, string newPassword)
        {
            try
            {
                // For a user who is not signed in: the emailed or texted code travels in the
                // currentPassword field, with the card number in codCard.
                var content = new StringContent(Utils.Serialize(new ChangePasswordObj { currentPassword = code, newPassword = newPassword, codCard = card }), Encoding.UTF8, "application/json");
                http.putRestResponse("Account/ChangePasswordWithCode", content);
            }
            catch (Exception) { return ChangePasswordResult.Error; }
            return ChangePasswordResult.Ok;
        }

        /// <summary>
        /// Signs in with a card number and password, saves the card, and makes sure a local user is
        /// linked to the token, creating one when needed.
        /// </summary>
        public bool Login(string username, string password)
        {
            var call = "Card/Login";

            try
            {
                // Credentials are sent as form fields in the body, not in the query; the false
                // passed to postRestResponse is forwarded as it stands.
                HttpContent content = new FormUrlEncodedContent(new Dictionary<string, string> { { "card", username }, { "password", password } });
                var card = Utils.Deserialize<CardAndToken>(http.postRestResponse(call, content, false));

                //Check if user exists
                var userExists = Manager.UserLoginFromLoyalty(card.AccessToken);

                // The local login check above runs before the card is saved here, so Manager sees
                // only the token, not the stored card.
                _Client = new LoyaltyOffline
                {
                    AccessToken = card.AccessToken,
                    CodCartao = card.CodCard
                };
                // Saved and then added as a header so that the following Manager calls and later
                // loyalty requests run as this card.
                SaveCard(_Client);
                // Needed because SaveCard takes the field directly and does not pass through the
                // Client getter that would set the header.
                http.AddHeader("AccessToken", _Client.AccessToken);


                // No local user is linked to this token, so a placeholder local account is
                // registered and the login is tried again.
                if (!userExists)
                {
                    // The username is "_" plus the current tick count, so repeated logins get
                    // distinct names; the password is 32 random hex characters from
                    // RandomNumberGenerator and is not returned to anyone.
                    var user = new UserLoginRegister
                    {
                        Username = "_" + DateTime.Now.Ticks.ToString(),
                        LoyaltyCard = card.CodCard,
                        LoyaltyCardToken = card.AccessToken,
                        PhoneNumber = username,
                        Password = RandomNumberGenerator.GetHexString(32)
                    };

                    Manager.UserRegister(user, false);
                    // The return value reflects the second local login attempt, so a failed local
                    // registration makes Login return false even though the loyalty card was
                    // saved.
                    return Manager.UserLoginFromLoyalty(card.AccessToken);
                }

                return true;
            }
            catch (Exception e) { Log.WriteLine(TraceLevel.Error, Utils.GetFullMessage(e), "Loyalty->Login"); return false; }
        }

        /// <summary>
        /// Resolves the email to the identifier Login expects and then signs in with it; an empty
        /// or null lookup result returns false without a login attempt.
        /// </summary>
        public bool LoginWithEmail(string email, string password)
        {
            // The email is URL-encoded; the reply is a JSON string, decoded into a plain string
            // below.
            var call = "Card/GetCardForEmail?Email=" + WebUtility.UrlEncode(email);

            try
            {
                var phone = Utils.Deserialize<string>(http.getRestResponse(call));
                if (!String.IsNullOrEmpty(phone))
                {
                    return Login(phone, password);
                }
                else
                {
                    return false;
                }
            }
            catch (Exception e){ Log.WriteLine(TraceLevel.Error, e.Message, "Loyalty->LoginWithEmail"); return false; }
        }

        /// <summary>
        /// Resolves the phone, with an optional country code, to a card number and then calls
        /// Login; neither value is URL-encoded.
        /// </summary>
        public bool LoginWithPhone(string Phone, string password, string CountryCode = null)
        {
            var call = "Card/GetCardForPhone?Phone=" + Phone;

            if (!String.IsNullOrEmpty(CountryCode))
            {
                call += "&CountryCode=" + CountryCode;
            }

            try
            {
                var card = Utils.Deserialize<string>(http.getRestResponse(call));
                if (!String.IsNullOrEmpty(card))
                {
                    return Login(card, password);
                }
                else
                {
                    return false;
                }
            }
            catch (Exception e) { Log.WriteLine(TraceLevel.Error, e.Message, "Loyalty->LoginWithPhone"); return false; }
        }

        /// <summary>
        /// Asks the server to text a password reset; the hash is added only when non-empty and
        /// ResetLength only when given.
        /// </summary>
        public bool UserResetPasswordSms(string phone, string hash = null, int? resetLength = null)
        {
            // The phone number and hash go into the query unencoded.
            var call = "Account/ResetPasswordSMS?phone=" + phone;
            if (!string.IsNullOrEmpty(hash))
                call += "&hash=" + hash;
            if (resetLength != null)
                call += $"&ResetLength={resetLength}";

            try
            {
                // The reply is ignored; success means only that the request did not throw.
                http.getRestResponse(call);
                return true;
            }
            catch (Exception e){ Log.WriteLine(TraceLevel.Error, e.Message, "Loyalty->UserResetPasswordSms"); return false; }
        }

        /// <summary>
        /// Card variant of the SMS reset; the country code is added only when non-empty.
        /// </summary>
        public bool UserResetPasswordSmsForCard(string phone, string CountryCode=null)
        {
            var call = "Account/ResetPasswordCardSMS?phone=" + phone;
            if (!String.IsNullOrEmpty(CountryCode))
            {
                call += "&CountryCode=" + CountryCode;
            }
            try
            {
                http.getRestResponse(call);
                return true;
            }
            catch (Exception e) { Log.WriteLine(TraceLevel.Error, e.Message, "Loyalty->UserResetPasswordSmsForCard"); return false; }
        }

        /// <summary>
        /// The email is URL-encoded; any exception is logged and turned into false.
        /// </summary>
        public bool UserResetPasswordEmail(string email)
        {
            var call = "Account/ResetPassword?email=" + WebUtility.UrlEncode(email);

            try
            {
                http.getRestResponse(call);
                return true;
            }
            catch (Exception e) { Log.WriteLine(TraceLevel.Error, e.Message, "Loyalty->UserResetPasswordEmail"); return false; }
        }

        /// <summary>
        /// The request body is built by string interpolation as {"email": value}, with the address
        /// placed inside the quotes exactly as given.
        /// </summary>
        public bool SendLinkEmailAccountToken(string email)
        {
            try
            {
                var content = new StringContent($@"
                    {{
                        ""email"": ""{email}""
                    }}
                ", Encoding.UTF8, "application/json");

                http.postRestResponse("Account/SendLinkEmailAccountToken", content);

                return true;
            }
            catch (Exception e) { Log.WriteLine(TraceLevel.Error, e.Message, "Loyalty->SendLinkEmailAccountToken"); return false; }
        }

        /// <summary>
        /// Sends the card number and password as a LinkAccountPasswordRequest JSON body; any
        /// exception is logged and returns false.
        /// </summary>
        public bool LinkAccountPassword(string cardNumber, string password)
        {
            try
            {
                var body = JsonConvert.SerializeObject(new LinkAccountPasswordRequest { CardNumber = cardNumber, Password = password });
                var content = new StringContent(body, Encoding.UTF8, "application/json");
                http.postRestResponse("Account/LinkAccountPassword", content);
                return true;
            }
            catch (Exception e) { Log.WriteLine(TraceLevel.Error, e.Message, "Loyalty->LinkAccountPassword"); return false; }
        } 
        /// <summary>
        /// Same lookup as the one inside LoginWithPhone, but it returns the card identifier instead
        /// of signing in, and null on failure.
        /// </summary>
        public string GetCardForPhone(string phone, string countrycode = null)
        {
            var call = "Card/GetCardForPhone?Phone=" + phone;
            if (!string.IsNullOrEmpty(countrycode))
                call += "&CountryCode=" + countrycode;

            try
            {
                return Utils.Deserialize<string>(http.getRestResponse(call));
            }
            catch (Exception e) { Log.WriteLine(TraceLevel.Error, e.Message, "Loyalty->GetCardForPhone"); return null; }

        }

        /// <summary>
        /// Email lookup that returns the decoded string from Card/GetCardForEmail, or null on
        /// failure, without signing in.
        /// </summary>
        public string GetCardForEmail(string email)
        {
            var call = "Card/GetCardForEmail?Email=" + WebUtility.UrlEncode(email);

            try
            {
                return Utils.Deserialize<string>(http.getRestResponse(call));
            }
            catch (Exception e) { Log.WriteLine(TraceLevel.Error, e.Message, "Loyalty->GetCardForEmail"); return null; }
        }

        public bool UpdateClientInformation()
        {
            return false;
        }

        #region survey
        /// <summary>
        /// Fetches one survey in the current language and returns only its Perguntas list, or null
        /// on any failure, including a null survey reply.
        /// </summary>
        public List<Pergunta> GetSurveyQuestions(int id)
        {
            try
            {
                // Manager.CurrentLanguage.Locale is read on each call, so the language can change
                // between calls.
                var call = $"Surveys?id={id}&idioma={Manager.CurrentLanguage.Locale}";
                var result = http.getRestResponse(call);
                return Utils.Deserialize<Questionario>(result).Perguntas;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Sends all answers in one bulk post tagged with the signed-in card code.
        /// </summary>
        public bool SendSurveyResponse(List<Resposta> respostas)
        {
            try
            {
                // Reading Client.CodCartao throws when no card is signed in; the catch turns that
                // into false without sending anything.
                var res = new SurveyAnswerBulk { CodCartao = Client.CodCartao, Respostas = respostas };
                var content = new StringContent(Utils.Serialize(res), Encoding.UTF8, "application/json");
                http.postRestResponse("Surveys/Bulk", content);
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        #endregion

        #region stores and marketing
        /// <summary>
        /// Returns the cached list when present; otherwise it loads up to 1000 stores for
        /// CodEmpresa and attaches the matching restaurant store to each store that has a
        /// booking_loja_id.
        /// </summary>
        public List<StoreL> GetStores()
        {
            try
            {
                if (stores != null)
                    return stores;

                // perPage=1000 loads everything in one page, so stores past the first thousand
                // would not appear.
                var call = $"Stores/v2/all?perPage=1000&codEmpresa={CodEmpresa}";
                var result = Utils.Deserialize<StoresResponse>(http.getRestResponse(call));

                // The restaurant store list is fetched only when at least one loyalty store needs
                // linking, to avoid that call otherwise.
                if (result.Items.Where(l => l.booking_loja_id != null).Count() > 0)
                {
                    // .Result waits for the asynchronous call to finish, so this method blocks
                    // until the restaurant stores arrive.
                    var restaurantStore = Manager.GetAllStores(true).Result;
                    foreach (var store in result.Items.Where(l => l.booking_loja_id != null))
                    {
                        // Matches on StoreID; a store with no match gets null through
                        // FirstOrDefault.
                        store.Store = restaurantStore.Where(x => x.store.StoreID == store.booking_loja_id.Value).FirstOrDefault();
                    }
                }
                // The cache is set only after a full success; a failure returns a fresh empty list
                // without caching, so the next call tries again.
                stores = result.Items;

                return stores;
            }
            catch (Exception)
            {
                return new List<StoreL>();
            }

        }

        /// <summary>
        /// Returns cached brands when present, otherwise loads them in the current language; on
        /// failure it returns an empty list and leaves the cache null.
        /// </summary>
        public List<BrandL> GetSBrands()
        {
            try
            {
                if (Brands != null)
                    return Brands;

                var call = $"Brands/getall?idioma={Manager.CurrentLanguage.Locale}";
                var result = http.getRestResponse(call);
                Brands = Utils.Deserialize<BrandsResponse>(result).Items;

            }
            catch (Exception)
            {
                return new List<BrandL>();
            }

            return Brands;
        }

        /// <summary>
        /// Loads all CMS items once and serves them from AllCMS until refresh is true or the list
        /// is empty; returns null on failure.
        /// </summary>
        List<Cms> GetAllCMS(bool refresh = false)
        {
            string link = null;
            string call = null;

            // An empty list counts as a miss, which is how Logout's Clear forces a reload.
            if (AllCMS != null && AllCMS.Count > 0 && !refresh)
                return AllCMS;

            try
            {

                // The user profile's ExternalCardID, when present, is sent as codCard so the
                // server can return card-specific items.
                var userProfile = Manager.GetUserProfile();
                link = userProfile?.ExternalCardID;
                if (link == null)
                {
                    call = $"Cms?idioma={Manager.CurrentLanguage.Locale}";
                }
                else
                {
                    call = $"Cms?idioma={Manager.CurrentLanguage.Locale}&codCard={link}";
                }
                // A reply whose Items is null is stored as null, and the next call then loads
                // again.
                var result = http.getRestResponse(call);
                AllCMS = Utils.Deserialize<CmsResponse>(result).Items;
                return AllCMS;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Filters the full CMS set by ParentId; when GetAllCMS returns null, Where throws and the
        /// catch returns null.
        /// </summary>
        public List<Cms> GetCMS(int parentID, bool refresh = false)
        {
            try
            {
                return GetAllCMS(refresh).Where(x => x.ParentId == parentID).ToList();
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Looks up one item in the cached set without allowing a refresh, returning null when it
        /// is absent or loading fails.
        /// </summary>
        public Cms GetCMSByID(int id)
        {
            try
            {
                return GetAllCMS().Where(x => x.Id == id).FirstOrDefault();
            }
            catch
            {
                return null;
            }
        }
        #endregion

        #region rankings and transactions
        /// <summary>
        /// Returns the card's points, or null on any failure, so null means "unknown", not zero.
        /// </summary>
        public int? Getpoints()
        {

            try
            {

                var response = http.getRestResponse("GetPoints");
                return Utils.Deserialize<int?>(response);

            }
            catch (Exception)
            {
                return null;

            }

        }
        /// <summary>
        /// Like Getpoints but for the converted value, decoded as a nullable decimal.
        /// </summary>
        public decimal? GetConvertedPoints()
        {

            try
            {

                var response = http.getRestResponse("GetConvertedPoints");
                return Utils.Deserialize<decimal?>(response);

            }
            catch (Exception)
            {
                return null;
            }

        }

        /// <summary>
        /// An empty reply gives an empty Ranking, while a failed request gives null, so callers can
        /// tell "no ranking" from "error".
        /// </summary>
        public Ranking GetCurrentRanking()
        {
            try
            {
                var call = "Ranking/Position";
                var result = http.getRestResponse(call);
                var ranking = Utils.Deserialize<Ranking>(result);
                    if (ranking == null)
                    {
                        return new Ranking();
                    }
                    return ranking;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Cache for GetCardStatistic; its CacheTime field records when it was fetched, and Logout
        /// clears it.
        /// </summary>
        CardStatistic _cardStatistic;
        /// <summary>
        /// Serves the cached statistic for 30 seconds unless forceRefresh is set: fetched at t=0, a
        /// call at t=20s is answered from the cache, and a call at t=31s goes to the server.
        /// </summary>
        public CardStatistic GetCardStatistic(bool forceRefresh = false)
        {
            try
            {
            if (_cardStatistic != null)
            {
                if (_cardStatistic.CacheTime.AddSeconds(30) > DateTime.Now && !forceRefresh)
                    return _cardStatistic;
            }

                var call = "card/CardStatistic";
                var result = http.getRestResponse(call);
                var statistic = Utils.Deserialize<CardStatistic>(result);
                // An empty reply returns a fresh CardStatistic without touching the cache, so an
                // older cached copy stays in place.
                if (statistic == null)
                {
                    return new CardStatistic();
                }
                _cardStatistic = statistic;
                // CacheTime is stamped locally with DateTime.Now after the fetch, not taken from
                // the server.
                _cardStatistic.CacheTime = DateTime.Now;
                return _cardStatistic;
            }
            catch
            {
                // This method returns null on failure, unlike GetCardStatisticDiscounts, which
                // returns an empty object.
                return null;
            }
        }

        /// <summary>
        /// Separate 30-second cache for the discounts statistic, also cleared by Logout.
        /// </summary>
        CardStatistic _cardStatisticDiscounts;
        /// <summary>
        /// Same cache rules as GetCardStatistic: reused for 30 seconds unless forceRefresh is set,
        /// and an empty reply is not cached.
        /// </summary>
        public CardStatistic GetCardStatisticDiscounts(bool forceRefresh = false)
        {
            try
            {
                if (_cardStatisticDiscounts != null)
                {
                    if (_cardStatisticDiscounts.CacheTime.AddSeconds(30) > DateTime.Now && !forceRefresh)
                        return _cardStatisticDiscounts;
                }

                var call = "card/CardStatisticDiscounts";
                var result = http.getRestResponse(call);
                var statistic = Utils.Deserialize<CardStatistic>(result);
                if (statistic == null)
                {
                    return new CardStatistic();
                }
                _cardStatisticDiscounts = statistic;
                _cardStatisticDiscounts.CacheTime = DateTime.Now;
                return _cardStatisticDiscounts;
            }
            catch
            {
                // On failure returns an empty CardStatistic rather than null, so callers can read
                // it without a null check.
                return new CardStatistic();
            }
        }

        /// <summary>
        /// Loads one page of at most 10 transactions, optionally starting from a transaction ID and
        /// a minimum date, newest first.
        /// </summary>
        public List<LoyaltyTransaction> GetTransactions(decimal? transactionID = null, DateTime? minDate = null)
        {
            var call = "Transactions/CardTransactions?perPage=10";

            // transactionID is formatted with decimal.ToString(), which follows the current
            // culture.
            if (transactionID != null)
                call += $"&transactionID={transactionID.Value.ToString()}";
            // The date is sent as four-digit year, month and day joined by hyphens, with no time
            // part.
            if (minDate != null)
                call += "&startDate=" + minDate.Value.ToString("yyyy-MM-dd");

            try
            {
                var result = http.getRestResponse(call);
                var data = Utils.Deserialize<TransactionsResponse>(result);
                    if (data == null)
                    {
                        return new List<LoyaltyTransaction>();
                    }
                    // Sorted again on the client by DATAHORA descending, whatever order the server
                    // used.
                    return data.Items.OrderByDescending(t => t.DATAHORA).ToList();
            }
            catch
            {
                return new List<LoyaltyTransaction>();
            }
        }

        /// <summary>
        /// Same page and filters as GetTransactions, always asking for ItemsDetails and adding
        /// Items=true only when withItems is set.
        /// </summary>
        public List<LoyaltyTransaction> GetTransactionsWithItemsDetails(decimal? transactionID = null, DateTime? minDate = null, bool withItems = false)
        {
            var call = "Transactions/CardTransactions?perPage=10&ItemsDetails=true";

            if (transactionID != null)
                call += $"&transactionID={transactionID.Value}";
            if (minDate != null)
                call += "&startDate=" + minDate.Value.ToString("yyyy-MM-dd");
            if (withItems)
                call += "&Items=true";

            try
            {
                var result = http.getRestResponse(call);
                var data = Utils.Deserialize<TransactionsResponse>(result);
                if (data == null)
                {
                    return new List<LoyaltyTransaction>();
                }
                return data.Items.OrderByDescending(t => t.DATAHORA).ToList();
            }
            catch (Exception)
            {
                return new List<LoyaltyTransaction>();
            }
        }
        /// <summary>
        /// An empty reply gives an empty list, but a failed request gives null.
        /// </summary>
        public List<PromotionVoucher> GetPromotionVouchers()
        {
            try
            {
                var response = http.getRestResponse("Vouchers/PromotionVoucherClientList");
                var data = Utils.Deserialize<List<PromotionVoucher>>(response);
                // Deserialize can return null for an empty body, which this check turns into an
                // empty list.
                if (data == null)
                {
                    return new List<PromotionVoucher>();
                }
                return data;
            }
            catch
            {
                return null;
            }
        }


        /// <summary>
        /// Same rule as GetPromotionVouchers: an empty list for an empty reply, null when the
        /// request fails.
        /// </summary>
        public List<ClientVoucher> GetVoucherClientList()
        {
            try
            {
                var response = http.getRestResponse("Vouchers/VoucherClientList");
                var data = Utils.Deserialize<List<ClientVoucher>>(response);
                if (data == null)
                {
                    return new List<ClientVoucher>();
                }
                return data;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// iTop is sent as the Top query value and caps how many redeemed vouchers the server
        /// returns.
        /// </summary>
        public List<ClientVoucher> GetVoucherClientListRedeemed(int iTop = 10)
        {
            try
            {
                var response = http.getRestResponse($"Vouchers/VoucherClientListRedeemed?Top={iTop}");
                var data = Utils.Deserialize<List<ClientVoucher>>(response);
                if (data == null)
                {
                    return new List<ClientVoucher>();
                }
                return data;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Members keep their default numbering, Ok = 0 through Error = 4, and
        /// CreateForExternalVoucher casts the server's ErrorCode straight onto it, so the order of
        /// members must not change.
        /// </summary>
        public enum ActiveVoucherResult { Ok, InvalidVoucherNumber, PromotionCodeAllreadyUsed, VoucherLimitExceded, Error }

        /// <summary>
        /// Registers an external voucher code for the card; success clears the voucher cache, and
        /// an HTTP error is translated through the ErrorCode in its JSON body.
        /// </summary>
        public ActiveVoucherResult CreateForExternalVoucher(string externalVoucherCode, bool inactive = true)
        {
            try
            {
                var userProfile = Manager.GetUserProfile();

                var call = "Vouchers/CreateForExternalVoucher?externalVoucherCode=" + externalVoucherCode;
                // The flag is sent only when inactive is false, and then as "&inactivo=False",
                // since bool.ToString gives a capitalised word.
                if (!inactive)
                {
                    call += $"&inactivo={inactive}";
                }

            http.postRestResponse(call);
                // Clearing the cache makes the next GetClientVouchersObject call fetch again and
                // show the new voucher.
                _vouchersObject = null;

                return ActiveVoucherResult.Ok;
            }
            catch(HTTPException ex)
            {
                try
                {
                    // The HTTP error message is expected to be a JSON object with an integer
                    // ErrorCode field.
                    var obj = JObject.Parse(ex.MessageException);
                    // For example, ErrorCode 2 becomes PromotionCodeAllreadyUsed; a number outside
                    // 0 to 4 still casts, giving a value that matches no named member.
                    return (ActiveVoucherResult)((int)obj["ErrorCode"]);
                }
                catch
                {
                    // A body that is not JSON, or that has no ErrorCode, falls back to Error.
                    return ActiveVoucherResult.Error;
                }
            }
            catch (Exception)
            {
                return ActiveVoucherResult.Error;
            }
        }

        /// <summary>
        /// Activates a promotion voucher by code and clears the voucher cache on success; any
        /// failure returns false.
        /// </summary>
        public bool ActivePromotionVoucher(long codVoucher)
        {
            try
            {
                var userProfile = Manager.GetUserProfile();

                var call = "Vouchers/ActivePromotionVoucher?codVale=" + codVoucher.ToString();

                http.postRestResponse(call);
                // Reached only when the post succeeded, so a failed activation keeps the cached
                // vouchers.
                _vouchersObject = null;
            }
            catch
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// An empty reply gives an empty list, a failed request gives null.
        /// </summary>
        public List<ExternalCard> GetExternalCards()
        {
            try
            {
                var response = http.getRestResponse("card/ExternalCardList");
                var data = Utils.Deserialize<List<ExternalCard>>(response);
                if (data == null)
                {
                    return new List<ExternalCard>();
                }
                return data;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// The external card number goes into the query unencoded; success means only that the post
        /// did not throw.
        /// </summary>
        public bool LinkExternalCard(string externalCard)
        {
            try
            {
                var userProfile = Manager.GetUserProfile();

                http.postRestResponse("card/LinkExternalCard?externalCard=" + externalCard);
            }
            catch
            {
                return false;
            }

            return true;
        }


        /// <summary>
        /// A null reply maps to null and any failure to null; otherwise the body is decoded as a
        /// bool.
        /// </summary>
        public bool? GetMBWay()
        {
            try
            {
                var response = http.getRestResponse("Card/GetCardMBway");
                // new Nullable<bool>(...) lets both branches of the conditional share the bool?
                // type.
                return response==null?null:new Nullable<bool>(Utils.Deserialize<bool>(response));

            }
            catch (Exception)
            {
                return null;
            }

        }

        /// <summary>
        /// Sends the status as a lowercase "true" or "false" in the query string; any exception
        /// returns false.
        /// </summary>
        public bool SetMBWay(bool status)
        {

            try
            {

                http.postRestResponse("Card/SetCardMBway?MbWay=" + (status ? "true" : "false"));
                return true;

            }
            catch (Exception)
            {
                return false;

            }
        }

        /// <summary>
        /// Posts Card/ForgetCard with no body; the local card and caches stay as they are until
        /// Logout is called.
        /// </summary>
        public bool ForgetClient()
        {

            try
            {

                http.postRestResponse("Card/ForgetCard");
                return true;

            }
            catch (Exception)
            {
                return false;

            }
        }
        #endregion

        #region transactions
        /// <summary>
        /// Returns an empty TransactionsResume both on an empty reply and on failure, so callers
        /// never get null.
        /// </summary>
        public TransactionsResume GetTransactionsTopDays(int TopDays = 10)
        {
            try
            {
                TransactionsResume data = Utils.Deserialize<TransactionsResume>(http.getRestResponse("Transactions/CardTransactionsTopDays?TopDays=" + TopDays.ToString()));
                if (data == null)
                {
                    return new TransactionsResume();
                }
                return data;
            }
            catch
            {
                return new TransactionsResume();
            }
        }

        /// <summary>
        /// Shared cache for GetClientVouchersObject and its two wrappers; voucher activations and
        /// Logout set it to null.
        /// </summary>
        VouchersObject _vouchersObject;
        /// <summary>
        /// Returns the cached object while it is younger than 30 seconds unless forceRefresh is
        /// set, and even with forceRefresh a copy younger than 2 seconds is returned.
        /// </summary>
        public VouchersObject GetClientVouchersObject(bool forceRefresh)
        {
            try
            {
                if (_vouchersObject != null)
                {
                    // Normal cache rule: fetched at t=0, a plain call at t=25s returns the cache.
                    if (_vouchersObject.CacheTime.AddSeconds(30) > DateTime.Now && !forceRefresh)
                        return _vouchersObject;
                }

                if (_vouchersObject != null)
                {
                    // Second check for forced calls: fetched at t=0, a forced call at t=1s still
                    // returns the cache, while one at t=3s goes to the server.
                    if (_vouchersObject.CacheTime.AddSeconds(2) > DateTime.Now)
                        return _vouchersObject;
                }

                VouchersObject data = Utils.Deserialize<VouchersObject>(http.getRestResponse("Vouchers/VoucherClientListJalbevia"));
                // An empty reply returns null and leaves any older cached object in place.
                if (data == null)
                {
                    return null;
                }
                // Stores and stamps the fresh object; the local CacheTime drives both the 30- and
                // 2-second windows.
                _vouchersObject = data;
                _vouchersObject.CacheTime = DateTime.Now;
                return data;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Reads one part of the shared vouchers object; a null object makes the member access
        /// throw, and the catch returns null.
        /// </summary>
        public VoucherUnderConstruction VoucherUnderConstruction(bool forceRefresh = false)
        {
            try
            {
                return GetClientVouchersObject(forceRefresh).VoucherUnderConstruction;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Same rule as VoucherUnderConstruction, returning the Vouchers list or null.
        /// </summary>
        public List<ClientVoucher> GetClientVouchers(bool forceRefresh = false)
        {
            try
            {
                return GetClientVouchersObject(forceRefresh).Vouchers;
            }
            catch
            {
                return null;
            }
        }


        /// <summary>
        /// Same flow as ActivePromotionVoucher against Vouchers/ActiveVoucher: clears the voucher
        /// cache on success and returns false on failure.
        /// </summary>
        public bool ActiveVoucher(long codVoucher)
        {
            try
            {
                var userProfile = Manager.GetUserProfile();

                var call = "Vouchers/ActiveVoucher?codVale=" + codVoucher.ToString();

                http.postRestResponse(call);
                // Clearing here means the next voucher read reflects the activation at once
                // instead of waiting out the 30-second cache.
                _vouchersObject = null;
            }
            catch
            {
                return false;
            }

            return true;
        }

        #endregion

        #region Challenges

        /// <summary>
        /// Explicit values fix the integer each member converts to, so reordering the members does
        /// not change them.
        /// </summary>
        public enum challengeTypeEnum
        {
            INSTALACAO_APP = 1,
            PONTOS = 2,
            COMPRA = 3,
            DESAFIOS = 4,
            CAMPOS = 5,
            AVALIACOES = 6,
            TOP = 7,
            CONVITE = 8,
            RANK = 9
        }

        
        /// <summary>
        /// The forcerefresh query is added only when true, as "?forcerefresh=True"; otherwise the
        /// server's default applies.
        /// </summary>
        public  List<LoyaltyChallenge> GetClientChallenges(bool forcerefresh = false)
        {
            try
            {
                // Having no query at all when false means the URL never carries
                // forcerefresh=False.
                var call = "Challenges/ChallengesV2" + (forcerefresh ? $"?forcerefresh={forcerefresh}":"");
                var data = Utils.Deserialize<List<LoyaltyChallenge>>(http.getRestResponse(call));
                if (data == null)
                {
                    return new List<LoyaltyChallenge>();
                }
                return data;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Sends the trophy IDs as a JSON array body and returns the matching challenges; an empty
        /// reply gives an empty list, a failure gives null.
        /// </summary>
        public List<LoyaltyChallenge> GetClientChallengesByTrophies(List<long> listTrophies)
        {
            try
            {
                var content = new StringContent(JsonConvert.SerializeObject(listTrophies), Encoding.UTF8, "application/json");
                var data = Utils.Deserialize<List<LoyaltyChallenge>>(http.postRestResponse("Challenges/GetChallengeByTrophieId", content));
                if (data == null)
                {
                    return new List<LoyaltyChallenge>();
                }
                return data;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Fetches invite challenges; an empty reply gives an empty list, a failure gives null.
        /// </summary>
        public  List<LoyaltyChallenge> GetClientInviteChallenges()
        {
            try
            {
                var data = Utils.Deserialize<List<LoyaltyChallenge>>(http.getRestResponse("Challenges/GetChallengeInvite"));
                if (data == null)
                {
                    return new List<LoyaltyChallenge>();
                }
                return data;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Posts the QR code ID in the query and treats only StatusCode 0 as success; a null reply
        /// throws on resp.StatusCode and returns false.
        /// </summary>
        public bool RegisterTransactionQRCode(string qrCodeId)
        {
            try
            {
                var resp = Utils.Deserialize<RegisterTransactionResponse>(http.postRestResponse($"Transactions?id={qrCodeId}"));
                return (resp.StatusCode == 0);
            }
            catch
            {
                return false;
            }

        }

        #endregion

        #region Prizes

        /// <summary>
        /// Returns an empty list on both an empty reply and a failure, so
        /// GetReferenceAvailablePrizes can rely on a non-null result.
        /// </summary>
        public List<PrizeResponse> GetAvailablePrizes()
        {
            try
            {
                var data = Utils.Deserialize<List<PrizeResponse>>(http.getRestResponse("Prizes/ListAll"));
                if (data == null)
                {
                    return new List<PrizeResponse>();
                }
                return data;
            }
            catch
            {
                return new List<PrizeResponse>();
            }
        }

        /// <summary>
        /// Keeps only prizes with a non-empty ExternalReference, with available ones before
        /// sold-off ones and each group ordered by Date_Start.
        /// </summary>
        public List<PrizeResponse> GetReferenceAvailablePrizes()
        {
            var data = GetAvailablePrizes();

            if (data != null && data.Any())
            {
                // Example: prizes A (available, starts later), B (sold off, starts first) and C
                // (available, starts first) come out as C, A, B.
                List<PrizeResponse> listOrderedSoldOff = data.Where(x => !string.IsNullOrEmpty(x.ExternalReference) && x.isSoldOff == true).OrderBy(x => x.Date_Start)?.ToList();
                data = data.Where(x => !string.IsNullOrEmpty(x.ExternalReference) && x.isSoldOff == false).OrderBy(x => x.Date_Start).ToList();
                data.AddRange(listOrderedSoldOff);
                // OrderBy on isSoldOff puts false before true, and ThenBy orders by start date
                // within each group, which gives the final order.
                data = data.Where(x => !string.IsNullOrEmpty(x.ExternalReference)).OrderBy(x => x.isSoldOff).ThenBy(x => x.Date_Start).ToList();
                return data;
            }

            return new List<PrizeResponse>();
        }

        /// <summary>
        /// Redeems the prizes selected in Manager.LoyaltyPrizesSelect, keyed by prize code with
        /// quantity as value, and sends them with the delivery details.
        /// </summary>
        public bool RedeemPrizes(string nome, string morada, string codPostal, string localidade, string codLoja = null)
        {
            try
            {
                // With no selection, it returns false before any request is made.
                if (Manager.LoyaltyPrizesSelect == null || !Manager.LoyaltyPrizesSelect.Any())
                    return false;

                // Null address fields are sent as empty strings, while a null codLoja stays null.
                var prizesModel = new PrizesModel
                {
                    Prizes = new List<PrizeModel>(),
                    Nome = nome ?? "",
                    Morada = morada ?? "",
                    CodPostal = codPostal ?? "",
                    Localidade = localidade ?? "",
                    CodLoja = codLoja
                };

                foreach (var prize in Manager.LoyaltyPrizesSelect)
                {
                    // Entries with zero or negative quantity are skipped, so a selection holding
                    // only such entries posts an empty Prizes list.
                    if (prize.Value > 0)
                        prizesModel.Prizes.Add(new PrizeModel
                        {
                            CodPremio = prize.Key,
                            Quantidade = prize.Value
                        });
                }

                var content = new StringContent(JsonConvert.SerializeObject(prizesModel), Encoding.UTF8, "application/json");
                http.postRestResponse("Prizes/RedeemPrizes", content);

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
        #endregion

        #region jogar para ganhar

        /// <summary>
        /// Returns the code the server gives for the registered invite, or -1 when the request or
        /// decoding fails.
        /// </summary>
        public int RegisterChallengeInvite(ChallengesInviteRequest request)
        {

            try
            {
                var content = new StringContent(JsonConvert.SerializeObject(request), Encoding.UTF8, "application/json");
                var codDesafio = Utils.Deserialize<int>(http.postRestResponse("Challenges/RegisterInvite", content));
                return codDesafio;
            }
            catch (Exception)
            {
                return -1;
            }
        }
        #endregion

        #region Payment

        /// <summary>
        /// A null reply gives null before decoding is tried; failures also give null.
        /// </summary>
        public CardPaymentInformation GetCardPayInformation()
        {

            try
            {
                var response = http.getRestResponse("Card/GetCardPayInformation");
                // Checked separately so a null body is never passed to Deserialize.
                if (response==null)
                {
                    return null;
                }
                return Utils.Deserialize<CardPaymentInformation>(response);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Sends the payment information as JSON; success means only that the post did not throw.
        /// </summary>
        public bool SetCardPayInformation(CardPaymentInformation request)
        {
            try
            {
                var content = new StringContent(JsonConvert.SerializeObject(request), Encoding.UTF8, "application/json");
                http.postRestResponse("Card/SetCardPayInformation", content);
            }
            catch
            {
                return false;
            }
            return true;
        }

        #endregion
    }
}
