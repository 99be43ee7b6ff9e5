/*
 * Builds the order JSON that the cart sends to the server, and manages the cart's loyalty,
 * payment-confirmation and reset state around it. GetJson reads the cart's fields and lines and
 * hand-assembles the JSON text. SetLoyaltyCard and ApplyLoyaltyForMB send that text through the
 * manager's HTTP client. Most loyalty operations first check for an assigned local loyalty
 * handler; when one is set, they call it and return, skipping the server call. ResetLoyalty,
 * CleanLoyalty and Clean clear more and more of the shared cart state, and each can first abort an
 * open loyalty session.
 */
using Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RestaurantApp.Model;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;

namespace RestaurantApp
{
    public partial class Cart : GenericObject
    {
        /// <summary>
        /// Assembles the JSON by string concatenation: every field is appended with a trailing
        /// comma, and the last comma is removed just before the closing brackets. When payment is
        /// true, PaymentCode and Token are added. SetLoyaltyCard calls this with payment false and
        /// no order time, token, client or workstation. ApplyLoyaltyForMB calls it with payment
        /// true and the current time.
        /// </summary>
        private string GetJson(bool payment, DateTime? orderTime, string token, long? clientID, bool IsClientUser, int? workstation)
        {
            string json = "";

            // A null order time defaults to fifteen minutes from now. For example, a call at 12:00
            // sends 12:15.
            if (orderTime == null)
                orderTime = (DateTime.Now).AddMinutes(15);

            // This counter is shared by every line and is pre-incremented, so the first ingredient
            // gets item.Id + 10001. Example: item 3 with two ingredients gives IDs 10004 and
            // 10005, and a following item 4 with one ingredient gets 4 + 10003 = 10007.
            var ingredientIdCounter = 10000;

            json += "{";
            json += $"\"StoreId\":{StoreId},";
            // The zzz specifier writes the local UTC offset, for example
            // 2024-01-01T12:15:00+01:00.
            json += $"\"Date\": \"{orderTime.Value.ToString(@"yyyy-MM-ddTHH:mm:sszzz")}\",";
            json += $"\"DeliveryType\":{(int)(DeliveryType)},";
            // Written as a quoted string. bool.ToString gives "True" or "False", so the JSON holds
            // "True" or "False" rather than a JSON boolean.
            json += "\"IsClientUser\":\"" + IsClientUser.ToString() + "\",";
            json += $"\"LocalAppId\":\"{ID}\",";
            if (TransactionId != null)
            {
                json += $"\"TransactionId\":{TransactionId},";
            }

            // When LoyaltyLocalActive is true, the card, token, rebate value, vouchers and extra
            // info are left out. The promotion code and prizes are still sent. A null flag counts
            // as not active.
            if (LoyaltyCard != null && (!LoyaltyLocalActive.GetValueOrDefault(false)))
                json += "\"LoyaltyCard\":\"" + EscapeJsonValue(LoyaltyCard) + "\",";

            if (LoyaltyToken != null && (!LoyaltyLocalActive.GetValueOrDefault(false)))
                json += "\"LoyaltyToken\":\"" + EscapeJsonValue(LoyaltyToken) + "\",";

            if (LoyaltyPromotionCode != null)
                json += "\"LoyaltyPromotionCode\":\"" + EscapeJsonValue(LoyaltyPromotionCode) + "\",";

            if (LoyaltyValueToRebate != null && (!LoyaltyLocalActive.GetValueOrDefault(false)))
                json += "\"LoyaltyValueToRebate\":" + LoyaltyValueToRebate.Value.ToString("0.00").Replace(",", ".") + ",";

            // The voucher list goes out as one comma-joined string value, not as a JSON array.
            if (LoyaltyVouchersToRebateArray != null && LoyaltyVouchersToRebateArray.Count > 0 && (!LoyaltyLocalActive.GetValueOrDefault(false)))
                json += "\"LoyaltyVouchersToRebate\":\"" + EscapeJsonValue(string.Join(",", LoyaltyVouchersToRebateArray)) + "\",";

            if (LoyaltyPrizesToRebate != null && LoyaltyPrizesToRebate.Count > 0)
                json += "\"LoyaltyPrizesToRebate\":\"" + EscapeJsonValue(string.Join(",", LoyaltyPrizesToRebate)) + "\",";

            if (LoyaltyExtraInfo != null && (!LoyaltyLocalActive.GetValueOrDefault(false)))
                json += "\"LoyaltyExtraInfo\":\"" + EscapeJsonValue(LoyaltyExtraInfo) + "\",";

            if (DiscountLoyalty > 0)
                json += "\"DiscountLoyalty\":" + DiscountLoyalty.ToString("0.00").Replace(",", ".") + ",";

            if (LoyaltySistemGateway > 0)
                json += "\"LoyaltyGateWay\":" + LoyaltySistemGateway + ",";

            if (LoyaltyPromoFixedCode > 0)
                json += "\"LoyaltyPromoFixedCode\":" + LoyaltyPromoFixedCode + ",";

            if (GlobalDiscountPercentage > 0)
                json += "\"GlobalDiscountPercentage\":" + GlobalDiscountPercentage.GetValueOrDefault().ToString("0.000000").Replace(",", ".") + ",";

            if (workstation != null)
                json += "\"Workstation\":" + workstation + ",";

            if (manager.DeviceUID != null)
                json += "\"DeviceUID\":\"" + EscapeJsonValue(manager.DeviceUID) + "\",";

            if (clientID != null)
                json += "\"ClientID\":" + clientID + ",";

            // For DeliverHere orders with a scanned QR code, the same code is sent as both
            // AccumulatorToken and ExternalCode.
            if (DeliveryType == DeliveryTypeEnum.DeliverHere && !string.IsNullOrWhiteSpace(manager.QRCode))
            {
                json += "\"AccumulatorToken\":\"" + EscapeJsonValue(manager.QRCode) + "\",";
                json += "\"ExternalCode\":\"" + EscapeJsonValue(manager.QRCode) + "\",";
            }

            if (!string.IsNullOrEmpty(CartExternalCode))
            {
                json += "\"ExternalCode\": \"" + EscapeJsonValue(CartExternalCode) + "\",";
            }

            if (PhoneNumberForNotification != null)
                json += "\"PhoneNumberForNotification\":\"" + EscapeJsonValue(PhoneNumberForNotification) + "\",";

            if (SymeLioRequest != null)
                json += "\"WinRestRequest\":\"" + EscapeJsonValue(SymeLioRequest) + "\",";

            if (SymelioAccumulator != null)
                json += "\"WinrestAccumulator\":\"" + EscapeJsonValue(SymelioAccumulator) + "\",";

            // KioskRegister is written in both branches, so it is present in every payload.
            if (IsKiosk)
            {
                json += "\"KioskRegister\":true,";
            }
            else
            {
                json += "\"KioskRegister\":false,";
            }

            if (payment)
            {

                // Without a chosen pay method, PaymentCode is sent as 0.
                if (PayMethod != null)
                    json += $"\"PaymentCode\":{PayMethod.MethodTypeId},";
                else
                    json += "\"PaymentCode\":0,";

                if (token != null)
                    json += "\"Token\":\"" + EscapeJsonValue(token) + "\",";
            }

            if (ClientTaxNumber != null)
                json += "\"InvoiceTaxNumber\":\"" + EscapeJsonValue(ClientTaxNumber) + "\",";

            if (clientName != null)
                json += "\"InvoiceName\":\"" + EscapeJsonValue(clientName) + "\",";

            if (clientAddress != null)
                json += "\"InvoiceAddress\":\"" + EscapeJsonValue(clientAddress) + "\",";

            // Delivery fields are written only for Delivery orders. Each is added on its own when
            // its value is present.
            if (DeliveryType == DeliveryTypeEnum.Delivery)
            {
                if (delivery?.Address?.AddressID != null)
                {
                    json += $"\"DeliveryAddressId\":{delivery.Address.AddressID},";
                }

                if (delivery?.DeliveryProviderID != null)
                {
                    json += $"\"DeliveryProviderID\":{delivery?.DeliveryProviderID},";
                }

                if (delivery?.Date != null)
                {
                    json += $"\"DeliveryDate\":\"{delivery.Date.Value.ToString(@"yyyy-MM-ddTHH:mm:sszzz")}\",";
                }

                if (delivery?.DeliverySlotTypeId != null)
                {
                    json += $"\"DeliverySlotTypeId\":{delivery.DeliverySlotTypeId},";
                }
            }

            if (ClientExtraInfo != null)
                json += "\"InvoiceExtraInfo\":\"" + EscapeJsonValue(ClientExtraInfo) + "\",";

            if (ProcessID != null)
            {
                json += $"\"ProcessID\":{ProcessID},";
            }

            if (!string.IsNullOrEmpty(ClientNameAlias))
                json += "\"ClientNameAlias\":\"" + EscapeJsonValue(ClientNameAlias) + "\",";

            if (CTTOnline != null)
            {
                json += $"\"CTTOnline\":\"{EscapeJsonValue(CTTOnline)}\",";
            }

            // The lifted comparison is false when manager, the language or its ID is null, so
            // Language is then left out.
            if (manager?.CurrentLanguage?.LanguageID > 0)
            {
                json += string.Format("\"Language\":{0},", manager?.CurrentLanguage?.LanguageID);
            }

            string withProducts = "";

            if (Lines != null && Lines.Count > 0)
            {
                // The earliest line creation date is used. A year before 2000, such as the year 1
                // of an unset DateTime, is replaced by the current time.
                var creationDate = Lines.Min(x => (x.CreationDate));
                if (creationDate.Year < 2000)
                    creationDate = DateTime.Now;
                json += "\"CreationDate\": \"" + creationDate.ToString(@"yyyy-MM-ddTHH:mm:sszzz") + "\",";
                json += "\"Products\":[";
                foreach (CartItem item in Lines)
                {
                    // Each product object is left open. Quantity is its last scalar and has no
                    // trailing comma, so that either ",Ingredients" or the closing brace can
                    // follow it.
                    json += "{\"ProductId\":" + item.Product.product.ProductID.ToString() + ",";
                    json += $"\"ID\":{item.Id},";
                    if (item.PVPvalue != null)
                    {
                        json += "\"PVPvalue\":" + item.PVPvalue.Value.ToString("0.00").Replace(",", ".") + ",";
                    }
                    // A line's Value is sent only when the store's WinRestIntegration is false.
                    if (Store.store.WinRestIntegration == false)
                    {
                        json += "\"Value\":" + item.Total.ToString("0.00").Replace(",", ".") + ",";
                    }
                    if (item.ParentId != null)
                        json += $"\"ParentID\":{item.ParentId},";

                    if (!string.IsNullOrEmpty(item.Observations))
                        json += "\"Observations\":\"" + EscapeJsonValue(item.Observations) + "\",";

                    if (item.LineLoyaltyDiscountValue != null)
                    {
                        json += "\"DiscountLoyalty\":" + item.LineLoyaltyDiscountValue.GetValueOrDefault().ToString("0.00").Replace(",", ".") + ",";
                    }

                    // Format "0" writes the quantity rounded to a whole number.
                    json += "\"Quantity\":" + item.Quantity.ToString("0");



                    if (item.ProductIngredients != null && item.ProductIngredients.Count > 0)
                    {
                        // Ingredients are ordered by IngredientType. Only those with a positive
                        // quantity become child entries of the line.
                        foreach (var ingredient in item.ProductIngredients.OrderBy(o => o.IngredientType))
                        {
                            if (ingredient.quantity > 0)
                            {
                                withProducts += "{\"ProductId\":" + ingredient.ProductIngredientID + ",";
                                withProducts += "\"ID\":" + (item.Id + ++ingredientIdCounter) + ",";
                                withProducts += "\"Quantity\":" + ingredient.quantity.ToString() + "},";
                            }
                        }

                    }

                    if (withProducts.Length > 0)
                    {
                        json += ",\"Ingredients\":[";
                        // The ingredient buffer's last comma is dropped before "]". The buffer is
                        // cleared so that the next line starts empty.
                        json += withProducts.TrimEnd(',') + "]},";
                        withProducts = "";
                    }
                    else
                        json += "},";
                }
            }

            if (Resources != null && Resources.Count > 0)
            {
                // Closes the products array, if any, before the resources array.
                if (Lines != null && Lines.Count > 0)
                    json = json.Substring(0, json.Length - 1) + "],";
                // The resources array opens here. When there were no lines, no products array was
                // ever opened, so nothing needed closing first.
                json += "\"Resources\":[";

                foreach (CartResourceItem resource in Resources)
                {
                    // Each resource object gets matrix and period IDs, date-only start and end
                    // dates, and a two-decimal discount.
                    json += "{\"ResourceMatrixID\":" + resource.ResourceMatrixID.ToString() + ",";
                    json += "\"ResourcePeriodID\":" + resource.ResourcePeriodID.ToString() + ",";
                    json += $"\"StartDate\": \"{resource.StartingTime.ToString(@"yyyy-MM-dd")}\",";
                    json += $"\"EndDate\":\"{resource.EndingTime.ToString(@"yyyy-MM-dd")}\",";
                    json += $"\"Discount\":{resource.Discount.ToString("0.00").Replace(",", ".")},";
                    // With extras, the last extra's comma is cut before "]". Without extras, the
                    // Discount field's trailing comma is cut so that "}" can follow directly.
                    if (resource.Extras != null && resource.Extras.Count > 0)
                    {
                        json += "\"Extras\":[";
                        foreach (CartResourceExtra extra in resource.Extras)
                        {
                            json += "{\"ResourceTypeId\":" + extra.Resource.ResourceTypeExtraID.ToString() + ",";
                            json += "\"Quantity\":" + extra.Quantity.ToString() + "},";
                        }
                        if (json.EndsWith(","))
                            json = json.Substring(0, json.Length - 1);
                        json += "]";
                    }
                    else
                        json = json.Substring(0, json.Length - 1);
                    json += "},";
                }
            }


            // Removes the trailing comma left by the last field or element before the final
            // brackets are appended: the last array, if any, and the object.
            if (json.EndsWith(","))
                json = json.Substring(0, json.Length - 1);

            // "]}" closes whichever array was written last, products or resources, and then the
            // object. With neither lines nor resources, only "}" is added, for example
            // {"StoreId":5,...,"KioskRegister":false}.
            json += (Lines?.Count > 0 || Resources?.Count > 0) ? "]}" : "}";
            return json;

        }

        /// <summary>
        /// JsonConvert.ToString on a string returns a double-quoted JSON literal with its special
        /// characters escaped. The outer quotes are cut because callers write their own. For
        /// example, a"b becomes "a\"b" and is returned as a\"b. Null gives an empty string.
        /// </summary>
        private static string EscapeJsonValue(object value)
        {
            if (value == null)
                return "";
            var quoted = JsonConvert.ToString(value.ToString());
            return quoted.Substring(1, quoted.Length - 2);
        }

        /// <summary>
        /// Polls for a TransactionId once a second for up to five seconds, blocking the calling
        /// thread, and returns false if none appears. A TransactionId of 0, as Clean sets it,
        /// counts as present. A failing cancel request is logged and returns false.
        /// </summary>
        public bool CancelPendingPayment()
        {
            var timeout = 0;

            while (!TransactionId.HasValue && timeout < 5)
            {
                Task.Delay(1000).Wait();
                timeout++;
            }

            if (!TransactionId.HasValue)
                return false;

            var idTransaction = TransactionId.Value;

            try
            {
                manager.http.postRestResponse("api/payment/cancel?transactionId=" + idTransaction + "&transactionPaymentId=" + CurrentPaymentId, null);
            }
            catch (Exception ex)
            {
                Log.WriteLine(System.Diagnostics.TraceLevel.Error, ex.Message, "Cart->CancelPendingPayment");
                return false;
            }

            return true;
        }

        /// <summary>
        /// The cart is marked PaymentOK before the request is sent, and its earlier status comes
        /// back when the call fails. Any failure, including a missing field in the response,
        /// returns false.
        /// </summary>
        public bool ConfirmMBPayment(long processID)
        {
            var status = StatusCart;
            try
            {
                // The status is set before the request so the cart already counts as paid while
                // the call runs. The catch block puts the saved status back.
                StatusCart = StatusCartEnum.PaymentOK;

                var res = manager.http.postRestResponse("api/transaction/payment/mbconfirmation?identifier=" + ResponseToken + "&transactionPaymentId=" + CurrentPaymentId + "&processID=" + processID, null);
                JObject jobject = JObject.Parse(res);
                var paid = jobject["Paid"].ToString();
                var latestResultCode = jobject["LatestResultCode"].ToString();
                // ShortTransactionId is stored only after the response has parsed and both earlier
                // fields were found.
                ShortTransactionId = jobject["ShortTransactionId"].ToString();

                return true;
            }
            catch (Exception ex)
            {
                StatusCart = status;
                return false;
            }
        }

        /// <summary>
        /// Marks the cart PaymentOK, posts the kiosk confirmation and stores the TransactionId
        /// taken from the response. Any exception returns false.
        /// </summary>
        public bool ConfirmKioskPayment(long processID)
        {
            try
            {
                StatusCart = StatusCartEnum.PaymentOK;

                var url = $"api/transaction/payment/KioskConfirmation?identifier={ResponseToken}";
                url += $"&transactionPaymentId={CurrentPaymentId}&processID={processID}";

                // The phone number is URL-escaped and added only when it is non-empty.
                if (!string.IsNullOrEmpty(PhoneNumberForNotification))
                {
                    url += $"&PhoneNumberForNotification={Uri.EscapeDataString(PhoneNumberForNotification)}";
                }

                var res = manager.http.postRestResponse(url, null);
                var paymentinfo = Utils.Deserialize<PaymentStatusResponse>(res);
                this.TransactionId = paymentinfo.TransactionId;
                return true;
            }
            catch (Exception ex)
            {
                return false;
            }
        }

        public void setPaymentInfo(DateTime date, PaymentMethodStore payMethod, string usertoken, DateTime orderDateTime)
        {
            this.Date = date;
            this.OrderDateTime = orderDateTime;
            this.PayMethod = payMethod;
            this.Usertoken = usertoken;
        }

        /// <summary>
        /// Clears the discounts and rebate choices, including per-line loyalty discounts. It keeps
        /// LoyaltyCard, LoyaltyToken, LoyaltyCardInformation and LoyaltyPromotionCode. An open
        /// loyalty session is aborted first only if a card or token exists and payment is not yet
        /// PaymentOK.
        /// </summary>
        public void ResetLoyalty()
        {
            if (LoyaltyCard != null || LoyaltyToken != null)
            {
                if (this.StatusCart != StatusCartEnum.PaymentOK)
                    AbortLoyalty();
            }

            LoyaltyValueToRebate = null;
            LoyaltyVouchersToRebate = null;
            LoyaltyExtraInfo = null;
            LoyaltyPrint = "";
            InvalidVouchers = null;
            Discount = 0;
            DiscountInPercentage = 0;
            DiscountLoyalty = 0;
            DiscountValue = 0;
            LoyaltyPrizesToRebate = null;
            CleanLinesLoyaltyDiscount();
            LoyaltyPromoFixedCode = null;
            LoyaltySymeLioLines = null;
            LoyaltyLocalPromotionDiscount = null;
            GlobalDiscountPercentage = null;

        }

        /// <summary>
        /// Does what ResetLoyalty does and also drops the card, token, card information, promotion
        /// code, phone number, invoice email and loyalty tax-number choice. It aborts the session
        /// only when both card and token are set and payment is not PaymentOK.
        /// </summary>
        public void CleanLoyalty()
        {
            if (LoyaltyCard != null && this.StatusCart != StatusCartEnum.PaymentOK && LoyaltyToken != null)
                AbortLoyalty();


            LoyaltyCard = null;

            LoyaltyToken = null;
            LoyaltyValueToRebate = null;
            LoyaltyVouchersToRebate = null;
            LoyaltyExtraInfo = null;
            LoyaltyPrint = "";
            UseLoyaltyTaxNumber = false;
            InvalidVouchers = null;
            ClientLoyaltyCard = null;
            Discount = 0;
            DiscountInPercentage = 0;
            DiscountLoyalty = 0;
            DiscountValue = 0;
            PhoneNumberForNotification = null;
            LoyaltyCardInformation = null;
            LoyaltyPrizesToRebate = null;
            DiscountLoyaltyPaymethod = 0;
            LoyaltyPromotionCode = null;
            LoyaltyPromoFixedCode = null;
            LoyaltySymeLioLines = null;
            LoyaltyLocalPromotionDiscount = null;
            GlobalDiscountPercentage = null;
            InvoiceEmail = null;
        }

        /// <summary>
        /// Only lines with a positive loyalty discount are reset to null. A line holding 0 keeps
        /// it, so GetJson still sends DiscountLoyalty 0.00 for that line.
        /// </summary>
        private void CleanLinesLoyaltyDiscount()
        {
            if (Lines?.Any(q => q.LineLoyaltyDiscountValue > 0) == true)
            {
                foreach (CartItem item in Lines.Where(q => q.LineLoyaltyDiscountValue > 0))
                {
                    item.LineLoyaltyDiscountValue = null;
                }
            }
        }

        /// <summary>
        /// Returns the cart to its initial state after aborting any unpaid loyalty session that
        /// holds both card and token. The change event is raised last, so listeners see the state
        /// after the reset.
        /// </summary>
        public void Clean()
        {
            if (LoyaltyCard != null && this.StatusCart != StatusCartEnum.PaymentOK && LoyaltyToken != null)
                AbortLoyalty();


            Callback = "";
            // A new ID is generated, so the next order is sent with a different LocalAppId.
            this.ID = Guid.NewGuid();
            this.delivery = null;
            this.reservation = null;
            this.DeliveryType = DeliveryTypeEnum.Undefined;
            this.StoreId = 0;
            // New list instances are assigned rather than clearing the old ones, so any code still
            // holding the old lists keeps their contents.
            this.Lines = new List<CartItem>();
            this.LinesParsed = new List<CartItem>();
            this.ResourcesParsed = new List<CartResourceItem>();
            this.MenuQueue = new List<CurrentMenu>();
            this.Resources = new List<CartResourceItem>();
            this.ClientTaxNumber = null;
            this.clientName = null;
            this.clientAddress = null;
            this.ClientExtraInfo = null;
            this.PayMethod = null;
            this.StatusCart = StatusCartEnum.InProgress;
            this.RequestNumber = null;
            this.mobilePayment = null;
            // TransactionId becomes 0, not null, so HasValue stays true after a clean.
            this.TransactionId = 0;
            this.ShortTransactionId = null;
            this.ResponseToken = null;
            this.LineCount = 0;
            this.ItemsID = 0;
            LoyaltyCard = null;
            LoyaltyToken = null;
            LoyaltyValueToRebate = null;
            LoyaltyVouchersToRebate = null;
            LoyaltyExtraInfo = null;
            LoyaltyPrint = "";
            UseLoyaltyTaxNumber = false;
            InvalidVouchers = null;
            ClientLoyaltyCard = null;
            Discount = 0.0M;
            DiscountInPercentage = 0.0M;
            DiscountLoyalty = 0.0M;
            DiscountValue = 0.0M;
            DiscountLoyaltyPaymethod = 0.0M;
            PhoneNumberForNotification = null;
            LoyaltyCardInformation = null;
            GlobalDiscountPercentage = null;
            LoyaltyLocalActive = null;
            OrderDateTime = null;
            ClientID = null;
            IsClientUser = true;
            Workstation = null;
            LoyaltyPrizesToRebate = null;
            SymeLioRequest = null;
            SymelioAccumulator = null;
            ProcessID = null;
            ClientNameAlias = null;
            delivery = null;
            CTTOnline = null;
            PackagingTax = false;
            PaymentAttempts = 0;
            CartExternalCode = null;

            LoyaltyPromotionCode = null;
            LoyaltyPromoFixedCode = null;
            LoyaltySymeLioLines = null;
            LoyaltyLocalPromotionDiscount = null;
            KioskEpayTerminalMessage = null;

            OnCartChanged(new CartChangedEventArgs(CartChangedEventArgs.ChangeTypes.Clean));
        }

        /// <summary>
        /// Returns the CustomerId values, joined by commas, of saved cards whose BankEntity equals
        /// the method's ExternalAPIKey and whose Description is empty. Returns null when no method
        /// is given, when no card matches, or when an exception occurs.
        /// </summary>
        public string GetCreditCardTokens(PaymentMethodStore payMethod = null)
        {
            try
            {
                if (payMethod != null)
                {
                    var cards = manager.GetCards(payMethod.ExternalAPIKey);

                    var query = cards.Where(card => card.BankEntity == payMethod.ExternalAPIKey && string.IsNullOrEmpty(card.Description)).ToList();

                    if (query != null && query.Count > 0)
                        return string.Join(",", query.Select(card => card.CustomerId));
                    else
                        return null;
                }
                else
                    return null;
            }
            catch
            {
                return null;
            }
        }

        public void SetPhoneNumberForNotification(string phone)
        {
            this.PhoneNumberForNotification = phone;
        }


        /// <summary>
        /// Blocks on the async overload through .Result, using the loyalty client's CodCartao.
        /// Returns null when no LoyaltyManager exists.
        /// </summary>
        public CardInformation SetLoyaltyCard()
        {
            if (manager.LoyaltyManager == null)
                return null;

            return SetLoyaltyCard(manager.LoyaltyManager.Client.CodCartao).Result;
        }

        /// <summary>
        /// When a local handler is set, it runs instead of the rest of this method, and whatever it
        /// left in LoyaltyCardInformation is returned with no reset. Otherwise ResetLoyalty runs
        /// first, which may abort the previous card's session, and the status query carries the
        /// cart JSON without payment data.
        /// </summary>
        public async Task<CardInformation> SetLoyaltyCard(string codCard, bool save = false)
        {
            if (LocalLoyaltySetLoyaltyCard != null)
            {
                LocalLoyaltySetLoyaltyCard(this, new LocalLoyaltyEventArgs(codCard, manager));
                return LoyaltyCardInformation;
            }


            ResetLoyalty();
            CardInformation card = manager.GetLoyaltyCardStatus(codCard, StoreId, save, GetJson(false, null, null, null, false, null));

            // A card counts only when it comes back with a token. The server's CardNumber is
            // stored as LoyaltyCard, and the code that was typed is kept in CardNumberOriginal.
            if (card != null && card.Token != null)
            {
                LoyaltyCard = card.CardNumber;
                LoyaltyToken = card.Token;
                LoyaltyExtraInfo = card.ExtraInfo;
                LoyaltyCardInformation = card;
                LoyaltyCardInformation.CardNumberOriginal = codCard;
                if (UseLoyaltyTaxNumber)
                    ClientTaxNumber = card.TaxNumber;

                return card;
            }
            else
                return null;
        }

        /// <summary>
        /// Replaces any earlier voucher choice with the IDs of every voucher on the card, for
        /// example "4,9".
        /// </summary>
        public bool RebateLoyaltyAllVouchers()
        {
            if (LoyaltyCardInformation == null)
                return false;

            if (LoyaltyCardInformation.Vouchers == null || LoyaltyCardInformation.Vouchers.Count == 0)
                return false;

            LoyaltyVouchersToRebate = string.Join(",", LoyaltyCardInformation.Vouchers.Select(x => x.ID));

            return true;
        }

        /// <summary>
        /// Appends every prize ID to the existing list, so a second call adds each ID again.
        /// </summary>
        public bool RebateLoyaltyAllPrizes()
        {
            if (LoyaltyCardInformation == null)
                return false;

            if (LoyaltyCardInformation.Prizes == null || LoyaltyCardInformation.Prizes.Count == 0)
                return false;

            if (LoyaltyPrizesToRebate == null)
                LoyaltyPrizesToRebate = new List<string>();

            foreach (Prize prize in LoyaltyCardInformation.Prizes)
            {
                LoyaltyPrizesToRebate.Add(prize.Id.ToString());
            }

            return true;
        }

        /// <summary>
        /// The server abort gets the store, token, cart ID, card and gateway. It is skipped
        /// entirely when a local handler is set.
        /// </summary>
        public void AbortLoyalty()
        {
            if (LocalLoyaltyAbortLoyalty != null)
            {
                LocalLoyaltyAbortLoyalty(this, new LocalLoyaltyEventArgs(null, manager));
                return;
            }

            manager.AbortLoyalty(storeId, LoyaltyToken, ID.ToString(), LoyaltyCard, LoyaltySistemGateway);
        }

        /// <summary>
        /// Appends to a comma-separated list without checking for duplicates. For example, an empty
        /// list becomes "7", and adding "9" then gives "7,9". Always returns true.
        /// </summary>
        public bool RebateLoyaltyVoucher(string voucherID)
        {
            if (String.IsNullOrEmpty(LoyaltyVouchersToRebate))
            {
                LoyaltyVouchersToRebate = voucherID;
            }
            else
            {
                LoyaltyVouchersToRebate += "," + voucherID;
            }
            return true;
        }

        /// <summary>
        /// Adds to any amount already chosen, for example 5 and then 2.5 gives 7.5. Always returns
        /// true.
        /// </summary>
        public bool RebateLoyaltyMoney(decimal amount)
        {

            if (!LoyaltyValueToRebate.HasValue)
                LoyaltyValueToRebate = amount;
            else
                LoyaltyValueToRebate = LoyaltyValueToRebate + amount;

            return true;
        }

        /// <summary>
        /// With a local handler, the result is OK without running Validate.
        /// </summary>
        public Cart.ValidationResult ApplyLoyalty(bool isClientUser = true)
        {
            if (LocalLoyaltyApplyLoyalty != null)
            {
                LocalLoyaltyApplyLoyalty(this, new LocalLoyaltyEventArgs(manager));
                return Cart.ValidationResult.OK;
            }

            return Validate(isClientUser);
        }

        public Cart.ValidationResult ApplyLoyaltyForMB()
        {

            // Payment is true and the order time is now, rather than the fifteen-minute default.
            string json = GetJson(true, DateTime.Now, null, null, false, null);

            try
            {
                if (LocalLoyaltyApplyLoyaltyForMB != null)
                {

                    // The local handler is called only when both card and token are non-empty, but
                    // OK is returned either way.
                    if (!String.IsNullOrEmpty(LoyaltyCard) && !String.IsNullOrEmpty(LoyaltyToken))
                    {
                        LocalLoyaltyApplyLoyaltyForMB(this, new LocalLoyaltyEventArgs(manager, PayMethod));
                    }
                    return Cart.ValidationResult.OK;
                }

                HttpContent content = new StringContent(json, Encoding.UTF8, "application/json");

                string response = manager.http.postRestResponse("api/transaction/applyloyalty", content);
                // The response body, stripped of its double quotes, becomes the new LoyaltyToken
                // that later calls such as AbortLoyalty use.
                LoyaltyToken = response.Replace("\"", "");

            }
            catch (Exception) { return Cart.ValidationResult.NOTOK; }

            return Cart.ValidationResult.OK;
        }

        public void SetPayMethod(PaymentMethodStore payMethod)
        {
            PayMethod = payMethod;
        }

        /// <summary>
        /// With a local handler, the result is whatever the handler left in LoyaltyPinAuthorized.
        /// </summary>
        public async Task<PinResponse> LoyaltyValidatePIN(string pin)
        {
            if (LocalLoyaltyValidatePIN != null)
            {
                LocalLoyaltyValidatePIN(this, new LocalLoyaltyEventArgs(pin, manager));
                return LoyaltyPinAuthorized;
            }

            return await manager.ZalrenoValiatePin(pin, LoyaltyExtraInfo, storeId);
        }

        public async Task<bool> ZalrenoObtainCardValueUseAuthorization(string cellphone, decimal total)
        {
            if (LocalLoyaltyObtainCardValueUseAuthorization != null)
            {
                // The flag is cleared before the handler runs, so a true left over from an earlier
                // call is never returned.
                LoyaltyRebateUseAuthorized = false;
                LocalLoyaltyObtainCardValueUseAuthorization(this, new LocalLoyaltyEventArgs(cellphone, total, manager));
                return LoyaltyRebateUseAuthorized;
            }

            return await manager.ZalrenoObtainCardValueUseAuthorization(LoyaltyCard, cellphone, storeId, total);
        }

        public void AddDonativeProduct(List<long> hasDonativeProductIds, decimal donativeValue)
        {
        }

    }
}
