/*
 * These Manager members wrap the backend's REST API for CMS content, client allergens, the
 * business directory, table and accumulator orders, reservations, QR code reading, loyalty card
 * checks, start-up data, analytics, log upload, external APIs, delivery slots, store tags, cart
 * stock, cached images, barcode lookup and staging notifications. Most methods build a relative
 * URL with query parameters, call the shared `http` client, parse the reply with
 * `Utils.Deserialize`, and turn exceptions into null, false or a default result. Several members
 * share state: `ReadQRCode` stores a table token in `QRCode`, which `GetAccumulatorDetails` then
 * prefers over a table number. The stock and lookup members read or change `CurrentCart` and the
 * `_PRODUCTS_` caches.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using RestaurantApp.Model;
using StorageUtils;
using Logging;
using System.Linq;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json;
using RestaurantApp.GoogleMapPlaceAPI;
using static RestaurantApp.Cart;

namespace RestaurantApp
{
    public partial class Manager
    {        
        #region CMS        
        /// <summary>
        /// Fetches CMS entries for one language and group ID. A failed request or parse is logged
        /// and yields null, so callers must check for null rather than expect an empty sequence.
        /// </summary>
        public IEnumerable<CmsBooking> GetCms(int languageID = 1, long CmsGroupId = 0, bool getCmsStores = false)
        {
            IEnumerable<CmsBooking> cms = null;
            string url = $"api/cms/get?languageID={languageID}&CmsGroup={CmsGroupId}";

            // The flag is added only when it is true, so the server never receives an explicit
            // false. Formatting a bool gives "True", so the appended text is "&getCMSStores=True".
            if (getCmsStores)
            {
                url += string.Format("&getCMSStores={0}", getCmsStores);
            }

            try
            {
                cms = Utils.Deserialize<IEnumerable<CmsBooking>>(http.getRestResponse(url));
            }
            catch (Exception ex)
            {
                Log.WriteLine(System.Diagnostics.TraceLevel.Error, ex.Message, "Manager->GetCms");
            }
            return cms;
        }

        /// <summary>
        /// Same lookup keyed by group name instead of ID. A null or empty name leaves out the group
        /// parameter, so only the language filter is sent.
        /// </summary>
        public IEnumerable<CmsBooking> GetCms(int languageID = 1, string CmsGroupName = null)
        {
            IEnumerable<CmsBooking> cms = null;
            string url = $"api/cms/getbygroupname?languageID={languageID}";


            if (!string.IsNullOrEmpty(CmsGroupName))
            {
                url += "&CmsGroupName="+ CmsGroupName;
            }


            try
            {
                cms = Utils.Deserialize<IEnumerable<CmsBooking>>(http.getRestResponse(url));
            }
            catch (Exception ex)
            {
                Log.WriteLine(System.Diagnostics.TraceLevel.Error, ex.Message, "Manager->GetCms");
            }
            return cms;
        }
        #endregion
        #region Client
        /// <summary>
        /// Reads the signed-in client's allergen list and returns null after logging if the call
        /// fails.
        /// </summary>
        public IEnumerable<ClientAllergenModel> GetClientAllergens(int languageID = 1)
        {
            //fetch Allergen
            IEnumerable<ClientAllergenModel> ret = null;
            string url = "api/client/getallergens";
            try
            {
                ret = Utils.Deserialize<IEnumerable<ClientAllergenModel>>(http.getRestResponse(url));
            }
            catch (Exception ex)
            {
                Log.WriteLine(System.Diagnostics.TraceLevel.Error, ex.Message, "Manager->GetClientAllergens");
            }
            return ret;
        }

        /// <summary>
        /// Sends the selected allergen IDs as a JSON array body, for example [3,7]. The result
        /// depends only on whether posting and parsing threw. The parsed key/value pairs do not
        /// change it, and a failure returns false without logging.
        /// </summary>
        public bool UpdateClientAllergens(IEnumerable<long> allergenIDs)
        {
            // to post
            try
            {
                HttpContent content = new StringContent(JsonConvert.SerializeObject(allergenIDs), Encoding.UTF8, "application/json");

                string response = http.postRestResponse("api/client/updateallergens", content);
                var keyVals = Utils.Deserialize<List<KeyValue>>(response);



                return true;
            }
            catch (Exception ex)
            {
                return false;
            }
        }
        #endregion

        #region BusinessDirectory


        /// <summary>
        /// Lists every business directory and returns null after logging on failure.
        /// </summary>
        public List<BusinessDirectory> GetBusinessDirectories()
        {
            List<BusinessDirectory> businessDirectories = null;
            string url = "api/query/businessdirectory";
            try
            {
                businessDirectories = Utils.Deserialize<List<BusinessDirectory>>(http.getRestResponse(url));
            }
            catch (Exception ex)
            {
                Log.WriteLine(System.Diagnostics.TraceLevel.Error, ex.Message, "Manager->GetBusinessDirectories");
            }
            return businessDirectories;
        }

        /// <summary>
        /// Lists the departments of one business directory. Null means the request or parse failed.
        /// </summary>
        public List<BusinessDirectoryDepartment> GetBusinessDirectoryDepartments(long businessDirectoryID)
        {
            List<BusinessDirectoryDepartment> businessDirectoryDepartments = null;
            string url = $"api/query/businessdirectorydepartment?BusinessDirectoryId={businessDirectoryID}";
            try
            {
                businessDirectoryDepartments = Utils.Deserialize<List<BusinessDirectoryDepartment>>(http.getRestResponse(url));
            }
            catch (Exception ex)
            {
                Log.WriteLine(System.Diagnostics.TraceLevel.Error, ex.Message, "Manager->GetBusinessDirectoryDepartments");
            }
            return businessDirectoryDepartments;
        }
        #endregion

        #region Transaction
        /// <summary>
        /// Looks up a table's details by accumulator and store. Null means the request or parse
        /// failed.
        /// </summary>
        public TableDetails GetTableDetails(string accumulator, long storeID)
        {
            TableDetails tableDetails = null;
            string url = $"api/transaction/gettabledetails?accumulator={accumulator}&storeID={storeID}";
            try
            {
                tableDetails = Utils.Deserialize<TableDetails>(http.getRestResponse(url));
            }
            catch (Exception ex)
            {
                Log.WriteLine(System.Diagnostics.TraceLevel.Error, ex.Message, "Manager->GetTableDetails");
            }


            return tableDetails;
        }

        /// <summary>
        /// Get AccumulatorDetails by customer acumulator code
        /// </summary>
        /// <param name="storeID"></param>
        /// <returns></returns>
        public AccumulatorDetails GetAccumulatorDetails(long storeID, int? tableNumber = null)
        {
            // Picks one identifier for the request. A stored `QRCode` token wins over
            // `tableNumber`, so with token "abc" and table 5 only accumulatorToken=abc is sent.
            // With neither value, null is returned and no request is made.
            string url = $"api/transaction/GetAccumulatorDetails?storeID={storeID}";

            if (!string.IsNullOrWhiteSpace(QRCode))
            {
                url += $"&accumulatorToken={QRCode}";
            }
            else if (tableNumber.HasValue)
            {
                url += $"&tableNumber={tableNumber}";
            }
            else
            {
                return null;
            }

            try
            {                
                return Utils.Deserialize<AccumulatorDetails>(http.getRestResponse(url));
            }
            catch (Exception ex)
            {
                Log.WriteLine(System.Diagnostics.TraceLevel.Error, ex.Message, "Manager->GetAccumulatorDetails");
                return null;
            }
        }

        /// <summary>
        /// Resumes an order left open on this device, using the locally stored accumulator token
        /// and process ID. A missing token or a missing or non-positive ID returns null before any
        /// request is made.
        /// </summary>
        public AccumulatorDetails GetPendingAccumulatorOrder()
        {
            string accumulatorToken = GetAccumulatorToken();
            long? symeLioProcessID = GetWinRestProcessID();

            if (string.IsNullOrWhiteSpace(accumulatorToken) || symeLioProcessID == null || symeLioProcessID <= 0)
            {
                return null;
            }

            string url = $"api/transaction/GetAccumulatorDetails?accumulatorToken={accumulatorToken}";

            try
            {
                AccumulatorDetails accumulatorDetails = Utils.Deserialize<AccumulatorDetails>(http.getRestResponse(url));

                // The server's process ID must match the stored one. On a mismatch both stored
                // values are deleted, so later calls stop early until new ones are saved. A null
                // reply makes this property access throw, and the catch turns that into null.
                if (accumulatorDetails.SymeLioProcessID != symeLioProcessID)
                {
                    DeleteAccumulatorToken();
                    DeleteWinRestProcessID();
                    return null;
                }

                return accumulatorDetails;
            }
            catch (Exception ex)
            {
                Log.WriteLine(System.Diagnostics.TraceLevel.Error, ex.Message, "Manager->GetPendingAccumulatorOrder");
                return null;
            }
        }

        /// <summary>
        /// Posts a bill request with no body. True only when the post returns a non-null response.
        /// Exceptions are logged and give false.
        /// </summary>
        public bool RequestBill(string accumulator, long storeID)
        {
            string url = string.Format("api/transaction/requestbill?accumulator={0}&storeID={1}", accumulator, storeID);
            try
            {
                if (http.postRestResponse(url) == null)
                {
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                Log.WriteLine(System.Diagnostics.TraceLevel.Error, ex.Message, "Manager->RequestBill");
                return false;
            }
        }
        #endregion

        /// <summary>
        /// Fetches accumulator details by table name. A zero store ID or a blank name returns null
        /// without calling the server.
        /// </summary>
        public AccumulatorDetails GetAccumulatorDetailsByTableName(long storeID, string TableName)
        {
            // Param validation
            if (storeID == 0 || String.IsNullOrWhiteSpace(TableName))
            {
                return null;
            }

            string url = $"api/transaction/GetAccumulatorDetailsByTableName?storeID={storeID}&TableName={TableName}";

            try
            {
                return Utils.Deserialize<AccumulatorDetails>(http.getRestResponse(url));
            }
            catch (Exception ex)
            {
                Log.WriteLine(System.Diagnostics.TraceLevel.Error, ex.Message, "Manager->GetAccumulatorDetailsByTableName");
                return null;
            }
        }


        #region ReserVar    

        /// <summary>
        /// Both reservation readers pass this Manager to `ResourceReservation`, which performs the
        /// actual requests.
        /// </summary>
        public List<ResourceReservation> GetResourceReservations(DateTime? sinceDate = null)
        {
            return ResourceReservation.GetClientReservations(this, sinceDate);
        }

        public ResourceReservation GetResourceReservation(long resourceReservationID)
        {
            return ResourceReservation.GetResourceReservation(this, resourceReservationID);
        }

        /// <summary>
        /// Links a transaction to the current client. `UserLogin` runs before the try block, so an
        /// exception it throws reaches the caller instead of becoming false. The post sends an
        /// empty form body, and any post that does not throw counts as success.
        /// </summary>
        public bool SetClient(long transactionID)
        {
            List<KeyValuePair<string, string>> paramList = new List<KeyValuePair<string, string>>();
            UserLogin(false,true);
            try
            {
                HttpContent content = new FormUrlEncodedContent(paramList);
                var response = http.postRestResponse($"api/transaction/SetClient?transactionID={transactionID}", content);
                return true;
            }
            catch (Exception ex)
            {
                Log.WriteLine(System.Diagnostics.TraceLevel.Error, ex.Message, "Manager->SetClient");
                return false;
            }
        }
        #endregion ReserVar


        #region QRCode
        /// <summary>
        /// Reads a scanned code in three shapes: a store code followed by '#' and a table token, a
        /// store code followed by '/' and a transaction ID, or a store code alone. A non-numeric
        /// store code gives `Store_Invalid`. Any exception while parsing or handling returns null.
        /// </summary>
        public QRCodeResult ReadQRCode(string code)
        {

            string codStore = null;
            try
            { 
               
                int pos = code.IndexOf("/", 10) + 1;
                int hashIndex = code.IndexOf("#");
                // This searches only after pos, so it finds the '/' that ends the store code, not
                // one in the host part.
                int slashIndex = code.IndexOf("/", pos);

                // Test order matters: a '#' takes precedence over a later '/'. A '#' at index 0
                // counts as absent because the test is > 0. In the example, hashIndex 16 gives
                // codStore "123".
                if (hashIndex > 0)   // QCCode Mesa
                {
                    codStore = code.Substring(pos, hashIndex - pos);
                }
                else if (slashIndex > 0)  // una transaccion de pago de mesa desde kiosque
                {
                    codStore = code.Substring(pos, slashIndex - pos);
                }
                else
                {//normal QRCode Store
                    codStore = code.Substring(pos);
                }

                if (long.TryParse(codStore, out long id))
                {
                    if (hashIndex > 0)
                    {
                        // Side effect: the text after '#' ("tok" in the example) becomes `QRCode`,
                        // which `GetAccumulatorDetails` sends as the accumulator token in place of
                        // a table number.
                        QRCode = code.Substring(hashIndex + 1);
                        return new QRCodeResult()
                        {
                            Result = RestaurantApp.QRCodeResult.ErrorResult.QRCodeTable_OK,
                            Store = GetStore(id),
                            Type = RestaurantApp.QRCodeResult.TypeResult.QRCodetable
                        };
                    }
                    else if (slashIndex > 0)
                    {
                        // A kiosk transaction needs a logged-in user, so without one the result
                        // asks for login and `SetClient` is not called.
                        if (!UserLogged)
                        {
                            return new QRCodeResult()
                            {
                                Result = RestaurantApp.QRCodeResult.ErrorResult.TransactionKiosque_needLogin,
                                Store = null,
                                Type = RestaurantApp.QRCodeResult.TypeResult.TransactionKiosque
                            };
                        }

                        string transactionID = code.Substring(slashIndex + 1);
                        // A transaction that could not be attached to the client gives null too.
                        if (!SetClient(long.Parse(transactionID)))
                            return null;

                        return new QRCodeResult()
                        {
                            Result = RestaurantApp.QRCodeResult.ErrorResult.TransactionKiosque_OK,
                            Store = null,
                            Type = RestaurantApp.QRCodeResult.TypeResult.TransactionKiosque,
                            TransactionID = long.Parse(transactionID)
                        };
                    }
                    // Store-only code: the store is loaded by ID and `QRCode` is left unchanged.
                    return new QRCodeResult()
                    {
                        Result = RestaurantApp.QRCodeResult.ErrorResult.Store_OK,
                        Store = GetStore(id),
                        Type = RestaurantApp.QRCodeResult.TypeResult.Store,
                        TransactionID = null
                    };

                }

                return new QRCodeResult()
                {
                    Result = RestaurantApp.QRCodeResult.ErrorResult.Store_Invalid,
                    Store = null,
                    Type = RestaurantApp.QRCodeResult.TypeResult.Store
                };
            }

            catch
            {
                return null;
            }
        }
        #endregion
        #region Reservation

        /// <summary>
        /// The three reservation-detail members delegate to `ResourceReservationDetail` and pass
        /// this Manager along.
        /// </summary>
        public NewReservationDetail GetReservationDetail(long resourceReservationDetailID)
        {
            return ResourceReservationDetail.GetReservationDetail(this, resourceReservationDetailID);
        }
        public bool CancelResourceReservationDetail(long resourceReservationDetailID)
        {
            return ResourceReservationDetail.CancelResourceReservationDetail(this, resourceReservationDetailID);
        }
        public bool ChangeResourceReservationDetail(long resourceReservationDetailID, long resourceMatrixId)
        {
            return ResourceReservationDetail.ChangeResourceReservationDetail(this, resourceReservationDetailID, resourceMatrixId);

        }
        #endregion
        #region Zalreno
        /// <summary>
        /// The reply is decompressed with `Utils.UnZip` before parsing. Any failure, including a
        /// compressed or parse error, returns null.
        /// </summary>
        public async Task<ZalrenoChannels> ZalrenoObtainCommunicationChannels(string codCard)
        {
            try
            {
                var url = $"api/loyalty/ZalrenoGetCommunicationChannels?cardNumber={codCard}";

                return Utils.Deserialize<ZalrenoChannels>(Utils.UnZip(await http.restResponseAsync(HTTPUtils.HTTPMETHOD.GET, url)));
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Each value picks the channel name sent to the server. `cellphone` is sent as "cellphone"
        /// and `mail` as "email".
        /// </summary>
        public enum ZalrenoChannel
        {
            cellphone,
            mail
        }

        /// <summary>
        /// Asks the server to send an identity code through the chosen channel. True means only
        /// that the request did not throw, and the reply body is not read.
        /// </summary>
        public async Task<bool> ZalrenoSendIdentityCode(string codCard, ZalrenoChannel chanell)
        {
            try
            {
                var url = $"api/loyalty/ZalrenoSendIdentityCode?cardNumber={codCard}&chanell={(chanell == ZalrenoChannel.cellphone ? "cellphone" : "email")}";

                await http.restResponseAsync(HTTPUtils.HTTPMETHOD.GET, url);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Checks the code the user received. As with sending, true means only that the GET
        /// completed without an exception.
        /// </summary>
        public async Task<bool> ZalrenoValidateIdentityCode(string codCard, string code, long storeId)
        {
            try
            {
                var url = $"api/loyalty/ValidateIdentityCode?cardNumber={codCard}&code={code}&storeId={storeId}";

                await http.restResponseAsync(HTTPUtils.HTTPMETHOD.GET, url);
                return true;
            }
            catch
            {
                return false;
            }

        }

        /// <summary>
        /// The amount is written with two decimals and any comma changed to a dot. Under a
        /// comma-decimal culture 12.5 becomes "12,50" and then "12.50". Authorization holds when
        /// the reply is non-null.
        /// </summary>
        public async Task<bool> ZalrenoObtainCardValueUseAuthorization(string codCard, string cellphone, long storeID, decimal total)
        {
            try
            {
                var url = $"api/loyalty/ZalrenoObtainCardValueUseAuthorization?cardNumber={codCard}&cellphone={cellphone}&storeId={storeID}&card_value_to_use={total.ToString("0.00").Replace(",", ".")}";

                return await http.restResponseAsync(HTTPUtils.HTTPMETHOD.GET, url) != null;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The PIN travels in the query string while `param` goes in a JSON body.
        /// </summary>
        public async Task<PinResponse> ZalrenoValiatePin(string pin, string param, long storeId)
        {
            try
            {
                string url = $"api/loyalty/ZalrenoValidatePin?card_pin_inserted={pin}&storeId={storeId}";

                // JsonConvert.ToString quotes and escapes the value, and null becomes "", so the
                // body is always a valid object like {"param":"x"}.
                string strContent = "" + "{" + "\"param\":" + JsonConvert.ToString(param ?? "") + "}";
                HttpContent content = new StringContent(strContent, Encoding.UTF8, "application/json");

                return Utils.Deserialize<PinResponse>(await http.restResponseAsync(HTTPUtils.HTTPMETHOD.POST, url, content));
            }
            catch
            {
                // On failure the method returns a concrete response with both flags false instead
                // of null, so callers can read the fields directly.
                return new PinResponse() { Blocked = false, Response = false };
            }
        }
        #endregion

        /// <summary>
        /// Loads the start-up data into `baseData`. `CurrentLocation` is set first, even when
        /// loading is disabled. A missing language ID or locale falls back to `CurrentLanguage`.
        /// </summary>
        public async Task GetInit(Location currentLocation, int? languageID = null, string locate = null)
        {
            CurrentLocation = currentLocation;
            languageID = languageID ?? CurrentLanguage.LanguageID;
            locate = locate ?? CurrentLanguage.Locale;

            var url = "";
            // With `LoadInit` off, `baseData` holds only the languages and no request to GetInit
            // is made.
            if (!LoadInit)
            {
                baseData = new BaseData()
                {
                    Languages = Language.GetLanguages(this)
                };
                return;
            }

            if (currentLocation != null)
            {
                url = "api/query/GetInit?curretnLat={0}&curretnLon={1}&languageID={2}&languageLocate={3}";
                // Coordinates are written with a dot decimal separator whatever the culture, for
                // example "40,4" becomes "40.4".
                url = String.Format(url, currentLocation.lat.ToString().Replace(',', '.'), currentLocation.lng.ToString().Replace(',', '.'), languageID, locate);
            }
            else
            {
                url = "api/query/GetInit?languageID={0}&languageLocate={1}";
                url = String.Format(url, languageID, locate);
            }

            try
            {
                // The call waits on the task's Result, so exceptions arrive wrapped in an
                // AggregateException, which the empty catch swallows. A null result or any failure
                // leaves `baseData` as it was.
                BaseDataResult data = http.GetRestResponseAsync<BaseDataResult>(url).Result;
                if (data == null)
                    return;

                baseData = new BaseData()
                {
                    Shoppings = data.Shoppings,
                    NewStores = StoreObject.Convert(this, data.NewStores.Stores, data.NewStores.Characteristic, null, null, null, true),
                    StoresWithShadow = StoreObject.Convert(this, data.StoresWithShadow.Stores, data.StoresWithShadow.Characteristic, null, null, null, true),
                    SuggestedProducts = SectionProductObject.Convert(this, data.SuggestedProducts),
                    Languages = data.Languages
                };
            }
            catch
            { }
        }

        /// <summary>
        /// Save each application analytic session since is iniciate till is closed.
        /// </summary>
        /// <param name="analyticsSession"></param>
        /// <returns></returns>
        public async Task SaveApplicationAnalyticsSession(ApplicationAnalyticsSession analyticsSession)
        {
            try
            {
                // Yielding first returns control to the caller before the synchronous post runs.
                // Errors from the post are ignored.
                await Task.Yield();
                HttpContent content = new StringContent(JsonConvert.SerializeObject(analyticsSession), Encoding.UTF8, "application/json");
                http.postRestResponse("api/ApplicationAnalytics/AnalyticsSave", content);
            }
            catch (Exception ex)
            {
            }
        }

        #region Log
        /// <summary>
        /// Uploads each stored HTTP log file to the server as a multipart-form
        /// and deletes the files that were sent.
        /// WILL RETURN FALSE ONLY IF AN ERROR OCCURS WHILE SENDING
        /// </summary>
        public bool SendLogFiles()
        {
            try
            {
                // Files come from the HTTP_LOGS folder under the client's log path.
                List<string> filelist = StorageUtils.StorageUtils.GetFileNamesInFolder("HTTP_LOGS", http.LogPath);

                foreach (string FileName in filelist)
                {
                    using (Stream strm = StorageUtils.StorageUtils.ReadFileInFolder(FileName, "HTTP_LOGS", http.LogPath))
                    {
                        // Empty files are skipped and kept on disk.
                        if (strm.Length <= 0) continue;
                        using (System.Net.Http.MultipartFormDataContent form = new System.Net.Http.MultipartFormDataContent())
                        {
                            form.Add(content: new System.Net.Http.StreamContent(strm), name: "logFile", fileName: FileName);
                            // A file is deleted only after a non-null reply. A null reply keeps it
                            // for the next call and still lets the method return true.
                            if (http.postRestResponse("api/client/UploadLog", form) != null)
                            {
                                //Then delete file that has already been sent
                                StorageUtils.StorageUtils.DeleteFileInFolder(FileName, "HTTP_LOGS", http.LogPath);
                            }
                        }
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                return false;
            }
        }
        #endregion

        #region External API
        /// <summary>
        /// Lists external API settings for a store. On failure it logs and returns null.
        /// </summary>
        public List<APIExternal> GetAPIExternal(long storeID)
        {
            try
            {
                var url = $"api/query/GetAPIExternal?storeID={storeID}";

                return Utils.Deserialize<List<APIExternal>>(http.getRestResponse(url));
            }
            catch (Exception ex)
            {
                Log.WriteLine(System.Diagnostics.TraceLevel.Error, ex.Message, "Manager->\t\tpublic List<APIExternal> GetAPIExternal(long storeID)\r\n");
                return null;
            }
        }
        #endregion

        #region DeliverySlots

        /// <summary>
        /// Delegates to `DeliverySlots` for the store. Any exception gives null.
        /// </summary>
        public List<DeliverySlots> GetDeliverySlots(StoreObject store)
        {
            List<DeliverySlots> deliverySlots = null;
            try
            {
                deliverySlots = DeliverySlots.GetDeliverySlots(this, store);
            }
            catch { }

            return deliverySlots;
        }

        public List<DeliverySlotsAvailable> GetDeliverySlotsAvailable(StoreObject store)
        {
            List<DeliverySlotsAvailable> deliverySlotsAvailables = null;
            try
            {
                // Availability also depends on the current cart total, so call this again after
                // the cart changes.
                deliverySlotsAvailables = DeliverySlotsAvailable.GetDeliverySlotsAvailable(this, store, CurrentCart.Total);
            }
            catch { }

            return deliverySlotsAvailables;
        }
        #endregion

        #region SectionProductStoreTags

        /// <summary>
        /// Get all the sections products tags store confifured, adtional to the product store tag, in the store BO.
        /// </summary>
        /// <param name="store"></param>
        /// <returns></returns>
        public List<SectionProductStoreTags> GetSectionProductStoreTags(StoreObject store)
        {
            // Any exception is swallowed and gives null, as in the delivery-slot readers.
            List<SectionProductStoreTags> result = null;
            try
            {
                result = SectionProductStoreTags.GetSectionProductStoreTags(this, store);
            }
            catch { }

            return result;
        }
        #endregion

        /// <summary>
        /// Compares the cart with the store's daily stock. Lines whose product has no stock or
        /// stock ≤ 0 are removed, and larger quantities are cut to the stock. It returns OK if
        /// nothing changed, QuantityChanged if something did, and NoStockAvailable if the stock
        /// list is empty, the cart ends up empty, or an exception occurs.
        /// </summary>
        public ValidationResult UpdateProductCartDailyStock()
        {
            try
            {
                ValidationResult validationResult = ValidationResult.OK;
                List<SectionProductDailyStock> sectionsProductStok = SectionProductObject.GetDailyStock(this, CurrentCart.StoreId);
                // No stock data at all is treated as nothing being available, so every line is
                // removed.
                if (sectionsProductStok == null || sectionsProductStok.Count == 0)
                {
                    foreach (var line in CurrentCart.Lines)
                    {
                        CurrentCart.Remove(line, doValidation: true);
                    }
                    return ValidationResult.NoStockAvailable;
                }

                // Lines to remove are gathered first and removed after the loop, so the collection
                // being enumerated is not changed while it is read.
                List<CartItem> lineToRemove = new List<CartItem>();
                foreach (CartItem ci in CurrentCart.Lines)
                {
                    SectionProductDailyStock sectionStock = sectionsProductStok.Find(x => x.ProductID == ci.ProductId);
                    if (sectionStock == null || sectionStock.Stock <= 0)
                    {
                        lineToRemove.Add(ci);
                        validationResult = ValidationResult.QuantityChanged;
                    }
                    else if (ci.Quantity > sectionStock.Stock)
                    {
                        // Example: quantity 5 with stock 3 becomes 3, and the result becomes
                        // QuantityChanged.
                        ci.Quantity = sectionStock.Stock;
                        validationResult = ValidationResult.QuantityChanged;
                    }
                }

                if (lineToRemove.Count > 0)
                    foreach (var line in lineToRemove)
                    {
                        CurrentCart.Remove(line, doValidation: true);
                    }
                
                // Clamping alone never empties the cart, so an empty cart here comes from removals
                // and is reported as NoStockAvailable instead of QuantityChanged.
                if (CurrentCart.CountLines == 0m)
                    return ValidationResult.NoStockAvailable;
                
                return validationResult;
            }
            catch(Exception ex)
            {
                return ValidationResult.NoStockAvailable;
            }
        }

        #region Cache

        /// <summary>
        /// Retrieves all cached image URLs, including products, product families, and product ingredients.
        /// </summary>        
        /// <returns>
        /// Returns an `IEnumerable<string>` containing all non-empty cached image URLs.
        /// </returns>
        public IEnumerable<string> GetAllImageUrls() {
            // The query is deferred. The caches are read only when the caller enumerates the
            // result, so it reflects their contents at that moment, and duplicate URLs are kept.
            IEnumerable<string> productImages =  _PRODUCTS_.SelectMany(query => query.Value)
                .SelectMany(query => query.images)
                .Select(query => query.ProductImagePath);

            IEnumerable<string> productFamilyImages = _PRODUCT_ALL_FAMILY_.SelectMany(query => query.Value)
                .Select(query => query.productFamily)
                .Select(query => query.Image);

            IEnumerable<string> productIngredientImages = _PRODUCT_INGREDIENT_.SelectMany(query => query.Value)
                .SelectMany(query => query.Ingredient?.images ?? Enumerable.Empty<SectionProductImage>())
                .Select(query => query.ProductImagePath);

            return productImages.Concat(productFamilyImages)
                .Concat(productIngredientImages)
                .Where(query => !String.IsNullOrWhiteSpace(query));
        }
        #endregion

        #region Barcode
        public SectionProductObject GetProductWithBarcode(string barcode, long storeID, IEnumerable<SectionProductStoreTags> ProductTags) 
        {
            // Uses no delivery-type filter and does not filter by availability.
            return this.GetProductWithBarcode(barcode, storeID, ProductTags, null);
        }

        /// <summary>
        /// Finds a store product by barcode and falls back to a store tag equal to the barcode. A
        /// store missing from `_PRODUCTS_` or one with no products returns null. A found product
        /// outside its date window is also dropped.
        /// </summary>
        public SectionProductObject GetProductWithBarcode(string barcode, long storeID, IEnumerable<SectionProductStoreTags> ProductTags, int? deliveryType = null, bool filterAvailable = false)
        {
            if (_PRODUCTS_?.ContainsKey(storeID) != true)
                return null;
            
            IEnumerable<SectionProductObject> products = _PRODUCTS_[storeID];
            if (products == null || !products.Any())
                return null;

            // Exclusion filtering runs before matching, so an excluded product is never returned,
            // even when its barcode matches.
            products = GetFiterExclusionsProducts(storeID, products.ToList(), deliveryType, filterAvailable);
            // The barcode is upper-cased once and compared with upper-cased product barcodes, so
            // "ab12" matches "AB12".
            barcode = barcode.ToUpperInvariant();

            var product = products.FirstOrDefault(query => (query?.product?.BarCode?.ToUpperInvariant() == barcode));

            if (product == null)
            {
                if (ProductTags != null && ProductTags.Any())
                {
                    // Tags are upper-cased too, so the match ignores case.
                    SectionProductStoreTags productTag = ProductTags?.FirstOrDefault(query => query.Tag?.ToUpperInvariant() == barcode && query.StoreID == storeID);

                    if (productTag != null)
                    {
                        // The tag only identifies the product ID, and the product must still be in
                        // the filtered list.
                        product = products.FirstOrDefault(query => (query?.product?.ProductID == productTag.ProductID));
                    }
                }
            }
            if (product != null)
            {
                // A missing start or end date is replaced by these bounds, so only the date that
                // is set limits the window. Comparing against today's date ignores the time of
                // day. Example: no start and an end of yesterday makes today later than the end,
                // so null is returned.
                var minDate = new System.DateTime(2000, 01, 01);
                var maxDate = new System.DateTime(2099, 01, 01);
                var dateNow = System.DateTime.Now.Date;
                if (product.product.StartDate.HasValue || product.product.EndDate.HasValue)
                {
                    if (dateNow < product.product.StartDate.GetValueOrDefault(minDate) || dateNow > product.product.EndDate.GetValueOrDefault(maxDate))
                    {
                        return null;
                    }
                }
            }

            return product;
        }
        #endregion

        #region ConfigApp
        /// <summary>
        /// Loads the staging notification settings into `StagingConfigNotifications`. A failed call
        /// sets an empty list instead of keeping the previous value.
        /// </summary>
        public void GetStagingConfigNotifications()
        {
            string url = "api/query/GetStagingConfigNotification";
            try
            {
                StagingConfigNotifications = Utils.Deserialize<List<StagingConfigNotification>>(http.getRestResponse(url));
            }
            catch (Exception ex)
            {
                StagingConfigNotifications = new List<StagingConfigNotification>();
            }
        }
        #endregion
    }
}
