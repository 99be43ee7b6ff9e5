/*
 * Keeps payment data on the device and calls the backend REST API for payments, queues, chat,
 * loyalty, kiosks and balance queries. Saved cards, PayPal tokens, the default payment type, the
 * accumulator token and a process id are stored in RestaurantApp.SecureStorage.Current under fixed
 * string keys. List-valued keys are read whole, changed in memory and written back whole, and each
 * storage method does nothing or returns an empty or default value when that storage is null. Most
 * network methods build a query-string path, send it through the shared http client, and turn
 * exceptions into null, false, zero or an empty list instead of throwing. Kiosk login sets
 * KioskID, which the socket acknowledgement and status calls require, and the configuration socket
 * feeds server messages into the KioskConfigurationUpdateBroadcasted event.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using RestaurantApp.Model;
using static RestaurantApp.Model.PaymentMethodStore;
using System.Timers;

namespace RestaurantApp
{
    public partial class Manager
    {
        #region Credit Card

        /// <summary>
        /// Asks the server to cancel a payment and reports whether it answered with StatusCode 200.
        /// Any exception is logged with the references and becomes false, so callers cannot tell a
        /// network failure from a refusal.
        /// </summary>
        public bool CancelPaymentModel(long store_id, int payment_type_code, string invoice_reference, string client_reference, decimal value)
        {
            // A zero store id is rejected before any request is built.
            if (store_id == 0)
            {
                Logging.Log.WriteLine(TraceLevel.Error, "CancelPaymentModel: no store");
                return false;
            }

            // A zero or negative amount counts as already cancelled: true is returned and no
            // request is sent.
            if (value <= 0)
            {
                return true;
            }

            try
            {
                string json = JsonConvert.SerializeObject(new NewPaymentModel
                {
                    StoreId = store_id,
                    PaymentCode = payment_type_code,
                    InvoiceReference = invoice_reference,
                    ClientReference = client_reference,
                    Total = value / 100
                });

                Logging.Log.WriteLine(TraceLevel.Verbose, $"request: {json}", "Manager->CancelPaymentModel");

                HttpContent httpContent = new StringContent(json, Encoding.UTF8, "application/json");

                string response = http.postRestResponse("api/payment/CancelPaymentModel", httpContent, false);

                Logging.Log.WriteLine(TraceLevel.Verbose, $"response: {response}", "Manager->CancelPaymentModel");

                // If deserialization yields null, reading StatusCode throws, and the catch below
                // turns that into false.
                ErrorModel error = JsonConvert.DeserializeObject<ErrorModel>(response);

                return (error.StatusCode == 200);
            }
            catch (Exception ex)
            {
                Logging.Log.WriteLine(TraceLevel.Error, $"payment_type_code: {payment_type_code} invoice_reference: {invoice_reference} " +
                                          $"client_reference: {client_reference} error: {ex.Message}", "Manager->CancelPaymentModel");

                return false;
            }
        }

        /// <summary>
        /// Saves a card only if no stored card for this bank entity shares its CustomerId. The
        /// whole stored list, with the new card, is then written back under the single
        /// "CREDITCARD" key.
        /// </summary>
        public void SaveCard(CreditCard card, string bankEntity)
        {
            if (RestaurantApp.SecureStorage.Current == null)
            {
                return;
            }

            // GetCards with a bank entity drops expired cards and cards of other entities; the
            // write below starts from every stored card, so none outside the filter is lost.
            var cards = GetCards(bankEntity);
            // Only one card per CustomerId is kept for a bank entity. An expired card with the
            // same CustomerId is filtered out above, so it does not block saving a new one.
            if (cards.Any(c => c.CustomerId == card.CustomerId))
            {
                return;
            }

            cards = GetCards();
            cards.Add(card);
            RestaurantApp.SecureStorage.Current.SetKey("CREDITCARD", Utils.Serialize(cards));
        }

        /// <summary>
        /// Replaces the whole stored card list with the given one and does no duplicate check.
        /// Passing an empty list clears all saved cards.
        /// </summary>
        public void SaveCard(List<CreditCard> cards)
        {
            if (RestaurantApp.SecureStorage.Current == null)
            {
                return;
            }

            RestaurantApp.SecureStorage.Current.SetKey("CREDITCARD", Utils.Serialize(cards));
        }

        /// <summary>
        /// Returns an empty list when storage is missing, the key is blank or the stored text fails
        /// to deserialize, so callers never get null. A null bankEntity returns every stored card,
        /// expired ones included.
        /// </summary>
        internal List<CreditCard> GetCards(string bankEntity = null)
        {
            if (RestaurantApp.SecureStorage.Current == null)
            {
                return new List<CreditCard>();
            }

            try
            {
                string credicardJson = RestaurantApp.SecureStorage.Current.GetKey("CREDITCARD");
                if (string.IsNullOrWhiteSpace(credicardJson))
                {
                    return new List<CreditCard>();
                }

                List<CreditCard> creditCards = Utils.Deserialize<List<CreditCard>>(credicardJson);

                if (bankEntity != null)
                {
                    // Only cards of that exact entity whose ExpireDate is still in the future are
                    // kept, compared against local time.
                    creditCards = creditCards?.Where(query => query.BankEntity == bankEntity && query.ExpireDate > DateTime.Now).ToList();
                }

                return creditCards ?? new List<CreditCard>();
            }
            catch (Exception)
            {
                return new List<CreditCard>();
            }
        }

        public List<CreditCard> GetCreditCards(string bankEntity = null)
        {
            // Without a bank entity, cards from every entity are returned, including expired ones.
            // Cards with an empty Description are left out.
            return GetCards(bankEntity).Where(query => !string.IsNullOrEmpty(query.Description)).ToList();
        }

        /// <summary>
        /// Rewrites the stored list keeping only the cards that survive the filters. With no bank
        /// entity and expiredOnly false, the list stays empty and every card is erased.
        /// </summary>
        public void DeleteAllCards(string bankEntity = null, bool expiredOnly = false)
        {
            if (RestaurantApp.SecureStorage.Current == null)
            {
                return;
            }

            try
            {
                var cards = new List<CreditCard>();
                // The stored list is loaded only when some filter applies. Otherwise the empty
                // list from above is what gets written.
                if (!string.IsNullOrWhiteSpace(bankEntity) || expiredOnly)
                {
                    cards = GetCards();
                }

                if (!string.IsNullOrWhiteSpace(bankEntity))
                {
                    if (expiredOnly)
                    {
                        // Keeps cards of other entities plus this entity's unexpired cards, so
                        // only this entity's expired cards go.
                        cards = cards.Where(query => query.BankEntity != bankEntity || (query.BankEntity == bankEntity && query.ExpireDate > DateTime.Now)).ToList();
                    }
                    else
                    {
                        // Removes every card of this entity, expired or not.
                        cards = cards.Where(query => query.BankEntity != bankEntity).ToList();
                    }
                }
                else if (expiredOnly)
                {
                    // With no entity given, every expired card is dropped, whatever its entity.
                    cards = cards.Where(query => query.ExpireDate > DateTime.Now).ToList();
                }

                RestaurantApp.SecureStorage.Current.SetKey("CREDITCARD", Utils.Serialize(cards));
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Removes the first stored card whose CustomerId matches. The storeId parameter plays no
        /// part in the match, and nothing is written when no card matches.
        /// </summary>
        public void DeleteCard(CreditCard card, long storeId)
        {
            if (RestaurantApp.SecureStorage.Current == null)
            {
                return;
            }

            var cards = GetCards();
            if (!cards.Any(c => c.CustomerId == card.CustomerId))
            {
                return;
            }

            var cardToRemove = cards.FirstOrDefault(query => query.CustomerId == card.CustomerId);

            if (cardToRemove == null)
            {
                return;
            }

            cards.Remove(cardToRemove);

            RestaurantApp.SecureStorage.Current.SetKey("CREDITCARD", Utils.Serialize(cards));
        }

        #endregion

        #region PayPal

        /// <summary>
        /// Returns an empty list rather than null on missing storage, a blank key or a parse error.
        /// A storeID filters the list to tokens with that StoreID.
        /// </summary>
        public List<PayPalToken> GetPayPalTokens(long? storeID = null)
        {
            if (RestaurantApp.SecureStorage.Current == null)
            {
                return new List<PayPalToken>();
            }

            try
            {
                string tokensJSON = RestaurantApp.SecureStorage.Current.GetKey("PAYPAL");
                if (string.IsNullOrWhiteSpace(tokensJSON))
                {
                    return new List<PayPalToken>();
                }

                List<PayPalToken> tokens = Utils.Deserialize<List<PayPalToken>>(tokensJSON);

                if (storeID != null)
                {
                    tokens = tokens?.Where(query => query.StoreID == storeID).ToList();
                }

                return tokens ?? new List<PayPalToken>();
            }
            catch (Exception)
            {
                return new List<PayPalToken>();
            }
        }

        /// <summary>
        /// The storeID is used only to scope the duplicate check. The token is appended as given,
        /// so its own StoreID must already be set for it to match that filter later.
        /// </summary>
        public void SavePayPalToken(PayPalToken payPalToken, long storeID)
        {
            if (RestaurantApp.SecureStorage.Current == null)
            {
                return;
            }

            // The list is read filtered by storeID for the check below; the write starts from
            // every stored token, so tokens saved for other stores are kept in "PAYPAL".
            var tokens = GetPayPalTokens(storeID);
            // Duplicates are detected by Token value alone.
            if (tokens.Any(query => query.Token == payPalToken.Token))
            {
                return;
            }

            tokens = GetPayPalTokens();
            tokens.Add(payPalToken);
            RestaurantApp.SecureStorage.Current.SetKey("PAYPAL", Utils.Serialize(tokens));
        }

        #endregion

        #region Payment method

        /// <summary>
        /// Returns the default value of PayMethodType when storage is missing, nothing is saved, or
        /// the stored text cannot be deserialized.
        /// </summary>
        public PayMethodType GetDefaultPayMethodType()
        {
            if (RestaurantApp.SecureStorage.Current == null)
            {
                return default;
            }

            try
            {
                string payMethodJSON = RestaurantApp.SecureStorage.Current.GetKey("DEFAULTPAYMETHODTYPE");

                if (string.IsNullOrWhiteSpace(payMethodJSON))
                {
                    return default;
                }

                return Utils.Deserialize<PayMethodType>(payMethodJSON);
            }
            catch (Exception)
            {
                return default;
            }
        }

        public void SetDefaultPayMethodType(PayMethodType payMethodType)
        {
            if (RestaurantApp.SecureStorage.Current == null)
            {
                return;
            }

            RestaurantApp.SecureStorage.Current.SetKey("DEFAULTPAYMETHODTYPE", Utils.Serialize(payMethodType));
        }

        #endregion

        #region Accumulator

        /// <summary>
        /// A blank or null argument stores the current QRCode value instead. That value is read
        /// back by GetAccumulatorToken.
        /// </summary>
        public void SaveAccumulatorToken(string accumulatorToken = null)
        {
            if (RestaurantApp.SecureStorage.Current == null)
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(accumulatorToken))
            {
                accumulatorToken = QRCode;
            }

            RestaurantApp.SecureStorage.Current.SetKey("ACCUMULATOR_TOKEN", accumulatorToken);
        }

        /// <summary>
        /// The id is stored as its decimal text, which GetWinRestProcessID parses back.
        /// </summary>
        public void SaveWinRestProcessID(long winRestProcessID)
        {
            if (RestaurantApp.SecureStorage.Current == null)
            {
                return;
            }

            SecureStorage.Current.SetKey("WINREST_PROCESS_ID", winRestProcessID.ToString());
        }

        /// <summary>
        /// Besides returning the stored token, it copies a non-blank value into QRCode, so QRCode
        /// follows what was saved. A blank stored value is returned as is and leaves QRCode
        /// untouched.
        /// </summary>
        public string GetAccumulatorToken()
        {
            if (RestaurantApp.SecureStorage.Current == null)
            {
                return default;
            }

            try
            {
                string accumulatorCard = RestaurantApp.SecureStorage.Current.GetKey("ACCUMULATOR_TOKEN");

                if (!string.IsNullOrWhiteSpace(accumulatorCard))
                {
                    QRCode = accumulatorCard;
                }

                return accumulatorCard;
            }
            catch (Exception)
            {
                return default;
            }
        }

        /// <summary>
        /// Returns null when storage is missing, nothing is stored, or the stored text is not a
        /// valid long.
        /// </summary>
        public long? GetWinRestProcessID()
        {
            if (RestaurantApp.SecureStorage.Current == null)
            {
                return default;
            }

            try
            {
                if (long.TryParse(SecureStorage.Current?.GetKey("WINREST_PROCESS_ID"), out long pid))
                {
                    return pid;
                }

                return default;
            }
            catch (Exception)
            {
                return default;
            }
        }

        public void DeleteAccumulatorToken()
        {
            RestaurantApp.SecureStorage.Current?.DeleteKey("ACCUMULATOR_TOKEN");
        }

        public void DeleteWinRestProcessID()
        {
            RestaurantApp.SecureStorage.Current?.DeleteKey("WINREST_PROCESS_ID");
        }

        #endregion

        #region QueueManagement

        /// <summary>
        /// Returns null on any failure, which callers must tell apart from an empty set of zones.
        /// languageID defaults to 1.
        /// </summary>
        public IEnumerable<QueueZone> GetQueueZones(long storeID, int languageID = 1)
        {
            var path = $"api/QueueManagement/GetZones?storeID={storeID}&languageID={languageID}";

            try
            {
                return Utils.Deserialize<IEnumerable<QueueZone>>(http.getRestResponse(path));
            }
            catch (Exception ex)
            {
                Logging.Log.WriteLine(TraceLevel.Error, ex.Message, "Manager->GetQueueZones");
                return null;
            }
        }

        /// <summary>
        /// The server answers with a collection, and only its first ticket is returned, or null if
        /// it is empty or the call fails.
        /// </summary>
        public QueueTicket TakeQueueTicket(long zoneID, int? people = null, int languageID = 1)
        {
            var path = $"api/QueueManagement/TakeTicketNumber?zoneID={zoneID}&languageID={languageID}";

            // persons is added to the query only when a count is given. For zone 4 with 2 people
            // the path ends in zoneID=4&languageID=1&persons=2.
            if (people != null)
            {
                path += $"&persons={people}";
            }

            try
            {
                // The POST carries an empty form body, because all inputs travel in the query
                // string.
                return Utils.Deserialize<IEnumerable<QueueTicket>>(http.postRestResponse(path, new FormUrlEncodedContent(new Dictionary<string, string>()), false))?.FirstOrDefault();
            }
            catch (Exception ex)
            {
                Logging.Log.WriteLine(TraceLevel.Error, ex.Message, "Manager->TakeQueueTicket");
                return null;
            }
        }

        public IEnumerable<QueueTicket> GetQueueTickets(long? storeID = null, int languageID = 1)
        {
            // A null storeID is interpolated as nothing, giving storeID= with an empty value.
            var path = $"api/QueueManagement/GetTickets?storeID={storeID}&languageID={languageID}";

            try
            {
                return Utils.Deserialize<IEnumerable<QueueTicket>>(http.getRestResponse(path));
            }
            catch (Exception ex)
            {
                Logging.Log.WriteLine(TraceLevel.Error, ex.Message, "Manager->GetQueueTickets");
                return null;
            }
        }

        public QueueTicket GetQueueTicket(long ticketID, int languageID = 1)
        {
            var path = $"api/QueueManagement/GetTicket?ticketID={ticketID}&languageID={languageID}";

            try
            {
                return Utils.Deserialize<QueueTicket>(http.getRestResponse(path));
            }
            catch (Exception ex)
            {
                Logging.Log.WriteLine(TraceLevel.Error, ex.Message, "Manager->GetQueueTicket");
                return null;
            }
        }

        #endregion

        #region chat


        /// <summary>
        /// The single tag is sent as the tags query parameter. The result is null when the request
        /// or parsing fails, and the error is logged.
        /// </summary>
        public IEnumerable<ChatMessage> GetChatMessages(string tag, long externalid)
        {

            IEnumerable<ChatMessage> chatMessages = null;
            var path = $"api/chat/GetChat?tags={tag}&ExternalId={externalid}";

            try
            {
                chatMessages= Utils.Deserialize<IEnumerable<ChatMessage>>(http.getRestResponse(path));

            }
            catch (Exception ex)
            {
                Logging.Log.WriteLine(TraceLevel.Error, ex.Message, "Manager->GetChatMessages");
            }

            
            return chatMessages;
        }


        /// <summary>
        /// Success only means the POST did not throw: the response text is ignored. Any exception
        /// becomes false without logging.
        /// </summary>
        public bool SendChatMessage(ChatMessage chatMessage)
        {

            try
            {
                HttpContent httpContent = new StringContent(JsonConvert.SerializeObject(chatMessage), Encoding.UTF8, "application/json");
                var path = "api/chat/SendMessage";
                http.postRestResponse(path, httpContent, false);    
                return true;
            }
            catch
            {
                return false;
            }
            
        }

        #endregion

        #region Loyalty

        /// <summary>
        /// Returns null when the request or deserialization fails, not an empty list.
        /// </summary>
        public async Task<List<LoyaltyCard>> GetLoyaltyCardsAsync()
        {
            try
            {
                var path = "api/loyalty/GetLoyaltyCards";
                string response = await http.restResponseAsync(HTTPUtils.HTTPMETHOD.GET, path, null);
                return Utils.Deserialize<List<LoyaltyCard>>(response);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// The delete is sent as a GET to the DeleteLoyaltyCard endpoint. true only means no
        /// exception was raised.
        /// </summary>
        public async Task<bool> DeleteLoyaltyCard(long id)
        {
            try
            {
                var path = "api/loyalty/DeleteLoyaltyCard?ID=" + id;
                await http.restResponseAsync(HTTPUtils.HTTPMETHOD.GET, path, null);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// A store counts as using loyalty when its LoyaltySystem is set. Any exception, including
        /// a null store from GetStore, yields false.
        /// </summary>
        public bool UseLoyalty(long storeID)
        {
            try
            {
                var store = StoreObject.GetStore(this, storeID, false);
                return store.store.LoyaltySystem != null;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Get Loyalty Card information
        /// </summary>
        /// <param name="codCard">Card number</param>
        /// <param name="storeId">Store Id</param>
        internal CardInformation GetLoyaltyCardStatus(string codCard, long storeId, bool save, string json = "")
        {
            try
            {
                // save is formatted as True or False by bool.ToString.
                var path = $"api/loyalty/GetLoyaltyCard?storeID={storeId}&cardNumber={codCard}&save={save}";

                // json defaults to an empty string, so the POST may carry an empty body.
                HttpContent httpContent = new StringContent(json, Encoding.UTF8, "application/json");

                return Utils.Deserialize<CardInformation>(http.restResponse(HTTPUtils.HTTPMETHOD.POST, path, httpContent, false));
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Delegates to the current cart with false as its second argument. storeId is not used,
        /// and the returned string is always empty.
        /// </summary>
        public async Task<string> SetLoyaltyCard(string codCard, long storeId)
        {
            await currentCart.SetLoyaltyCard(codCard, false);
            return "";
        }

        /// <summary>
        /// Retries aborting a loyalty transaction saved under LoyaltyToken. The key is deleted only
        /// when the abort request did not throw, so a failed attempt leaves it for the next call.
        /// </summary>
        public void AbortSavedLoyalty()
        {
            if (RestaurantApp.SecureStorage.Current == null)
            {
                return;
            }

            string tokenJSON = RestaurantApp.SecureStorage.Current.GetKey("LoyaltyToken");

            if (string.IsNullOrWhiteSpace(tokenJSON))
            {
                return;
            }

            try
            {
                SavedLoyaltyToken response = Utils.Deserialize<SavedLoyaltyToken>(tokenJSON);
                if (AbortSavedLoyalty(response))
                {
                    RestaurantApp.SecureStorage.Current.DeleteKey("LoyaltyToken");
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Sends the abort as a POST with no body and every value in the query string. true means
        /// only that the call did not throw.
        /// </summary>
        public bool AbortLoyalty(long storeID, string loyaltyToken, string localAppID, string loyaltyCard, int? loyaltySystem)
        {
            try
            {
                string loyaltySystemQueryString = "";

                // With a nullable int, null > 0 is false, so the loyaltySystem parameter is left
                // out for null, zero or negative values.
                if (loyaltySystem > 0)
                {
                    loyaltySystemQueryString = $"&loyaltySystem={loyaltySystem}";
                }

                var path = $"api/loyalty/AbortTransaction?storeID={storeID}&token={loyaltyToken}&transactionLocalAppId={localAppID}&loyaltyCard={loyaltyCard}" + loyaltySystemQueryString;

                http.postRestResponse(path, null, false);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Posts the saved token object, serialized as JSON, to the server. The public
        /// AbortSavedLoyalty uses the result to decide whether to delete the stored key.
        /// </summary>
        bool AbortSavedLoyalty(SavedLoyaltyToken savedLoyalty)
        {
            try
            {
                HttpContent httpContent = new StringContent(Utils.Serialize(savedLoyalty), Encoding.UTF8, "application/json");
                var path = "api/loyalty/AbortSavedLoyaltyTransaction";

                http.postRestResponse(path, httpContent, false);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        #endregion

        #region Kiosk WebSocket

        /// <summary>
        /// Raised for each socket message that deserializes into UpdateData, carrying its Store and
        /// KioskConfiguration.
        /// </summary>
        public event EventHandler<KioskConfigurationUpdateEventArgs> KioskConfigurationUpdateBroadcasted;

        /// <summary>
        /// Created once by ConnectKioskConfigurationUpdateSocket and then reused for reconnects.
        /// </summary>
        RestAppWebSocketClient KioskConfigurationUpdateSocket { get; set; }

        string KioskConfigurationUpdateSocketUrlPath => $"{urlSocket}/UpdateKioskConfiguration";

        /// <summary>
        /// Set by both login methods and cleared by KioskLogout. While it is null,
        /// AcknowledgeWebSocketMessage and UpdateKioskStatus return without sending.
        /// </summary>
        long? KioskID { get; set; }


        #endregion

        #region Kiosk Login

        /// <summary>
        /// The access code is trimmed and upper-cased, so " ab12 " is sent as AB12. A null code
        /// throws inside the try and yields null.
        /// </summary>
        public Kiosk KioskLogin(string accessCode)
        {
            try
            {
                var path = "api/kiosk/get?accessCode=" + accessCode.Trim().ToUpper();

                if (HostSystem.Current?.NETFrameworkRelease != null)
                {
                    path += $"&netFrameworkRelease={HostSystem.Current.NETFrameworkRelease}";
                }

                if (HostSystem.Current?.NETRuntimes != null)
                {
                    path += $"&netRuntimes={HostSystem.Current.NETRuntimes}";
                }

                // A null response or a null Kiosk inside it ends the login with null, before
                // KioskID or the client are touched.
                KioskResponse response = Utils.Deserialize<KioskResponse>(http.getRestResponse(path)); if (response == null)
                {
                    return null;
                }

                var kiosk = response.Kiosk;
                if (kiosk == null)
                {
                    return null;
                }

                // The kiosk object is filled with the configuration, token, fee product ids and
                // other settings that come beside it in the response.
                kiosk.Configuration = response.KioskConfiguration;
                kiosk.AccessToken = response.AccessToken;
                kiosk.TakeAwayFeeProductIds = response.TakeAwayFeeProductIds;
                kiosk.RestaurantFeeProductIds = response.RestaurantFeeProductIds;
                kiosk.BagFeeProductIds = response.BagFeeProductIds;
                kiosk.ProductsTemplates = response.Products_Templates;
                kiosk.MediaSchedules = response.Media_Schedules;
                kiosk.KioskSuggestionFamily = response.KioskSuggestionFamily;
                kiosk.ConfigShowUnavailableProducts = response.ConfigShowUnavailableProducts;
                kiosk.ConfigLoyaltyZalrenoURL = response.ConfigLoyaltyZalrenoURL;
                kiosk.ExternalAPIS = response.ExternalAPIS;

                // The client is reset first with null and then with the new access token, in that
                // order, before the kiosk id is recorded.
                http.Reset(null);
                http.Reset(kiosk.AccessToken);

                KioskID = kiosk.KioskID;

                return kiosk;
            }
            catch (Exception ex)
            {
                Logging.Log.WriteLine(TraceLevel.Error, ex.Message, "Manager->KioskLogin");
                return null;
            }
        }

        /// <summary>
        /// Logs in in two steps. First the access code is exchanged for a token, then the client is
        /// reset with that token so the getv2 request goes out under it.
        /// </summary>
        public Kiosk KioskLoginV2(string accessCode)
        {
            try
            {
                var path = "api/kiosk/getaccesstoken?accessCode=" + accessCode.Trim().ToUpper();
                var accessTokenResponse = Utils.Deserialize<AccessTokenResponse>(http.getRestResponse(path));

                if (accessTokenResponse == null)
                {
                    return null;
                }

                // This reset happens before getv2 is called. If getv2 then fails, the client keeps
                // the new token while null is returned.
                http.Reset(accessTokenResponse.AccessToken);


                path = "api/kiosk/getv2";
                // The first parameter opens the query with ? and the second checks for it. With
                // both set the path is getv2?netFrameworkRelease=X&netRuntimes=Y; with only
                // runtimes it is getv2?netRuntimes=Y.
                if (HostSystem.Current?.NETFrameworkRelease != null)
                {
                    path += $"?netFrameworkRelease={HostSystem.Current.NETFrameworkRelease}";
                }

                if (HostSystem.Current?.NETRuntimes != null)
                {
                    path += (path.Contains("?") ? "&" : "?") + $"netRuntimes={HostSystem.Current.NETRuntimes}";
                }

                var response = Utils.Deserialize<KioskResponse>(http.getRestResponse(path));
                if (response == null)
                {
                    return null;
                }

                var kiosk = response.Kiosk;
                if (kiosk == null)
                {
                    return null;
                }

                kiosk.AccessToken = accessTokenResponse.AccessToken;
                kiosk.Configuration = response.KioskConfiguration;
                kiosk.TakeAwayFeeProductIds = response.TakeAwayFeeProductIds;
                kiosk.RestaurantFeeProductIds = response.RestaurantFeeProductIds;
                kiosk.BagFeeProductIds = response.BagFeeProductIds;
                kiosk.ProductsTemplates = response.Products_Templates;
                kiosk.MediaSchedules = response.Media_Schedules;
                kiosk.KioskSuggestionFamily = response.KioskSuggestionFamily;
                kiosk.ConfigShowUnavailableProducts = response.ConfigShowUnavailableProducts;
                kiosk.ConfigLoyaltyZalrenoURL = response.ConfigLoyaltyZalrenoURL;
                kiosk.ExternalAPIS = response.ExternalAPIS;

                this.KioskID = kiosk.KioskID;

                return kiosk;
            }
            catch (Exception ex)
            {
                Logging.Log.WriteLine(TraceLevel.Error, ex.Message, "Manager->KioskLoginV2");
                return null;
            }
        }



        /// <summary>
        /// Clearing KioskID stops later acknowledgements and status updates. The socket and the
        /// client token are left as they are.
        /// </summary>
        public void KioskLogout()
        {
            KioskID = null;
        }

        /// <summary>
        /// async void, so callers cannot await it and every exception, such as a bad socket URL, is
        /// swallowed here. An already connected socket is left alone.
        /// </summary>
        public async void ConnectKioskConfigurationUpdateSocket()
        {
            try
            {
                if (this.KioskConfigurationUpdateSocket != null && this.KioskConfigurationUpdateSocket.IsConnected)
                {
                    return;
                }

                // The client and its OnMessage handler are created together only once, so
                // reconnecting never adds a second subscription.
                if (this.KioskConfigurationUpdateSocket == null)
                {
                    var uri = new Uri(this.KioskConfigurationUpdateSocketUrlPath);

                    this.KioskConfigurationUpdateSocket = new RestAppWebSocketClient(uri);
                    this.KioskConfigurationUpdateSocket.OnMessage += KioskConfigurationUpdateSocketOnMessageEvent;
                }

                // Closing before connecting makes a stale, disconnected client start over.
                await this.KioskConfigurationUpdateSocket.CloseAsync();
                await this.KioskConfigurationUpdateSocket.ConnectAsync();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// A message that cannot be parsed is logged and dropped without acknowledgement. A parsed
        /// one is broadcast, then acknowledged.
        /// </summary>
        void KioskConfigurationUpdateSocketOnMessageEvent(string obj)
        {
            UpdateData updateData = null;
            try
            {
                updateData = Utils.Deserialize<UpdateData>(obj);
            }
            catch (Exception ex)
            {
                Logging.Log.WriteLine(TraceLevel.Error, ex.Message, "Manager->KioskConfigurationUpdateSocketOnMessageEvent");
            }

            if (updateData == null)
            {
                return;
            }

            KioskConfigurationUpdateEventArgs eventArgs = new KioskConfigurationUpdateEventArgs(updateData.Store, updateData.KioskConfiguration);

            KioskConfigurationUpdateBroadcasted?.Invoke(this, eventArgs);

            // Acknowledges with no data-update time and the current local time as the
            // configuration-update time.
            AcknowledgeWebSocketMessage(null, DateTime.Now);
        }

        /// <summary>
        /// A null date is formatted as nothing, leaving that query value empty. A set date uses
        /// 24-hour yyyy-MM-dd HH:mm:ss local time. Errors are swallowed.
        /// </summary>
        public async void AcknowledgeWebSocketMessage(DateTime? dataUpdate, DateTime? kioskConfigurationUpdate)
        {
            if (KioskID == null)
            {
                return;
            }

            try
            {
                var path = $"api/kiosk/acknowledgesocketmessage?kioskID={KioskID}&dataUpdate={dataUpdate?.ToString("yyyy-MM-dd HH:mm:ss")}&kioskConfigurationUpdate={kioskConfigurationUpdate?.ToString("yyyy-MM-dd HH:mm:ss")}";
                await http.restResponseAsync(HTTPUtils.HTTPMETHOD.POST, path, null);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Forwards the given status JSON unchanged as the POST body. It skips the call when no
        /// kiosk is logged in or the text is blank.
        /// </summary>
        public async void UpdateKioskStatus(string winrestStatusResponseJSON)
        {
            if (KioskID == null || string.IsNullOrWhiteSpace(winrestStatusResponseJSON))
            {
                return;
            }

            try
            {
                await http.restResponseAsync(HTTPUtils.HTTPMETHOD.POST, $"api/kiosk/UpdateKioskStatus?kioskID={KioskID}", new StringContent(winrestStatusResponseJSON, Encoding.UTF8, "application/json"));
            }
            catch (Exception)
            {
            }
        }

        #endregion

        #region Vale Refeição

        /// <summary>
        /// Returns 0 when the response is empty, fails to parse or the request throws, so 0 also
        /// stands for an unknown balance.
        /// </summary>
        public decimal GetPendingBalanceFromNFCSerialNumber(string serialNumber, long? storeId, string sandbox)
        {
            decimal balance = 0;
            var path = $"api/query/Get360NFCBraceletBalance?braceletNumber={serialNumber}&storeID={storeId}&sandbox={sandbox}";

            try
            {
                
                string responseString = http.getRestResponse(path);

                if (!string.IsNullOrEmpty(responseString)) { 

                    PendingBalance response = JsonConvert.DeserializeObject<PendingBalance>(responseString);
                    // If response is non-null but its data is null, reading balance throws, and
                    // the catch logs the error and leaves 0.
                    balance = response?.data.balance ?? 0;
                }
            }
            catch (Exception ex)
            {
                Logging.Log.WriteLine(TraceLevel.Error, ex.Message, "Manager->GetPendingBalanceFromNFCSerialNumber");
            }

            return balance;
        }

        /// <summary>
        /// Flattens the transactions of every returned data entry into one list. On failure the
        /// error is logged and the list built so far, possibly empty, is returned.
        /// </summary>
        public List<Transactions360> Get360TransactionHistoryFromNFCSerialNumber(string serialNumber, long? storeId, string sandbox)
        {
            string path = $"api/query/Get360NFTransactionHistory?braceletNumber={serialNumber}&storeID={storeId}&sandbox={sandbox}";

            var transactions360s = new List<Transactions360>();

            try
            {
                List<Data360> data = JsonConvert.DeserializeObject<TransactionHistory>(http.getRestResponse(path))?.data;

                if (data != null && data.Any())
                {
                    foreach (var data360 in data)
                    {
                        // transactions is walked by index, so each entry's transactions must be
                        // set and indexable; a null one throws into the catch.
                        for (int i = 0; i < data360.transactions.Count(); i++)
                        {
                            transactions360s.Add(data360.transactions[i]);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.Log.WriteLine(TraceLevel.Error, ex.Message, "Manager->Get360TransactionHistoryFromNFCSerialNumber");
            }

            return transactions360s;
        }

        #endregion

        #region Is Working Properties

        public DateTime? KioskUpdateDate { get; set; }

        /// <summary>
        /// Check current store has any product present in the given list
        /// </summary>
        /// <param name="ProductToCheck">The list id of the products to check</param>
        public bool CheckValidProducts(StoreObject storeObj, List<long> ProductToCheck)
        {
            var products = GetProducts(storeObj, true, false);
            if (products?.Any(q => ProductToCheck?.Any(x => x == q.product.ProductID) == true) == true)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns null when the request or parsing fails, after logging the error.
        /// </summary>
        public List<AxisResponse> GetAxisOccupancy(long storeID)
        {
            List<AxisResponse> axisOcc = null;

            var path = "api/axis/get?storeID="+ storeID;

            try
            {
                axisOcc = Utils.Deserialize<List<AxisResponse>>(http.getRestResponse(path));
            }
            catch (Exception ex)
            {
                Logging.Log.WriteLine(TraceLevel.Error, ex.Message, "Manager->GetAxisOccupancy");
            }

            return axisOcc;
        }

        #endregion

        #region QueryMethods

        /// <summary>
        /// dateTime and storeID are appended only when given. For language 1 and store 5 the path
        /// is GetProductHighlights?languageID=1&amp;storeID=5.
        /// </summary>
        public IEnumerable<SectionProductHighlight> GetProductHighlights(int languageID = 1, DateTime? dateTime = null, long? storeID = null)
        {
            IEnumerable<SectionProductHighlight> productHighlights = null;
            var path = $"api/query/GetProductHighlights?languageID={languageID}";

            if (dateTime != null)
            {
                // In the custom format, T is not a specifier and is copied as a literal separator
                // between date and 24-hour time.
                path += $"&dateTime={dateTime.Value.ToString("yyyy-MM-ddTHH:mm:ss")}";
            }

            if (storeID != null)
            {
                path += $"&storeID={storeID}";
            }

            try
            {
                productHighlights = Utils.Deserialize<IEnumerable<SectionProductHighlight>>(http.getRestResponse(path));
            }
            catch (Exception ex)
            {
                Logging.Log.WriteLine(TraceLevel.Error, ex.Message, "Manager->GetProductHighlights");
            }

            return productHighlights;
        }
        #endregion
    }
}
