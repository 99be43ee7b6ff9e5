/*
 * Keeps the app's client session and the per-user data that hangs off it. Login, registration and
 * token renewal all end the same way: the server's UserLogin is serialized into SecureStorage
 * under "appToken" and assigned to user. Device details and the first-use flag are stored under
 * their own SecureStorage keys. The profile, favorites and inbox are cached in fields until logout
 * or a forced refresh, and the profile, favorites, image and address methods return nothing unless
 * _user is set. The partial also holds store-level helpers: ordered highlight products, live stock
 * lookups and a per-store list of pending product updates.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RestaurantApp.Model;
using System.Net.Http.Headers;
using RestaurantApp.Utilities;
using Logging;

namespace RestaurantApp
{
    public partial class Manager
    {
        /// <summary>
        /// Returns null, not an empty list, when there are no highlights at all or none for this
        /// store. Otherwise it returns the store's products whose IDs appear in ProductsHighlights,
        /// ordered by their position there. For example, highlight rows for store 5 with product
        /// IDs [30, 10] return product 30 first and then product 10.
        /// </summary>
        public List<SectionProductObject> GetStoreHighlightsProducts(long storeID)
        {
            List<SectionProductObject> products = null;
            if(this.ProductsHighlights != null && this.ProductsHighlights.Any())
            {
                // The store is fetched before checking whether this store has any highlight rows.
                StoreObject store = this.GetStore(storeID, false);
                var filterHighlight = this.ProductsHighlights.Where(x => x.StoreID == storeID).ToList();
                var order = filterHighlight.Select(x=> x.ProductID).ToList();

                // ToList never yields null, so only the Any check matters here: a store with no
                // highlight rows returns null.
                if(filterHighlight != null && filterHighlight.Any())
                {
                    // Highlighted IDs with no matching product are skipped without error. If an ID
                    // appears twice in the highlights, IndexOf uses its first position, and the
                    // product still appears only once because the list is filtered from
                    // GetProducts.
                    products = this.GetProducts(store, true, false).Where(x => order.Contains(x.product.ProductID))
                       .OrderBy(x => order.IndexOf(x.product.ProductID)).ToList();
                }
            }

            return products;
        }

        public string GetProductsOfflinePath(StoreObject store, bool publishedFamiliesOnly = true)
        {
            // Código para obtenção dos produtos do restaurante
            string apiVersion = ApiVersion > 1 ? $"V{ApiVersion}" : "";
            // The version suffix is added only when ApiVersion exceeds 1, so ApiVersion 2 gives
            // "GetProductsV2" and 1 or less gives plain "GetProducts". The full query, including
            // the current language and the flag, is handed to http.GetOfflineFilePath.
            string path = $"api/query/GetProducts{apiVersion}?storeID={store.store.StoreID}&languageid={CurrentLanguage.LanguageID}&publishedFamiliesOnly={publishedFamiliesOnly}";

            return http.GetOfflineFilePath(path);
        }

        /// <summary>
        /// Upserts one pending UpdateData per product in a per-store list. For a store already
        /// holding entries for products A and B, a new A replaces the old A at the same index, and
        /// a new C is appended after B.
        /// </summary>
        public void AddUpdateDataProduct(long storeid, UpdateData data)
        {
            if (_UPDATEDATA_PRODUCTS.ContainsKey(storeid))
            {
                // Products are matched with ==, so what counts as the same product follows the
                // equality of the Product member's type.
                int productIndex = _UPDATEDATA_PRODUCTS[storeid].FindIndex(q => q.Product == data.Product);
                if (productIndex != -1)
                {
                    _UPDATEDATA_PRODUCTS[storeid][productIndex] = data;
                    // Returning here keeps a replaced entry from also being appended.
                    return;
                }
                _UPDATEDATA_PRODUCTS[storeid].Add(data);
                return;
            }

            // The first update for a store creates that store's list.
            _UPDATEDATA_PRODUCTS.Add(storeid, new List<UpdateData>() { data });
        }

        public void ResetUpdateDataProduct()
        {
            // Assigns a fresh dictionary instead of clearing the old one, so any other reference
            // to the previous dictionary keeps its entries.
            _UPDATEDATA_PRODUCTS = new Dictionary<long, List<UpdateData>>();
        }

        /// <summary>
        /// Método para atualizar o estoque dos produtos do restaurante
        /// </summary>
        /// <param name="storeid">Código do Restaurante</param>
        public void UpdateAvailableStock(long storeid)
        {
            try
            {
                var relativePath = $"api/store/GetStoreAvailableStock?storeId={storeid}";
                // .Result blocks the calling thread until the request finishes, so network errors
                // reach the catch below as exceptions.
                var result = http.GetRestResponseAsync<List<SectionProductStore>>(relativePath).Result;
                // A null response leaves every product's stock exactly as it was.
                if (result != null)
                {
                    // Writes the new values into the product objects returned by GetProducts for
                    // this store.
                    foreach (var product in this.GetProducts(this.GetStore(storeid, false), true, false))
                    {
                        // Linear search per product; if the server lists a product twice, the
                        // first entry wins.
                        var stock = result?.FirstOrDefault(q => q.ProductID == product.product.ProductID);
                        // A product missing from the response, or listed with a null
                        // AvailableStock, has both fields cleared, so no stale stock survives a
                        // refresh.
                        if(stock != null && stock.AvailableStock != null)
                        {
                            product.productStore.Stock = stock?.AvailableStock;
                            // StockID is set to the product's own ID, not to any ID from the stock
                            // response.
                            product.productStore.StockID = product.product.ProductID;
                        }
                        else
                        {
                            product.productStore.Stock = null;
                            product.productStore.StockID = null;
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Rethrowing keeps the original stack trace and lets the caller decide how to
                // handle the failure.
                throw;
            }
        }

        #region User

        /// <summary>
        /// Calls the same endpoint as UpdateAvailableStock but returns the raw list and changes no
        /// products. Any failure returns null, so a caller cannot tell a failed request from a null
        /// response.
        /// </summary>
        public List<SectionProductStore> GetOnlineStoreStock(long storeid)
        {
            try
            {
                var relativePath = $"api/store/GetStoreAvailableStock?storeId={storeid}";
                return http.GetRestResponseAsync<List<SectionProductStore>>(relativePath).Result;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Get Access Token from Users preferences file
        /// </summary>
        /// <returns>The Json Web Token</returns>
        private string GetToken()
        {
            // Returns the whole serialized UserLogin JSON, which UpdateUser deserializes, not just
            // the access token.
            if (SecureStorage.Current != null)
                return SecureStorage.Current.GetKey("appToken");

            return null;
        }

        /// <summary>
        /// Save Access Token in Users preferences file
        /// </summary>
        /// <param name="userParam">Namespace of UserLogin</param>
        /// <returns>Success or failure.</returns>
        protected bool SaveToken(UserLogin userParam)
        {
            // Persists the full UserLogin, including exp, so UpdateUser can later tell whether the
            // token has expired.
            if (SecureStorage.Current != null)
                return SecureStorage.Current.SetKey("appToken", Utils.Serialize<UserLogin>(userParam));

            return false;
        }

        public bool FirstUse()
        {
            // True when the key is missing or empty, and also when no SecureStorage exists,
            // because the null-conditional call then yields null. Any value SaveFirstUse writes
            // makes this false.
            return String.IsNullOrEmpty(SecureStorage.Current?.GetKey("FirstUse"));
        }
        
        public bool SaveFirstUse()
        {
            if (SecureStorage.Current != null)
                return SecureStorage.Current.SetKey("FirstUse", Utils.Serialize<bool>(false));
            
            return false;
        }

        /// <summary>
        /// This getter and the next three simply read their SecureStorage keys, which
        /// SaveDeviceInfo writes, and return null when no SecureStorage exists.
        /// </summary>
        public string GetUUID()
        {
            if (SecureStorage.Current != null)
                return SecureStorage.Current.GetKey("UUIDToken");
            
            return null;
        }

        public string GetFCMToken()
        {
            if (SecureStorage.Current != null)
                return SecureStorage.Current.GetKey("FCMToken");
            
            return null;
        }

        public string GetDeviceModel()
        {
            if (SecureStorage.Current != null)
                return SecureStorage.Current.GetKey("DeviceModel");
            
            return null;
        }

        public string GetDeviceName()
        {
            if (SecureStorage.Current != null)
                return SecureStorage.Current.GetKey("DeviceName");
            
            return null;
        }

        public PlatformEnum GetDevicePlatform()
        {
            if (SecureStorage.Current != null)
            {
                var str = SecureStorage.Current.GetKey("DevicePlatform");

                if (String.IsNullOrWhiteSpace(str))
                    return PlatformEnum.Undefined;

                // The TryParse result is ignored: text that is not a number leaves intVal at 0 and
                // casts to (PlatformEnum)0. A number with no matching member is cast through
                // unchanged; for example, "7" becomes (PlatformEnum)7.
                int.TryParse(str, out int intVal);
                
                return (PlatformEnum)intVal;
            }
            
            return PlatformEnum.Undefined;
        }

        /// <summary>
        /// The platform is always written, but each other key is written only when its argument is
        /// not null, so passing null keeps the value stored earlier. Because &amp;&amp;
        /// short-circuits, once a write fails the later writes are skipped. For example, if the
        /// DevicePlatform write fails, nothing else is stored and false is returned.
        /// </summary>
        public bool SaveDeviceInfo(int platform, string uuid, string fcmToken, string device, string model)
        {
            if (SecureStorage.Current != null)
            {
                bool result = SecureStorage.Current.SetKey("DevicePlatform", platform.ToString());

                if (uuid != null)
                    result = result && SecureStorage.Current.SetKey("UUIDToken", uuid);

                if (fcmToken != null)
                    result = result && SecureStorage.Current.SetKey("FCMToken", fcmToken);

                if (device != null)
                    result = result && SecureStorage.Current.SetKey("DeviceName", device);

                if (model != null)
                    result = result && SecureStorage.Current.SetKey("DeviceModel", model);

                return result;
            }
            return false;
        }

        /// <summary>
        /// Save Access Token in Users preferences file
        /// </summary>
        /// <param name="userParam">Namespace of UserLoginEmployee</param>
        /// <returns>Success or failure.</returns>
        protected bool SaveToken(UserLoginEmployee userParam)
        {
            // Writes the same "appToken" key as the UserLogin overload, so an employee login and a
            // client login replace each other. GetToken and UpdateUser read the key back as
            // UserLogin.
            if (SecureStorage.Current != null)
                return SecureStorage.Current.SetKey("appToken", Utils.Serialize<UserLoginEmployee>(userParam));

            return false;
        }

        /// <summary>
        /// Delete Access Token from Users preferences file
        /// </summary>
        /// <returns>Success or failure.</returns>
        private bool DeleteToken()
        {
            // Only the stored token is removed; UserLogout clears the in-memory user and profile
            // itself.
            if (SecureStorage.Current != null)
                return SecureStorage.Current.DeleteKey("appToken");

            return false;
        }

        /// <summary>
        /// Renews the Access Token for the current logged User.
        /// </summary>
        /// <param name="token">Access Token</param>
        private void UserRenewToken(string token)
        {
            string path = "api/client/token";

            try
            {
                // The http helper is reset with the current access token before the renewal call
                // so the request goes out with it.
                http.Reset(token);
                UserLogin userParam = Utils.Deserialize<UserLogin>(http.getRestResponse(path));

                // user changes only when the server returns a login. On a null result or any
                // exception, user keeps its previous value and the error is only logged.
                if (userParam != null)
                {
                    SaveToken(userParam);
                    user = userParam;
                }
            }
            catch (Exception ex)
            {
                Log.WriteLine(TraceLevel.Error, ex.Message, "Manager->UserRenewToken");
            }
        }

        /// <summary>
        /// Register a new User.
        /// </summary>
        /// <param name="username">New User username.</param>
        /// <param name="password">New User password.</param>
        /// <param name="name">Name of the new User.</param>
        /// <param name="sex">Sex.</param>
        /// <param name="loyaltyCard">Loyalty card.</param>
        /// <returns>Registration status.</returns>
        public UserLogin.UserRegisterResult UserRegister(string username, string password, string name, UserProfile.SexEnum sex, string loyaltyCard, string email)
        {
            // token stays null unless the whole success path runs, which decides between OK and
            // ERROR at the end.
            string token = null;

            var pars = new List<KeyValuePair<string, string>>();
            pars.Add(new KeyValuePair<string, string>("username", username));
            pars.Add(new KeyValuePair<string, string>("password", password));
            pars.Add(new KeyValuePair<string, string>("name", name));
            pars.Add(new KeyValuePair<string, string>("email", email));
            // Any sex value other than Female or Male, including unset ones, is sent as "U".
            switch (sex)
            {
                case UserProfile.SexEnum.Female:
                    pars.Add(new KeyValuePair<string, string>("sex", "F"));
                    break;
                case UserProfile.SexEnum.Male:
                    pars.Add(new KeyValuePair<string, string>("sex", "M"));
                    break;
                default:
                    pars.Add(new KeyValuePair<string, string>("sex", "U"));
                    break;
            }

            // The loyalty card is sent only when given, and under the key "LoyaltyCard".
            if (!String.IsNullOrEmpty(loyaltyCard))
                pars.Add(new KeyValuePair<string, string>("LoyaltyCard", loyaltyCard));

            try
            {
                HttpContent content = new FormUrlEncodedContent(pars);
                string path = "api/client/RegisterClient";


                UserLogin userlogin = Utils.Deserialize<UserLogin>(http.postRestResponse(path, content, false));

                // After a successful post, the token is saved, user is set and the device is
                // registered, in that order, before the result is decided.
                token = userlogin.access_token;
                SaveToken(userlogin);
                user = userlogin;
                RegisterDevice(false);
            }
            catch(HTTPException ex)
            {
                // A body that is not JSON or has no ErrorCode is an error too.
                try
                {
                    // The error body's numeric ErrorCode is cast straight to the result enum; for
                    // example, {"ErrorCode": 3} gives (UserRegisterResult)3.
                    return (UserLogin.UserRegisterResult)(int)JObject.Parse(ex.MessageException)["ErrorCode"];
                }
                catch (Exception)
                {
                    return Model.UserLogin.UserRegisterResult.ERROR;
                }
            }
            catch (Exception)
            {
                return Model.UserLogin.UserRegisterResult.ERROR;
            }

            if (token == null)
                return Model.UserLogin.UserRegisterResult.ERROR;
            else
                return Model.UserLogin.UserRegisterResult.OK;
        }

        /// <summary>
        /// Register a new User.
        /// </summary>
        /// <param name="userRegister">User register model</param>
        /// <param name="autoCreateLoyaltyCard">Auto create loyalty card</param>
        /// <param name="loyaltyCardLowerLimit">Auto create loyalty card lowwer limit</param>
        /// <param name="loyaltyCardHightLimit">Auto create loyalty card hight limit</param>
        /// <returns>Registration status.</returns>
        public UserLogin.UserRegisterResult UserRegister(UserLoginRegister userRegister, 
            bool autoCreateLoyaltyCard = false, string loyaltyCardLowerLimit = null, 
            string loyaltyCardHightLimit = null)
        {
            string token = null;
            string loyaltyCardToken = null;

            // A null name is sent as an empty string.
            if (userRegister.Name == null)
            {
                userRegister.Name = "";
            }

            try
            {
                // Loyalty registration happens only when a card number is given and no loyalty
                // token is attached yet. A request that already carries a LoyaltyCardToken goes
                // straight to RegisterClient.
                if (!String.IsNullOrEmpty(userRegister.LoyaltyCard))
                {
                    if(String.IsNullOrEmpty(userRegister.LoyaltyCardToken))
                    {
                        // The loyalty system must register the user before the client
                        // registration, because the next line reads LoyaltyManager.Client after
                        // this call.
                        LoyaltyManager.RegisterUser(userRegister, out loyaltyCardToken, autoCreateLoyaltyCard, loyaltyCardLowerLimit, loyaltyCardHightLimit);

                        userRegister.LoyaltyCardToken = LoyaltyManager.Client.AccessToken;
                        // In this path any username the caller supplied is replaced by the current
                        // tick count.
                        userRegister.Username = DateTime.Now.Ticks.ToString();
                    }
                }

                // Unlike the other overload, this one posts the whole model as JSON instead of
                // form fields.
                HttpContent content = new StringContent(Utils.Serialize<UserLoginRegister>(userRegister), Encoding.UTF8, "application/json");
                string path = "api/client/RegisterClient";

                UserLogin userlogin = Utils.Deserialize<UserLogin>(http.postRestResponse(path, content, false));

                token = userlogin.access_token;
                SaveToken(userlogin);
                user = userlogin;
                RegisterDevice(false);
            }
            catch (HTTPException ex)
            {
                JObject Json = JObject.Parse(ex.MessageException);
                try
                {
                    // The server's numeric ErrorCode becomes the enum value, as in the form-based
                    // overload.
                    return (UserLogin.UserRegisterResult)(int)Json["ErrorCode"];
                }
                catch
                {
                    return Model.UserLogin.UserRegisterResult.ERROR;
                }
            }
            catch (Exception)
            {
                return Model.UserLogin.UserRegisterResult.ERROR;
            }

            if (token == null)
                return Model.UserLogin.UserRegisterResult.ERROR;
            else
                return Model.UserLogin.UserRegisterResult.OK;
        }

        /// <summary>
        /// Check if a certain User already exist.
        /// </summary>
        /// <param name="username">User username.</param>
        /// <returns>Result of the check.</returns>
        public bool _UsersExist(string username, out string validationCode)
        {
            // validationCode is set to empty first, so it is never left unassigned, even when the
            // call fails.
            validationCode = "";

            try
            {
                string result = http.getRestResponse("api/client/Exist?username=" + WebUtility.UrlEncode(username));

                // The quote characters a JSON string response carries are stripped before
                // comparing. A body of "0" returns true. Any other body, such as "1234", is
                // returned in validationCode as 1234, and the method returns false.
                if (result.Replace(@"""","") == "0")
                {
                    return true;
                }
                else
                {
                    validationCode = result.Replace(@"""", "");
                    return false;
                }
            }
            catch
            {
                // Any failure, including a null response, returns false with an empty
                // validationCode.
                return false;
            }
        }

        /// <summary>
        /// Update User Access Token in case of necessity.
        /// The actual token is unpacked and the expiry date is extracted and compared to the current date.
        /// If the date as passed, a new token is retrived.
        /// </summary>
        public void UpdateUser(bool forceUpdate = false)
        {
            string token = this.GetToken();

            if (token == null)
                return;

            try
            {
                UserLogin userParam = Utils.Deserialize<UserLogin>(token);

                // A stored login without an access token leaves user untouched.
                if (userParam.access_token == null)
                    return;

                DateTime date = new DateTime(1970, 1, 1, 0, 0, 0);
                // exp is read as seconds after the Unix epoch; an exp of 0 gives the epoch itself,
                // always in the past, so renewal runs.
                date = date.AddSeconds(userParam.exp);

                // exp counts UTC seconds, so it is compared with the UTC clock.
                if (date < DateTime.UtcNow || forceUpdate)
                {
                    // After renewal, user changes only if UserRenewToken gets a login back. A
                    // failed renewal keeps whatever user held before.
                    UserRenewToken(userParam.access_token);
                }
                else
                {
                    // A login that has not expired is loaded into user without any network call.
                    user = userParam;
                }
            }
            catch (Exception ex)
            {
                Log.WriteLine(TraceLevel.Error, ex.Message, "Manager->UpdateUser");
            }
        }
        /// <summary>
        /// Sends only the fields that differ from the stored login, then copies the server's echoed
        /// values back into user and persists them. Any exception ends the method silently.
        /// </summary>
        private void UpdateUserInfo()
        {
            try
            {
                if (this.user == null)
                    return;

                UpdateUserModel userUpdate = new UpdateUserModel();

                // The card code is sent only when the loyalty client has a non-blank one that
                // differs from the login's external_card_id.
                if(!String.IsNullOrWhiteSpace(this.LoyaltyManager?.Client?.CodCartao) && this.LoyaltyManager.Client.CodCartao != this.user.external_card_id)
                {
                    userUpdate.ExternalCardID = this.LoyaltyManager.Client.CodCartao;
                }

                if (HostSystem.Current?.AppVersion != null && this.user.AppVersion != HostSystem.Current.AppVersion)
                    userUpdate.AppVersion = HostSystem.Current.AppVersion;

                // When neither the card nor the app version changed, no request is made.
                if (String.IsNullOrWhiteSpace(userUpdate.ExternalCardID) && userUpdate.AppVersion == null)
                    return;

                HttpContent content = new StringContent(JsonConvert.SerializeObject(userUpdate), Encoding.UTF8, "application/json");
                string path = "api/client/UpdateUser";

                ErrorModel model = JsonConvert.DeserializeObject<ErrorModel>(http.postRestResponse(path, content, false));

                // The server returns the stored values inside ErrorObject of an ErrorModel, and
                // those replace the local ones before saving.
                this.user.external_card_id = model.ErrorObject.ExternalCardID;
                this.user.AppVersion = model.ErrorObject.AppVersion;
                SaveToken(this.user);
            }
            catch(Exception)
            {

            }
        }

        /// <summary>
        /// Called upon initialization and also indirectly by a push message sent from the server.
        /// </summary>
        public bool UserLogin(bool forceUpdate = false, bool getFavorites = true)
        {
            // Clears cached favorites for every user, so the GetFavoriteStores call below always
            // goes to the server.
            if (_favorites != null)
                _favorites.Clear();

            // UpdateUser restores or renews user from SecureStorage, so the checks after it see
            // the current login.
            UpdateUser(forceUpdate);

            if (getFavorites)
            {
                this.GetFavoriteStores(false);
            }

            // When a LoyaltyManager exists but has no Client, the method returns false even with a
            // valid user, the same rule UserLogged applies.
            if (LoyaltyManager != null && LoyaltyManager.Client == null)
                return false;

            return user != null;
        }

        /// <summary>
        /// Login a specified User on the system.
        /// </summary>
        /// <param name="username">User username.</param>
        /// <param name="password">User password.</param>
        /// <returns>Result of the Login action.</returns>
        public bool UserLogin(string username, string password)
        {
            string token = null;
            string path = "api/client/login";
            try
            {
                // Credentials are posted as form fields, the same format the form-based
                // registration uses.
                HttpContent content = new FormUrlEncodedContent(new Dictionary<string, string> { { "username", username }, { "password", password } });
                UserLogin userlogin = Utils.Deserialize<UserLogin>(http.postRestResponse(path, content, false));

                token = userlogin.access_token;
                // The token is saved before user is set. GetUserProfile then returns any profile
                // already cached, and only otherwise fetches one.
                SaveToken(userlogin);
                user = userlogin;
                this.GetUserProfile();
                // This is the only login path that calls RegisterDevice with true; the others pass
                // false.
                RegisterDevice(true);
            }
            catch (Exception ex)
            {
                Log.WriteLine(TraceLevel.Error, ex.Message, "Manager->UserLogin");
                // Any failure, including a response that cannot be read as a login, is logged and
                // reported as false, with no exception thrown.
                return false;
            }

            return (token != null);
        }

        public bool UserLoginFromLoyalty(string token)
        {
            // The loyalty token is URL-encoded because it travels in the query string.
            string path = "api/client/loginFromLoyalty" + "?token=" + WebUtility.UrlEncode(token);
            string _token = null;

            try
            {
                UserLogin userlogin = Utils.Deserialize<UserLogin>(http.getRestResponse(path));

                _token = userlogin.access_token;
                SaveToken(userlogin);
                user = userlogin;
                this.GetUserProfile();
                // The success steps match the password login, except that the device is registered
                // with false.
                RegisterDevice(false);
            }
            catch (Exception ex)
            {
                Log.WriteLine(TraceLevel.Error, ex.Message, "Manager->UserLoginFromLoyalty");
                return false;
            }

            return (_token != null);
        }

        public bool UserResetPassword(string username)
        {
            // The username is sent as the email parameter.
            string path = "api/client/resetpassword" + "?email=" + WebUtility.UrlEncode(username);

            try
            {
                // Only success or failure matters; the response body is ignored.
                http.getRestResponse(path);
            }
            catch (Exception ex)
            {
                Log.WriteLine(TraceLevel.Error, ex.Message, "Manager->UserResetPassword");
                return false;
            }

            return true;
        }

        /// <summary>
        /// LoyaltyManager must be set, because the first check runs outside the try. The name is
        /// valid only when the card is available and UsersExist reports no existing user. An
        /// exception from UsersExist returns false.
        /// </summary>
        public bool ValidateNewUserName(string newUsername, out string validationCode, int pinSize = 4)
        {
            validationCode = "";

            if (!LoyaltyManager.CardAvailable(newUsername))
                return false;

            try
            {
                return !LoyaltyManager.UsersExist(newUsername, out validationCode, null, null, pinSize);
            }
            catch (Exception)
            {
                return false;
            }
        }

        public bool ChangeUserName(string newUsername)
        {
            // Succeeds unless ChangeCardNumber returns null. An exception from it reaches the
            // caller, since there is no try here.
            if (LoyaltyManager.ChangeCardNumber(newUsername) == null)
                return false;

            return true;
        }

        public bool UserLoginSocial(LoginMode mode, string socialId, string socialToken, string name, string email, string phone, string photo, string bundleIdentifier = null)
        {
            // Convenience overload that discards the raw server response.
            return UserLoginSocial(mode, socialId, socialToken, name, email, phone, photo, out _, bundleIdentifier);
        }

        /// <summary>
        /// resp receives the raw response body before it is deserialized, so a caller can still see
        /// the server's text when reading it fails later.
        /// </summary>
        public bool UserLoginSocial(LoginMode mode, string socialId, string socialToken, string name, string email, string phone, string photo, out string resp, string bundleIdentifier = null)
        {
            string token = null;
            string path = "api/client/ExternalLogin";
            resp = "";

            var pars = new List<KeyValuePair<string, string>>();
            // The login mode is sent as its integer value.
            pars.Add(new KeyValuePair<string, string>("mode", ((int)mode).ToString()));
            pars.Add(new KeyValuePair<string, string>("id", socialId));
            pars.Add(new KeyValuePair<string, string>("token", socialToken));
            pars.Add(new KeyValuePair<string, string>("email", email));
            pars.Add(new KeyValuePair<string, string>("name", name));

            if (!String.IsNullOrEmpty(phone))
                pars.Add(new KeyValuePair<string, string>("phone", phone));

            if (!String.IsNullOrEmpty(photo))
                pars.Add(new KeyValuePair<string, string>("photo", photo));

            // Unlike phone and photo, which are skipped only when null or empty, bundleIdentifier
            // is also skipped when it is whitespace.
            if (!String.IsNullOrWhiteSpace(bundleIdentifier))
                pars.Add(new KeyValuePair<string, string>("bundleIdentifier", bundleIdentifier));

            try
            {
                HttpContent content = new FormUrlEncodedContent(pars);
                string stringResult = http.postRestResponse(path, content, false);

                resp = stringResult;
                // Here user is assigned before SaveToken, the reverse of the other login paths.
                user = Utils.Deserialize<UserLogin>(stringResult);
                token = user.access_token;
                SaveToken(user);
                RegisterDevice(false);
            }
            catch (Exception ex)
            {
                Log.WriteLine(TraceLevel.Error, ex.Message, "Manager->UserLoginSocial");
                return false;
            }

            return (token != null);
        }

        /// <summary>
        /// Logout the current User from the system.
        /// </summary>
        /// <returns></returns>
        public bool UserLogout()
        {
            // In-memory state is cleared first, so the app counts as logged out even if deleting
            // the stored token fails.
            userProfile = null;
            user = null;
            if (_favorites != null)
                _favorites.Clear();

            if (LoyaltyManager != null)
                LoyaltyManager.Logout();

            // The return value reflects only the token deletion.
            return DeleteToken();
        }

        public UserProfile GetUserProfile()
        {
            string path = "api/client";
            string stringResult = null;

            // Without a login there is no profile to fetch, and null is returned.
            if (_user == null)
                return null;

            // A cached profile is returned without a network call until logout clears it or
            // UpdateUserProfile replaces it.
            if (this.userProfile != null)
                return this.userProfile;

            try
            {
                stringResult = http.getRestResponse(path);

                userProfile = Utils.Deserialize<UserProfile>(stringResult);
            }
            catch (Exception ex)
            {
                // Nothing half-read stays cached.
                userProfile = null;
                Log.WriteLine(TraceLevel.Error, ex.Message, "Manager->GetUserProfile");
            }
            return userProfile;
        }

        public UserProfile UpdateUserProfile(UserProfile userProfile)
        {
            string path = "api/client/update";
            
            // This check is outside the try, so the UserException reaches the caller and is not
            // turned into a null result.
            if (this.user == null)
                throw new UserException("User not found");

            try
            {
                HttpContent content = new StringContent(userProfile.GetJson(), Encoding.UTF8, "application/json");

                // The server's copy replaces both the cache and the parameter, so the returned
                // profile is what the server stored.
                this.userProfile = userProfile = Utils.Deserialize<UserProfile>(http.putRestResponse(path, content, false));

                // A forced UserLogin renews the token and reloads favorites after the profile
                // change; the profile cache just written is kept.
                UserLogin(true, true);
            }
            catch (Exception ex)
            {
                Log.WriteLine(TraceLevel.Error, Utils.GetFullMessage(ex), "Manager->UpdateUserProfile");
                // Any failure, including one from the forced login, is logged and returns null.
                return null;
            }

            return userProfile;
        }

        public bool UserLogged
        {
            get
            {
                // A LoyaltyManager without a Client means logged out, whatever user holds.
                if(LoyaltyManager != null && LoyaltyManager.Client == null)
                    return false;

                return user != null;
            }
        }

        public bool UserChangePassword(string oldPassword, string newPassword)
        {
            return true;
        }

        /// <summary>
        /// Cached inbox messages; a null value means they have not been loaded yet.
        /// </summary>
        internal List<InboxMessage> InboxMessages { get; set; }
        public List<InboxMessage> GetInboxMessages(bool forceUpdate = false)
        {
            // The cache is used unless a refresh is forced. If the loader returns null, the next
            // call loads again.
            if (this.InboxMessages != null && !forceUpdate)
                return this.InboxMessages;

            this.InboxMessages = InboxMessage.GetInboxMessages(this);

            return this.InboxMessages;
        }

        public bool AddStoreToFavorite(StoreObject store, bool forceUpdate = true)
        {
            // This check is outside the try, so a call without a login throws and does not return
            // false.
            if (user == null)
                throw new UserException("User not found");

            try
            {
                // The store ID travels in the query string, and the post has no body.
                var result = http.postRestResponse("api/client/favoritestores/add" + "?storeId=" + store.store.StoreID.ToString(), null, false);
                if (result == null)
                    return false;

                //atualizar a lista de restaurantes favoritos
                this.GetFavoriteStores(forceUpdate);
            }
            catch (Exception ex)
            {
                Log.WriteLine(TraceLevel.Error, ex.Message, "Manager->AddStoreToFavorite");
                return false;
            }
            return true;
        }


        /// <summary>
        /// Favorites are cached per user_id. A cached list that is null or empty counts as a miss,
        /// so a user with no favorites asks the server on every call. The cache is not keyed by
        /// language, so a language change shows only after a forced refresh.
        /// </summary>
        public List<StoreObject> GetFavoriteStores(bool forceUpdate = false)
        {
            string path = "api/client/GetFavoriteStores" + "?languageID=" + CurrentLanguage.LanguageID.ToString();
            List<StoreObject> list = null;

            if (_user == null)
                return list;

            if (_favorites == null)
            {
                _favorites = new Dictionary<long, List<StoreObject>>();
            }

            // For example, user 42 with three cached stores gets them back at once, while an empty
            // cached list falls through to a fetch.
            if (!forceUpdate && _favorites.TryGetValue(_user.user_id, out list) && list != null && list.Count > 0)
                return list;

            try
            {
                Model.StoreResult queryResult = http.GetRestResponseAsync<RestaurantApp.Model.StoreResult>(path).Result;
                var retourStores = StoreObject.Convert(this, queryResult, false);

                // Either branch leaves retourStores stored under the user's ID; the TryGetValue
                // only picks between replacing and adding.
                if (_favorites.TryGetValue(_user.user_id, out list))
                {
                    _favorites[_user.user_id] = retourStores;
                }
                else
                {
                    _favorites.Add(_user.user_id, retourStores);
                }

                return retourStores;
            }
            catch (Exception ex)
            {
                Log.WriteLine(TraceLevel.Error, ex.Message, "Manager->GetFavoriteStores");
                // On failure null is returned and the cache keeps its previous contents.
                return null;
            }
        }

        /// <summary>
        /// forceUpdate has no default here. With false, a non-empty cached list is returned
        /// unchanged by the refresh, so pass true for the cache to drop the deleted store.
        /// </summary>
        public bool DeleteFavoriteStore(StoreObject store, bool forceUpdate)
        {
            if (user == null)
                throw new UserException("User not found");

            try
            {
                // As with adding, the store ID goes in the query and no body is sent.
                var result = http.deleteRestResponse("api/client/favoritestores/delete" + "?storeId=" + store.store.StoreID.ToString(), null, false);

                if (result == null)
                    return false;

                //atualizar a lista de restaurantes favoritos
                this.GetFavoriteStores(forceUpdate);
            }
            catch (Exception ex)
            {
                Log.WriteLine(TraceLevel.Error, ex.Message, "Manager->DeleteFavoriteStore");
                return false;
            }
            return true;
        }

        public List<ClientStoreImage> UserGetSubmitedImages()
        {
            string path = "api/store/ClientSubmetedImages?clientId={0}";
            List<ClientStoreImage> userImagesSubmit = new List<ClientStoreImage>();

            // An empty list, not null, is returned when there is no login or client_id is 0.
            if (_user == null || _user.client_id == 0)
                return userImagesSubmit;

            // The client ID fills the {0} placeholder in the path.
            path = String.Format(path, _user.client_id);

            try //ler response
            {
                // The response is a JSON object whose "Data" array holds the images. A missing or
                // non-array Data makes the as-cast null, ToString then throws, and the catch
                // leaves the list empty.
                userImagesSubmit = Utils.Deserialize<List<ClientStoreImage>>((JObject.Parse(http.getRestResponse(path))["Data"] as JArray).ToString());
            }
            catch (Exception ex)
            {
                Log.WriteLine(TraceLevel.Error, ex.Message, "Manager->UserGetSubmitedImages");
            }

            return userImagesSubmit;
        }

        public List<Address> UserGetAddresses()
        {
            string path = "api/client/getAddresses";
            List<Address> addresses = new List<Address>();

            // The path carries no client ID, but the same login and client_id check as the image
            // list still applies.
            if (_user == null || _user.client_id == 0)
                return addresses;

            try //ler response
            {
                // A failed request or unreadable body is logged, and the empty list created above
                // is returned.
                addresses = Utils.Deserialize<List<Address>>(http.getRestResponse(path));
            }
            catch (Exception ex)
            {
                Log.WriteLine(TraceLevel.Error, ex.Message, "Manager->UserGetAddresses");
            }

            return addresses;
        }
    }
    #endregion
}
