/*
 * Connects the app's customer actions to the REST backend: addresses, ratings, photos,
 * reservations, device registration, the cart, transaction history, advertising, employee login
 * and payments. Most methods build a URL or body, send it through the shared `http` client, and
 * deserialize the reply. Most turn an exception into a logged error and return null, false or a
 * failure result. Payment methods share one path. A provider method fills a
 * `NewTransactionPayModel`, and `Pay` posts it and parses the reply with `ParseOrderResponse`.
 * Some providers then call `GetPaymentConfirmation`, which polls the payment state and, on
 * success, clears the stored accumulator token and process id.
 */
using Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RestaurantApp.Model;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace RestaurantApp
{
    public partial class Manager
    {
        /// <summary>
        /// Posts a new address for the current client and returns the address the server sends
        /// back, or null when the call or deserialization throws. The JSON is assembled by hand.
        /// `JsonConvert.ToString` quotes and escapes each value, so a null city is sent as
        /// "City":"" rather than being left out.
        /// </summary>
        public Address UserAddAddress(string city, string street, string zipCode, string zipCodeCity, string description = null, decimal? latitude = null, decimal? longitude = null)
        {
            string json = "";
            json += "{";
            json += "\"City\":" + JsonConvert.ToString(city ?? "") + ",";

            // Description is the only optional field, and it is left out entirely when null. Every
            // field up to Street ends with a comma, so ZipCodeCity must stay last to close the
            // object without a trailing comma.
            if (description != null)
            {
                json += "\"Description\":" + JsonConvert.ToString(description) + ",";
            }

            json += "\"Street\":" + JsonConvert.ToString(street ?? "") + ",";
            json += "\"ZipCode\":" + JsonConvert.ToString(zipCode ?? "") + ",";
            json += "\"ZipCodeCity\":" + JsonConvert.ToString(zipCodeCity ?? "") + "}";

            try
            {
                HttpContent content = new StringContent(json, Encoding.UTF8, "application/json");

                // A failed post or an unparsable reply lands in the catch and gives null instead
                // of an exception.
                return Utils.Deserialize<Address>(http.postRestResponse("api/client/addAddress", content));
            }
            catch (Exception ex)
            {
                Logging.Log.WriteLine(TraceLevel.Error, ex.Message, "Manager->UserAddAddress");
            }
            return null;
        }

        /// <summary>
        /// Gives an empty list rather than null when no user is logged in, so callers can enumerate
        /// the result without a null check.
        /// </summary>
        public List<Rating> GetUserRatings()
        {
            if (user == null) return new List<Rating>();

            return Rating.GetRatings(this, 3, user.client_id);
        }

        /// <summary>
        /// Clears loyalty data locally first, when a loyalty manager exists, and then asks the
        /// server to forget the client. The result is true only when the server call returns
        /// non-null and nothing throws.
        /// </summary>
        public bool ForgetClient()
        {
            try
            {
                if (LoyaltyManager != null)
                {
                    LoyaltyManager.ForgetClient();
                }

                if (http.postRestResponse("api/client/forgetClient", null) == null)
                    return false;

                return true;
            }
            catch (Exception ex)
            {
                Logging.Log.WriteLine(TraceLevel.Error, ex.Message, "Manager->ForgetClient");
                return false;
            }
        }

        /// <summary>
        /// Uploads the photo, then points the profile at the returned file name through
        /// `UpdateUserProfile`. It returns true only when both steps succeed. A missing profile, a
        /// blank file name or any exception gives false.
        /// </summary>
        public bool UploadUserPhoto(byte[] photoBytes)
        {
            if (userProfile == null) return false;

            try
            {
                string fileName = HTTPUtils.UploadPhoto(photoBytes, user.client_id);

                if (string.IsNullOrWhiteSpace(fileName)) return false;

                var newUserProfile = userProfile;
                // The previous image name is kept so it can be written back if the profile update
                // returns null.
                string image = newUserProfile.Image;
                newUserProfile.Image = fileName;
                // A refused update leaves the shared profile with its old image.
                if (UpdateUserProfile(newUserProfile) == null)
                {
                    newUserProfile.Image = image;
                    return false;
                }
            }
            catch (Exception ex)
            {
                Logging.Log.WriteLine(TraceLevel.Error, ex.Message, "Manager->UploadUserPhoto");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Thin wrapper that passes this manager to `Reservation.NewReservation`, so the
        /// reservation code can use its HTTP client and user state.
        /// </summary>
        public Reservation.ReservationResult NewReservation(StoreObject store,
                                                            string name,
                                                            DateTime date,
                                                            short people,
                                                            string notes,
                                                            string phone)
        {
            return Reservation.NewReservation(this,
                                              store,
                                              name,
                                              date,
                                              people,
                                              notes,
                                              phone);
        }

        /// <summary>
        /// Both filters are optional and are handed to `Reservation.GetReservations` as they are.
        /// </summary>
        public List<Reservation> GetReservations(long? reservationId = null,
                                                 DateTime? sinceDate = null)
        {
            return Reservation.GetReservations(this,
                                               reservationId,
                                               sinceDate);
        }

        public bool CancelReservation(long reservationId)
        {
            return Reservation.CancelReservation(this, reservationId);
        }

        /// <summary>
        /// Asks the server for free reservation slots at a store within a date range, for a party
        /// of `peopleToAdd`. It returns null when the request or deserialization fails.
        /// </summary>
        public List<DateTime> GetReservationFreeSlots(long storeID,
                                                      DateTime startDate,
                                                      DateTime endDate,
                                                      short peopleToAdd,
                                                      short? reservationType = null)
        {
            // Dates are formatted as yyyy-MM-dd, so any time of day on `startDate` or `endDate` is
            // dropped from the query.
            string url = string.Format("api/reservation/GetFreeSlots?storeID={0}&startDate={1}&endDate={2}&peopleToAdd={3}",
                storeID,
                startDate.ToString("yyyy-MM-dd"),
                endDate.ToString("yyyy-MM-dd"),
                peopleToAdd);

            // `reservationType` is added as an extra query parameter only when supplied, and
            // otherwise the server default applies.
            if (reservationType != null)
            {
                url += string.Format("&reservationType={0}", reservationType);
            }

            try
            {
                return Utils.Deserialize<List<DateTime>>(http.getRestResponse(url));
            }
            catch (Exception ex)
            {
                Logging.Log.WriteLine(TraceLevel.Error, ex.Message, "Manager->GetReservationFreeSlots");
                return null;
            }
        }

        /// <summary>
        /// Collects the platform, UUID, FCM token, device name and model from the device helpers.
        /// Unlike the public overload, it does not log the user in first unless asked.
        /// </summary>
        private void RegisterDevice(bool userLogin = false)
        {
            RegisterDevice(GetDevicePlatform(), GetUUID(), GetFCMToken(), GetDeviceName(), GetDeviceModel(), userLogin);
        }

        /// <summary>
        /// Registers this device and its push token with the server, linking it to the client when
        /// one is logged in. The chosen device id is saved locally and in `DeviceUID` before the
        /// request is sent, so a failed post still leaves local state updated.
        /// </summary>
        public void RegisterDevice(PlatformEnum platform, string deviceUID, string FCMToken, string deviceName, string deviceModel, bool userLogin = true)
        {
            List<KeyValuePair<string, string>> nvc = new List<KeyValuePair<string, string>>();

            // Logging in first lets the client id below come from a fresh user record.
            if (userLogin)
            {
                UserLogin(false, false);
            }

            string id = GetUUID();
            // Skips registration when a stored UUID exists, the FCM token is unchanged from the
            // stored one, and no client id is known. In that case there is nothing new to tell the
            // server.
            if (id != null && FCMToken != null && FCMToken == GetFCMToken() && user?.client_id == null)
            {
                return;
            }

            if (platform == PlatformEnum.Android)
            {
                // On Android a missing UUID, or one shorter than 20 characters, is replaced with a
                // new GUID string of 36 characters.
                if (string.IsNullOrWhiteSpace(id) || id.Length < 20)
                {
                    id = System.Guid.NewGuid().ToString();
                }
            }

            // A stored or generated id always wins over the `deviceUID` argument. The argument is
            // used only when `id` is empty.
            if (!String.IsNullOrEmpty(id))
                deviceUID = id;

            SaveDeviceInfo((int)platform, deviceUID, FCMToken, deviceName, deviceModel);
            DeviceUID = deviceUID;

            nvc.Add(new KeyValuePair<string, string>("platformId", ((int)platform).ToString()));
            nvc.Add(new KeyValuePair<string, string>("deviceUID", deviceUID));
            nvc.Add(new KeyValuePair<string, string>("FCMToken", FCMToken));
            // `clientId`, `deviceName` and `deviceModel` are sent only when present. Platform,
            // device UID and FCM token are always part of the form.
            if (user != null)
                nvc.Add(new KeyValuePair<string, string>("clientId", user.client_id.ToString()));
            if (deviceName != null)
                nvc.Add(new KeyValuePair<string, string>("deviceName", deviceName));
            if (deviceModel != null)
                nvc.Add(new KeyValuePair<string, string>("deviceModel", deviceModel));

            // Registration errors are logged with the full exception message and never reach the
            // caller.
            try
            {
                HttpContent content = new FormUrlEncodedContent(nvc);
                http.postRestResponse("api/device/register", content);
            }
            catch (Exception ex)
            {
                Logging.Log.WriteLine(TraceLevel.Error, Utils.GetFullMessage(ex), "Manager->RegisterDevice");
            }
        }
        /// <summary>
        /// Binds the current cart to a store, creating the cart when none exists. A `StoreId` of 0
        /// means the cart is not yet tied to a store. For example, a cart at store 5 asked for
        /// store 7 throws, while a cart with `StoreId` 0 simply takes the new id.
        /// </summary>
        public void CreateCart(long storeId, bool isKiosk = false)
        {
            if (CurrentCart == null)
            {
                currentCart = new Cart(storeId, this);
            }

            if (CurrentCart.StoreId != 0 && CurrentCart.StoreId != storeId)
            {
                throw new Exception("invalid Store for this cart");
            }
            if (CurrentCart.StoreId == 0)
            {
                currentCart.StoreId = storeId;
            }

            // The kiosk flag is overwritten on every call, including when the cart already
            // existed.
            currentCart.IsKiosk = isKiosk;
        }
        /// <summary>
        /// Empties the current cart through its `Clean` method.
        /// </summary>
        public void DeleteCart(long storeId)
        {
            currentCart.Clean();
        }
        #region Transaction

        /// <summary>
        /// Fetches one transaction. When a payment identifier is given, the request carries 0 as
        /// the transaction id together with that identifier instead of `transactionID`.
        /// </summary>
        public Transaction GetTransaction(long transactionID, string paymentidentifier = null)
        {
            string url;
            if (string.IsNullOrEmpty(paymentidentifier))
            {
                url = "api/transaction/get?transactionID=" + transactionID.ToString();
            }
            else
            {
                url = string.Format("api/transaction/get?transactionID={0}&paymentidentifier={1}", 0, paymentidentifier);
            }

            // This check runs outside the try, so a missing user reaches the caller as a
            // `UserException`. A failed request only returns null.
            if (user == null) throw new UserException("User not found");

            try
            {
                return Utils.Deserialize<Transaction>(http.getRestResponse(url));
            }


            catch (Exception ex)
            {
                Logging.Log.WriteLine(TraceLevel.Error, ex.Message, "Manager->GetTransaction");
            }
            return null;
        }
        /// <summary>
        /// Get List of Transactions
        /// </summary>
        /// <param name="transactionID">Filter any of these</param>
        /// <param name="localID">Filter any of these</param>
        /// <param name="storeID">Filter any of these</param>
        /// <param name="statusID">Filter any of these</param>
        /// <param name="count">Filter any of these</param>
        /// <returns></returns>
        public List<Transaction> GetTransactionsHistory(long? transactionID = null,
                                                        Guid? localID = null,
                                                        long? storeID = null,
                                                        short? statusID = null,
                                                        int? count = null)
        {
            List<Transaction> transactions = new List<Transaction>();
            string url = "api/transaction/history";

            // Throws before any request when no user is logged in. Failures after this point
            // return null, not an empty list.
            if (user == null) throw new UserException("User not found");

            // A transaction id of zero or below is treated as absent. Because this filter is
            // checked first, it can only ever use '?'.
            if (transactionID != null && transactionID > 0)
            {
                url += "?transactionId=" + transactionID.ToString();
            }

            if (localID != null)
            {
                // The URL still ending with "history" means no parameter has been added yet. The
                // same test repeats for each later filter.
                if (url.EndsWith("history"))
                {
                    url += "?localAppId=" + localID.ToString();
                }
                else
                {
                    url += "&localAppId=" + localID.ToString();
                }
            }

            if (storeID != null)
            {
                if (url.EndsWith("history"))
                {
                    url += "?storeID=" + storeID.ToString();
                }
                else
                {
                    url += "&storeID=" + storeID.ToString();
                }
            }

            if (statusID != null)
            {
                if (url.EndsWith("history"))
                {
                    url += "?statusID=" + statusID.ToString();
                }
                else
                {
                    url += "&statusID=" + statusID.ToString();
                }
            }

            if (count != null)
            {
                if (url.EndsWith("history"))
                {
                    url += "?count=" + count.ToString();
                }
                else
                {
                    url += "&count=" + count.ToString();
                }
            }

            try
            {
                transactions = Utils.Deserialize<List<Transaction>>(http.getRestResponse(url));
                // The result is sorted newest first by `Transaction_Date`, whatever order the
                // server returns.
                transactions = transactions.OrderByDescending(x => x.Transaction_Date).ToList();
            }
            catch (Exception ex)
            {
                Logging.Log.WriteLine(TraceLevel.Error, Utils.GetFullMessage(ex), "Manager->GetTransactionsHistory");
                return null;
            }
            return transactions;
        }

        #endregion Transaction

        /// <summary>
        /// From TransactionHistory to Cart
        /// </summary>
        /// <param name="order"></param>
        /// <returns></returns>
        public bool CopyTransactionToCart(Transaction order)
        {
            try
            {
                CreateCart(order.StoreID);
                // Each ordered product is matched by `ProductID` against the store's current
                // catalogue, and the stored quantity is truncated to int.
                List<SectionProductObject> products = GetProducts(CurrentCart.Store);

                foreach (var product in order.Products)
                {
                    // The per-item `addedProducts` and `errorMessages` are discarded, so an item
                    // that fails to add does not change the result.
                    CurrentCart.Add(products.FirstOrDefault(query => query.product.ProductID == product.ProductId), (int)product.Quantity, out List<SectionProductObject> addedProducts, out string errorMessages);
                }
            }
            catch
            {
                return false;
            }

            return true;
        }
        /// <summary>
        /// Get a UserProfile Advertising.
        /// </summary>
        /// <returns>UserProfile Advertising.</returns>
        public Advertising GetAdvertisingForApp()
        {
            return (from x in GetAdvertising().Result 
                    where x.BrandId == null &&
                    x.CompanyId == null &&
                    x.ShoppingId == null &&
                    x.LanguageId == CurrentLanguage.LanguageID
                    select x).FirstOrDefault();
        }

        /// <summary>
        /// Get a UserProfile Advertising.
        /// </summary>
        /// <returns>UserProfile Advertising.</returns>
        public async Task<Advertising> GetAdvertisingForShopping(long shoppingId)
        {
            List<Advertising> allAdvertising = null;
            Advertising shoppingAdvertising = null;
            allAdvertising = await GetAdvertising();

            // `ToList` creates a new list, so the `Remove` below affects only this local copy and
            // never the cached list.
            allAdvertising = allAdvertising.Where(x => x.ShoppingId == shoppingId).ToList();
            if (allAdvertising != null && allAdvertising.Count > 0)
            {
                shoppingAdvertising = allAdvertising[0];
                allAdvertising.Remove(shoppingAdvertising);
                return shoppingAdvertising;
            }

            return null;
        }

        /// <summary>
        /// Get a UserProfile Advertising.
        /// </summary>
        /// <returns>UserProfile Advertising.</returns>
        public async Task<List<Advertising>> GetAdvertising()
        {
            if (_ADVERTISING_.Count > 0) return _ADVERTISING_[0];

            var result = await Advertising.GetAll(this);
            _ADVERTISING_.Add(0, result);
            return _ADVERTISING_[0];
        }
        /// <summary>
        /// Activates User Client Shopping code
        /// </summary>
        /// <returns></returns>
        public bool ActivateShoppingCode(string code)
        {
            try
            {
                http.postRestResponse("api/client/logistic/activatecode/" + code, null);
                UpdateUser(true);
                return true;
            }

            catch (Exception ex)
            {
                Logging.Log.WriteLine(TraceLevel.Error, ex.Message, "Manager->ActivateShoppingCode");
                return false;
            }
        }

        /// <summary>
        /// On success, stores the employee token and rebuilds the HTTP client around it. Later
        /// requests are then sent as that employee. It returns false when the reply deserializes to
        /// null or anything throws.
        /// </summary>
        public bool EmployeeLogin(string username, string password)
        {
            // Both credentials are sent in the form body, and null is sent as an empty value.
            string url = "api/employee/Login";
            try
            {
                HttpContent content = new FormUrlEncodedContent(new Dictionary<string, string> { { "username", username ?? "" }, { "password", password ?? "" } });
                string resp = http.postRestResponse(url, content, false);
                userLoginEmployee = Utils.Deserialize<UserLoginEmployee>(resp);
                if (userLoginEmployee != null)
                {
                    SaveToken(userLoginEmployee);
                    // The parameterless `Reset` comes first, and the second `Reset` then sets the
                    // new access token on the client.
                    http.Reset();
                    http.Reset(userLoginEmployee.access_token);
                }

                else
                {
                    return false;
                }
            }

            catch (Exception ex)
            {
                Logging.Log.WriteLine(TraceLevel.Error, ex.Message, "Manager->EmployeeLogin");
                return false;
            }
            return true;
        }

        public List<StoreObject> GetEmployeeStores()
        {
            return StoreObject.GetEmployeeStores(this);
        }

        /// <summary>
        /// Sends a payment model as JSON to the pay endpoint and converts the reply into an
        /// `OrderResponse`. Any exception, including a parse failure in `ParseOrderResponse`,
        /// becomes `StoreCommunicationFailure`.
        /// </summary>
        private OrderResponse Pay(NewTransactionPayModel payModel)
        {
            try
            {
                // Payment codes for StripeCard and CreditCard are answered with `PaymentFailed` at
                // once, without contacting the server.
                if (payModel.PaymentCode == (int)PaymentMethodStore.PayMethodEnum.StripeCard || payModel.PaymentCode == (int)PaymentMethodStore.PayMethodEnum.CreditCard)
                {
                    return new OrderResponse() { Result = Cart.ValidationResult.PaymentFailed };
                }

                HttpContent content = new StringContent(JsonConvert.SerializeObject(payModel), Encoding.UTF8, "application/json");
                return ParseOrderResponse(http.postRestResponse("api/transaction/pay", content));
            }
            catch (Exception ex)
            {
                Logging.Log.WriteLine(TraceLevel.Error, ex.Message, "Manager->Pay");
                return new OrderResponse() { Result = Cart.ValidationResult.StoreCommunicationFailure };
            }
        }

        /// <summary>
        /// Maps the pay endpoint's JSON to an `OrderResponse` whose `Result` is always OK.
        /// Callback, ShortTransactionId, Token and WinRestProcessID may be absent. TransactionId,
        /// TransactionPaymentId, ExternalAccumulator and LoyaltyToken are read without a null
        /// check, so a reply missing any of them throws.
        /// </summary>
        public static OrderResponse ParseOrderResponse(string response)
        {
            JObject responseObject = JObject.Parse(response);
            var callback = responseObject["Callback"]?.ToString();
            var shortTransactionID = responseObject["ShortTransactionId"]?.ToString();
            var token = responseObject["Token"]?.ToString();
            long? externalAccId = null;

            // WinRestProcessID stays null when it is missing or not a valid long.
            var tmpExternalAccId = responseObject["WinRestProcessID"];
            if (tmpExternalAccId != null)
            {
                if (long.TryParse(tmpExternalAccId.ToString(), out long wrpid))
                {
                    externalAccId = wrpid;
                }
            }

            // A value that does not parse as a long leaves the id at 0 rather than throwing.
            long.TryParse(responseObject["TransactionId"].ToString(), out long transactionId);
            long.TryParse(responseObject["TransactionPaymentId"].ToString(), out long transactionPaymentId);

            return new OrderResponse()
            {
                Callback = callback,
                TransactionID = transactionId,
                ExternalAccumulator = responseObject["ExternalAccumulator"].ToString(),
                ShortTransactionID = shortTransactionID,
                TransactionPaymentID = transactionPaymentId,
                Token = token,
                LoyaltyToken = responseObject["LoyaltyToken"].ToString(),
                WinRestProcessID = externalAccId,
                Result = Cart.ValidationResult.OK
            };
        }

        /// <summary>
        /// transactionStatus {not payed,success,error,wait,accepted}
        /// </summary>
        /// <param name="transactionID"></param>
        /// <returns></returns>
        public Cart.PaymentResult GetPaymentConfirmation(long transactionID, PaymentMethodStore paymentMethodStore, DateTime? cardExpiryDate = null)
        {
            string METHOD = "Manager->GetPaymentConfirmation";
            string url = $"api/transaction/payment/get?transactionId={transactionID}";

            // The request goes through a clone of the shared client created with the argument 2 *
            // 60, which is 120.
            HTTPUtils tmpHttpRequest = http.Clone(2 * 60);
            string token = null;

            try
            {
                JObject responseObject = JObject.Parse(tmpHttpRequest.getRestResponse(url));
                var paid = responseObject["Paid"].ToString();
                var LatestResultCode = responseObject["LatestResultCode"].ToString();
                var ShortTransactionId = responseObject["ShortTransactionId"].ToString();

                if (responseObject.TryGetValue("Token", out JToken tokenTmp))
                {
                    token = tokenTmp.ToString();
                }

                // Newtonsoft renders a JSON boolean true as "True", which is what this comparison
                // expects.
                if (paid == "True")
                {
                    // A token in a paid reply is kept as a saved card under the method's
                    // `ExternalAPIKey`. A failure while saving is only logged and does not change
                    // the success result.
                    if (!string.IsNullOrEmpty(token))
                    {
                        try
                        {
                            CreditCard card = new CreditCard
                            {
                                StoreId = paymentMethodStore.StoreId,
                                Description = null,
                                CustomerId = token,
                                SourceId = "",
                                ExpireDate = cardExpiryDate ?? new DateTime(2099, 1, 1),
                                BankEntity = paymentMethodStore.ExternalAPIKey
                            };

                            SaveCard(card, paymentMethodStore.ExternalAPIKey);
                        }
                        catch (Exception e)
                        {
                            Log.WriteLine(TraceLevel.Error, e.Message, METHOD);
                        }
                    }

                    // After a confirmed payment, the stored accumulator token and WinRest process
                    // id are cleared so the next order starts without them.
                    DeleteAccumulatorToken();
                    DeleteWinRestProcessID();
                    return Cart.PaymentResult.success;
                }
                else if (LatestResultCode == "REJECTED" || LatestResultCode == "CANCELED")
                {
                    return Cart.PaymentResult.rejected;
                }
            }
            catch (Exception ex)
            {
                Logging.Log.WriteLine(TraceLevel.Error, ex.Message, METHOD);
            }
            return Cart.PaymentResult.wait;
        }

        /// <summary>
        /// Pays with an already saved card by sending its customer id and source id joined by
        /// '&amp;'. The card is not saved again. A null card gives `PaymentFailed` without any
        /// request.
        /// </summary>
        public OrderResponse PayWithStripe(PaymentMethodStore paymentMethodStore,
                                           CreditCard creditCard,
                                           DateTime orderDateTime,
                                           string taxNumber = null,
                                           string clientName = null,
                                           string clientAddress = null)
        {
            if (creditCard == null)
            {
                return new OrderResponse() { Result = Cart.ValidationResult.PaymentFailed };
            }

            return PayWithStripe(paymentMethodStore: paymentMethodStore,
                                 token: creditCard.CustomerId + "&" + creditCard.SourceId,
                                 orderDateTime: orderDateTime,
                                 saveCard: false,
                                 null,
                                 null,
                                 null,
                                 taxNumber,
                                 clientName,
                                 clientAddress);
        }
        /// <summary>
        /// Pays through the card flow and then confirms the payment. A failed `Pay` is returned
        /// unchanged. After `Pay` succeeds, any confirmation other than success, including wait,
        /// becomes `PaymentFailed`.
        /// </summary>
        public OrderResponse PayWithStripe(PaymentMethodStore paymentMethodStore,
                                           string token,
                                           DateTime orderDateTime,
                                           bool saveCard,
                                           string cardDescription,
                                           int? year,
                                           int? month,
                                           string taxNumber = null,
                                           string clientName = null,
                                           string clientAddress = null)
        {
            // The "&SaveCard" suffix on the token tells the server to return a reusable card
            // token.
            if (saveCard)
            {
                token += "&SaveCard";
            }

            OrderResponse response = Pay(new NewTransactionPayModel
            {
                AccumulatorToken = QRCode,
                DeviceUID = DeviceUID,
                StoreId = paymentMethodStore.StoreId,
                IsClientUser = true,
                DeliveryType = (int)NewTransactionPayModel.DeliveryOption.TakeAway,
                Date = orderDateTime,
                PaymentCode = paymentMethodStore.MethodTypeId,
                InvoiceTaxNumber = taxNumber,
                InvoiceName = clientName,
                InvoiceAddress = clientAddress,
                Token = token
            });

            if (response.Result != Cart.ValidationResult.OK)
            {
                return response;
            }

            if (GetPaymentConfirmation(response.TransactionID, paymentMethodStore) == Cart.PaymentResult.success)
            {
                try
                {
                    // The returned token is split on '&' into customer id and source id. The
                    // expiry is the first day of the month after the given month and year, so
                    // month 3 gives the first of month 4, and month 12 gives January of the next
                    // year. A missing year or month throws here, and the error is only logged.
                    if (saveCard && response.Token != null)
                    {
                        CreditCard card = new CreditCard
                        {
                            StoreId = paymentMethodStore.StoreId,
                            Description = cardDescription,
                            CustomerId = response.Token.Split('&')[0],
                            SourceId = response.Token.Split('&')[1],
                            ExpireDate = new DateTime(year.Value, month.Value, 1).AddMonths(1),
                            BankEntity = paymentMethodStore.ExternalAPI
                        };

                        SaveCard(card, paymentMethodStore.ExternalAPI);
                    }
                }
                catch (Exception ex)
                {
                    Logging.Log.WriteLine(TraceLevel.Error, ex.Message, "Manager->PayWithStripe");
                }

                response.Result = Cart.ValidationResult.OK;
            }
            else
            {
                response.Result = Cart.ValidationResult.PaymentFailed;
            }

            return response;
        }

        /// <summary>
        /// Starts a SIBS payment. Confirmation is left to a later call to `GetSIBSConfirmation`, so
        /// the returned response only says whether the transaction was created.
        /// </summary>
        public OrderResponse PayWithSIBS(PaymentMethodStore paymentMethodStore,
                                         DateTime orderDateTime,
                                         string taxNumber = null,
                                         string clientName = null,
                                         string clientAddress = null)
        {
            string sibsTokens = null;

            // Cards for this API key are removed through `DeleteAllCards` before the remaining
            // cards are gathered.
            DeleteAllCards(paymentMethodStore.ExternalAPIKey, true);

            // Only cards of this bank entity with no description are used, which matches how
            // `GetPaymentConfirmation` saves cards from a token. Their customer ids are joined
            // with commas, so cards "a" and "b" give "a,b". With no such cards the token stays
            // null.
            var cards = GetCards(paymentMethodStore.ExternalAPIKey).Where(query => query.BankEntity == paymentMethodStore.ExternalAPIKey && string.IsNullOrEmpty(query.Description)).ToList();

            if (cards != null && cards.Count > 0)
            {
                sibsTokens = string.Join(",", cards.Select(query => query.CustomerId));
            }

            OrderResponse response = Pay(new NewTransactionPayModel
            {
                AccumulatorToken = QRCode,
                DeviceUID = DeviceUID,
                StoreId = paymentMethodStore.StoreId,
                IsClientUser = true,
                DeliveryType = (int)NewTransactionPayModel.DeliveryOption.TakeAway,
                Date = orderDateTime,
                PaymentCode = paymentMethodStore.MethodTypeId,
                InvoiceTaxNumber = taxNumber,
                InvoiceName = clientName,
                InvoiceAddress = clientAddress,
                Token = sibsTokens
            });

            return response;
        }

        /// <summary>
        /// Gets SIBS payment confirmaion
        /// </summary>
        /// <param name="transactionID"></param>
        /// <param name="paymentMethodStore"></param>
        /// <returns></returns>
        public Cart.ValidationResult GetSIBSConfirmation(long transactionID, PaymentMethodStore paymentMethodStore, DateTime? cardExpiryDate = null)
        {
            if (GetPaymentConfirmation(transactionID, paymentMethodStore, cardExpiryDate) == Cart.PaymentResult.success)
            {
                return Cart.ValidationResult.OK;
            }
            else
            {
                return Cart.ValidationResult.PaymentFailed;
            }
        }

        /// <summary>
        /// Starts a Seqr payment with no token. Confirmation is left to `GetSeqrConfirmation`.
        /// </summary>
        public OrderResponse PayWithSeqr(PaymentMethodStore paymentMethodStore,
                                         DateTime orderDateTime,
                                         string taxNumber = null,
                                         string clientName = null,
                                         string clientAddress = null)
        {
            OrderResponse response = Pay(new NewTransactionPayModel
            {
                AccumulatorToken = QRCode,
                DeviceUID = DeviceUID,
                StoreId = paymentMethodStore.StoreId,
                IsClientUser = true,
                DeliveryType = (int)NewTransactionPayModel.DeliveryOption.TakeAway,
                Date = orderDateTime,
                PaymentCode = paymentMethodStore.MethodTypeId,
                InvoiceTaxNumber = taxNumber,
                InvoiceName = clientName,
                InvoiceAddress = clientAddress,
            });

            // The replacement is case-sensitive, so only uppercase "HTTP" in the callback becomes
            // "seqr". A null callback stays null.
            response.Callback = response.Callback?.Replace("HTTP", "seqr");

            return response;
        }

        /// <summary>
        /// Success becomes OK, and rejected or wait both become `PaymentFailed`.
        /// </summary>
        public Cart.ValidationResult GetSeqrConfirmation(long transactionID, PaymentMethodStore paymentMethodStore)
        {
            if (GetPaymentConfirmation(transactionID, paymentMethodStore) == Cart.PaymentResult.success)
            {
                return Cart.ValidationResult.OK;
            }
            else
            {
                return Cart.ValidationResult.PaymentFailed;
            }
        }

        /// <summary>
        /// Fetches an MB WAY token for the store and phone, along with the new total and
        /// description the server returns. The out values stay 0 and the empty string whenever no
        /// token is returned.
        /// </summary>
        public string GetMBWayToken(long storeID, string phone, out decimal newTotal, out string description)
        {
            string url = string.Format("api/transaction/GetMBWayTokenWihtPromotion?storeId={0}&phone={1}&accumulatorToken={2}",
                storeID,
                Uri.EscapeDataString(phone ?? ""),
                QRCode);
            newTotal = 0.0m;
            description = "";
            try
            {
                string jsonResp = http.getRestResponse(url);
                if (jsonResp != null)
                {
                    var decResp = Utils.Deserialize<MBWayToken>(jsonResp);
                    newTotal = decResp.NewTotal;
                    description = decResp.Description;
                    return decResp.Token;
                }
                else
                {
                    return null;
                }
            }
            catch (Exception ex)
            {
                Logging.Log.WriteLine(TraceLevel.Error, ex.Message, "Manager->GetMBWayToken");
                return null;
            }
        }

        /// <summary>
        /// Convenience overload with no MB WAY date, user token or purchase token. The token sent
        /// is then either the phone or the server-to-server form.
        /// </summary>
        public OrderResponse PayWithMBWay(PaymentMethodStore paymentMethodStore,
                                          DateTime orderDateTime,
                                          string phone,
                                          string taxNumber = null,
                                          string clientName = null,
                                          string clientAddress = null)
        {
            return PayWithMBWay(paymentMethodStore,
                                orderDateTime,
                                phone,
                                null,
                                null,
                                null,
                                taxNumber,
                                clientName,
                                clientAddress);
        }

        /// <summary>
        /// Pays with MB WAY and then confirms. A failed `Pay` is returned unchanged, and after that
        /// any confirmation other than success becomes `PaymentFailed`.
        /// </summary>
        public OrderResponse PayWithMBWay(PaymentMethodStore paymentMethodStore,
                                          DateTime orderDateTime,
                                          string phone,
                                          DateTime? mbWayDateTime,
                                          string usertoken,
                                          string purchaseToken,
                                          string taxNumber = null,
                                          string clientName = null,
                                          string clientAddress = null)
        {
            string _mbway_token_ = phone;

            // When a date, user token and purchase token are all present, the token becomes five
            // '#'-separated fields: user token, purchase token, date ticks, the UTC time with
            // offset, and phone.
            if (mbWayDateTime != null && !string.IsNullOrWhiteSpace(usertoken) && !string.IsNullOrWhiteSpace(purchaseToken))
            {
                _mbway_token_ = $"{usertoken}#{purchaseToken}#{mbWayDateTime.Value.Ticks}#{mbWayDateTime.Value.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:sszzz")}#{phone}";
            }
            else if (paymentMethodStore.MethodType == PaymentMethodStore.PayMethodType.MBWAY_DPG)
            {
                _mbway_token_ = $"{phone}#servertoserver#";
            }

            OrderResponse OResp = Pay(new NewTransactionPayModel
            {
                AccumulatorToken = QRCode,
                DeviceUID = DeviceUID,
                StoreId = paymentMethodStore.StoreId,
                IsClientUser = true,
                DeliveryType = (int)NewTransactionPayModel.DeliveryOption.TakeAway,
                Date = orderDateTime,
                PaymentCode = paymentMethodStore.MethodTypeId,
                InvoiceTaxNumber = taxNumber,
                InvoiceName = clientName,
                InvoiceAddress = clientAddress,
                Token = _mbway_token_
            });

            if (OResp.Result != Cart.ValidationResult.OK)
            {
                return OResp;
            }

            if (GetPaymentConfirmation(OResp.TransactionID, paymentMethodStore) == Cart.PaymentResult.success)
            {
                OResp.Result = Cart.ValidationResult.OK;
            }
            else
            {
                OResp.Result = Cart.ValidationResult.PaymentFailed;
            }

            return OResp;
        }

        /// <summary>
        /// Returns the PayPal URL for the store, or null when the request fails.
        /// </summary>
        public string GetPayPalURL(long storeID)
        {
            string url = string.Format("api/transaction/getpaypalurl?storeID={0}", storeID);
            string resp = null;

            try
            {
                resp = http.getRestResponse(url);
            }
            catch (Exception ex)
            {
                Logging.Log.WriteLine(TraceLevel.Error, ex.Message, "Manager->GetPayPalURL");
            }
            // Double quotes are stripped because the URL comes back as a quoted JSON string.
            return resp?.Replace("\"", "");
        }

        /// <summary>
        /// Starts an Altice Pay payment with the card's customer id as token and an optional
        /// accumulator number. No confirmation step runs here. `GetAlticePayConfirmation` does
        /// that, and `PayAlticePayToken` can complete the card token step.
        /// </summary>
        public OrderResponse PayWithAlticePay(PaymentMethodStore paymentMethodStore, CreditCard card, DateTime orderDateTime, string taxNumber = null, string clientName = null, string clientAddress = null, int? accumulatorNumber = null)
        {
            OrderResponse OResp = Pay(new NewTransactionPayModel
            {
                AccumulatorToken = QRCode,
                DeviceUID = DeviceUID,
                StoreId = paymentMethodStore.StoreId,
                IsClientUser = true,
                DeliveryType = (int)NewTransactionPayModel.DeliveryOption.TakeAway,
                Date = orderDateTime,
                PaymentCode = paymentMethodStore.MethodTypeId,
                InvoiceTaxNumber = taxNumber,
                InvoiceName = clientName,
                InvoiceAddress = clientAddress,
                Token = card.CustomerId,
                WinrestAccumulator = accumulatorNumber
            });

            return OResp;
        }

        /// <summary>
        /// Success becomes OK, and rejected or wait both become `PaymentFailed`.
        /// </summary>
        public Cart.ValidationResult GetAlticePayConfirmation(long transactionID, PaymentMethodStore paymentMethodStore)
        {
            if (GetPaymentConfirmation(transactionID, paymentMethodStore) == Cart.PaymentResult.success)
            {
                return Cart.ValidationResult.OK;
            }
            else
            {
                return Cart.ValidationResult.PaymentFailed;
            }
        }

        /// <summary>
        /// Posts the payment token and card id and returns the Callback from the reply. The inner
        /// catch gives null when Callback is absent, and the outer catch gives null when the
        /// request or parse fails.
        /// </summary>
        public string PayAlticePayToken(CreditCard card, string token)
        {
            string callback = null;
            string url = string.Format("api/transaction/payment/payAlticePayToken?token={0}&tokenCard={1}", token, card.CustomerId);

            try
            {
                JObject responseObject = JObject.Parse(http.postRestResponse(url, null));
                try
                {
                    callback = responseObject["Callback"].ToString();
                }
                catch { }
                return callback;
            }
            catch { return null; }
        }

        /// <summary>
        /// Pays with the phone as token and then confirms. A failed `Pay` is returned unchanged,
        /// and any confirmation other than success becomes `PaymentFailed`.
        /// </summary>
        public OrderResponse PayWith360City(PaymentMethodStore paymentMethodStore, DateTime orderDateTime, string phone, string taxNumber = null, string clientName = null, string clientAddress = null)
        {
            OrderResponse OResp = Pay(new NewTransactionPayModel
            {
                AccumulatorToken = QRCode,
                DeviceUID = DeviceUID,
                StoreId = paymentMethodStore.StoreId,
                IsClientUser = true,
                DeliveryType = (int)NewTransactionPayModel.DeliveryOption.TakeAway,
                Date = orderDateTime,
                PaymentCode = paymentMethodStore.MethodTypeId,
                InvoiceTaxNumber = taxNumber,
                InvoiceName = clientName,
                InvoiceAddress = clientAddress,
                Token = phone
            });

            if (OResp.Result != Cart.ValidationResult.OK)
            {
                return OResp;
            }

            if (GetPaymentConfirmation(OResp.TransactionID, paymentMethodStore) == Cart.PaymentResult.success)
            {
                OResp.Result = Cart.ValidationResult.OK;
            }
            else
            {
                OResp.Result = Cart.ValidationResult.PaymentFailed;
            }

            return OResp;
        }
    }
}
