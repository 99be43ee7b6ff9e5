/*
 * Sends a cart's order and payment to the store server over REST, and turns the server's replies
 * and error codes into ValidationResult values. Each payment entry point sets PayMethod and
 * StatusCart and calls OrderAndPay. OrderAndPay builds the request with GetJson and posts it, or
 * goes to SendPaymentOnly once a positive TransactionId exists. Methods whose payment completes
 * elsewhere then poll GetPaymentConfirmation. ParseOrderResponse copies each server reply into
 * shared cart fields such as TransactionId, Callback, ResponseToken and ShortTransactionId. Later
 * calls read those fields, so a confirmation poll or a pay-only request only makes sense after an
 * order reply has set TransactionId.
 */
using Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RestaurantApp.Model;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using static RestaurantApp.Model.PaymentMethodStore;

namespace RestaurantApp
{
    public partial class Cart : GenericObject
    {
        /// <summary>
        /// Builds the pay request JSON by concatenation: TransactionId and PaymentCode go in as
        /// bare numbers, and Token is added as a quoted string only when it is non-null. For
        /// example, id 42, code 3 and a null token give {"TransactionId":42,"PaymentCode":3}.
        /// </summary>
        public ValidationResult RequestToPayWithAltice(long transactionID, string token, int MethodTypeId)
        {
            try
            {
                String jsonRequestToPay = "{";
                jsonRequestToPay += "\"TransactionId\":" + transactionID.ToString() + ",";
                jsonRequestToPay += "\"PaymentCode\":" + MethodTypeId.ToString();
                if (token != null)
                    jsonRequestToPay += ",\"Token\":\"" + token + "\"";
                jsonRequestToPay += "}";

                var content = new StringContent(jsonRequestToPay, Encoding.UTF8, "application/json");

                String response = manager.http.postRestResponse("api/transaction/pay", content);
                // The reply overwrites the cart's transaction fields, the same as for a full
                // order.
                ParseOrderResponse(response);
            }
            catch (Exception ex)
            {
                // Any failure, whether from HTTP or from parsing the reply, is logged by message
                // only and reported as StoreCommunicationFailure.
                Log.WriteLine(System.Diagnostics.TraceLevel.Error, ex.Message, "Cart->RequestToPayWithAltice");
                return ValidationResult.StoreCommunicationFailure;
            }

            return ValidationResult.OK;
        }





        #region Payments

        /// <summary>
        /// Sends nothing itself and only polls for confirmation of a transaction already created,
        /// so TransactionId must already be set. orderTime takes no part in the result.
        /// </summary>
        public ValidationResult OrderAndPaySibs(DateTime? orderTime = null, DateTime? cardExpiryDate = null)
        {
            StatusCart = StatusCartEnum.WaitingForPayment;
          
            PaymentResult confirmationResult = GetPaymentConfirmation(cardExpiryDate: cardExpiryDate);
            // Callback is emptied after the poll, whatever its outcome.
            Callback = "";
            if (confirmationResult == PaymentResult.success)
            {
                return ValidationResult.OK;
            }
            else
                return ValidationResult.PaymentFailed;


        }

        /// <summary>
        /// Same flow as OrderAndPaySibs, but with no card expiry date to pass on for a card that
        /// gets saved.
        /// </summary>
        public ValidationResult OrderAndPayAltice()
        {
            StatusCart = StatusCartEnum.WaitingForPayment;
            PaymentResult confirmationResult = GetPaymentConfirmation();
            Callback = "";
            if (confirmationResult == PaymentResult.success)
                return ValidationResult.OK;
            else
                return ValidationResult.PaymentFailed;
        }

        /// <summary>
        /// pedido de confirmaçao de pagamento
        /// </summary>
        /// <param name="attempts"></param>
        /// <returns></returns>
        public PaymentResult GetPaymentConfirmation(int? attempts = null, DateTime? cardExpiryDate = null)
        {

            // Guards against re-entry: a plain call (no attempts) made while another confirmation
            // is still running returns wait at once. Retry calls pass attempts and skip this
            // guard, even though the flag is still set.
            if (ConfirmingPayment && !attempts.HasValue)
                return PaymentResult.wait;

            // Set before the request; each exit that returns success or rejected clears it, as
            // does the final wait return.
            ConfirmingPayment = true;
            String url = $"api/transaction/payment/get?transactionId={TransactionId}";
            // A non-null attempts marks the single retry: the count is sent to the server and the
            // call first blocks for two seconds.
            if (attempts != null)
            {
                url += "&attempts=" + attempts;
                //delay para as tentativas subsequentes
                System.Threading.Tasks.Task.Delay(2 * 1000).Wait();
            }
            //tentar pagamento com maior timeout
            HTTPUtils http = manager.http.Clone(secs: 120);

            // The elapsed time since this point sets the attempts value used by the retry.
            DateTime start = DateTime.Now;
            string stripeToken = null;
            try
            {
                // A missing Paid or LatestResultCode key makes the indexer yield null, so ToString
                // throws and control goes to the catch below.
                JObject payment = JObject.Parse(http.getRestResponse(url));
                string state = payment["Paid"].ToString();
                string latest = payment["LatestResultCode"].ToString();
                ShortTransactionId = payment["ShortTransactionId"].ToString();
                try
                {
                    // Token is optional: when it is absent, the exception is swallowed and
                    // stripeToken stays null.
                    stripeToken = payment["Token"].ToString();
                }
                catch (Exception) { }
                // Json.NET renders a JSON boolean true as the string "True", so this is the paid
                // check.
                if (state == "True")
                {
                    if (!string.IsNullOrEmpty(stripeToken))
                    {
                        try
                        {
                            // A returned token is stored as a saved card with an empty SourceId.
                            // Any error while saving is ignored, so the payment still counts as
                            // successful.
                            CreditCard card = new CreditCard { StoreId = storeId, Description = null, CustomerId = stripeToken, SourceId = "" };
                            // With no expiry date supplied, a fixed far-future date is used.
                            card.ExpireDate = cardExpiryDate ?? new DateTime(2099, 1, 1);
                            card.BankEntity = PayMethod?.ExternalAPIKey;
                            manager.SaveCard(card, PayMethod?.ExternalAPIKey);
                        }
                        catch (Exception) { }
                    }
                    StatusCart = StatusCartEnum.PaymentOK;
                    ConfirmingPayment = false;
                    return PaymentResult.success;
                }
                // Only these two result codes end the poll as rejected. Any other unpaid state
                // leads to a retry or to wait.
                if (latest == "REJECTED" || latest == "CANCELED")
                {
                    ConfirmingPayment = false;
                    return PaymentResult.rejected;
                }
                // The first call retries exactly once, by recursion. The retry has attempts set,
                // so it cannot recurse again.
                if (attempts == null)
                {
                    // The cast applies before the division. A request taking 7.4 s gives (int)7.4
                    // = 7, then 7 / 2 = 3, then + 1 = 4 attempts.
                    double time = (DateTime.Now - start).TotalSeconds;
                    return GetPaymentConfirmation((int)time / 2 + 1, cardExpiryDate);
                }
            }
            catch (Exception ex)
            {
                // A failed request or parse on the first call gets the same single retry. A
                // failure on the retry falls through to wait.
                Log.WriteLine(TraceLevel.Error, Utils.GetFullMessage(ex), "Cart->GetPaymentConfirmation");
                if (attempts == null)
                {
                    double time = (DateTime.Now - start).TotalSeconds;
                    return GetPaymentConfirmation((int)time / 2 + 1, cardExpiryDate);
                }

            }
            // Reached only after a retry that was neither paid nor rejected, or one that failed.
            ConfirmingPayment = false;
            return PaymentResult.wait;
        }

        public String GetMBWayToken(String phone, out decimal newTotal, out string description)
        {
            // The total is sent with two decimals and a dot separator whatever the culture: 12,5
            // becomes "12.50". A null phone is sent as an empty value.
            var url = $"api/transaction/GetMBWayTokenWihtPromotion?storeId={storeId}&phone={Uri.EscapeDataString(phone ?? "")}&total={TotalWithDiscount.ToString("0.00").Replace(",", ".")}";
            // The out values start as the current total and an empty description, so the
            // null-returning paths still give usable values.
            newTotal = TotalWithDiscount;
            description = "";
            try
            {
                string response = manager.http.getRestResponse(url);
                // A null response returns no token and leaves MBWayPhone unchanged.
                if (response != null)
                {
                    MBWayToken token = Utils.Deserialize<MBWayToken>(response);
                    // The phone is kept for OrderAndPayMBWAYToken, which adds it to the payment
                    // token later.
                    MBWayPhone = phone;
                    newTotal = token.NewTotal;
                    description = token.Description;

                    return token.Token;
                }
                else
                    return null;
            }
            catch (Exception ex)
            {
                Log.WriteLine(TraceLevel.Error, ex.Message, "Cart->GetMBWayToken");
                return null;
            }
        }
        /// <summary>
        /// A saved card is sent as the token "CustomerId&amp;SourceId". A null card fails without
        /// contacting the server.
        /// </summary>
        public ValidationResult OrderAndPayStripe(PaymentMethodStore payMethod, CreditCard card, DateTime? orderTime = null)
        {
            if (card == null)
                return ValidationResult.PaymentFailed;
            return OrderAndPayStripe(payMethod, $"{card.CustomerId}&{card.SourceId}", orderTime);
        }
        /// <summary>
        /// When saveCard is true, "&amp;SaveCard" is appended to the token to ask the server to
        /// keep the card. year and month are then needed to build its expiry.
        /// </summary>
        public ValidationResult OrderAndPayStripe(PaymentMethodStore payMethod, string token, DateTime? orderTime = null, bool saveCard = false, string cardDescription = null, int? year = null, int? month = null)
        {
            StatusCart = StatusCartEnum.WaitingForPayment;
            if (saveCard)
                token += "&SaveCard";
            PayMethod = payMethod;
            // OrderAndPay must succeed before polling, since the poll uses the TransactionId set
            // from its reply.
            ValidationResult result = OrderAndPay(orderTime, token);
            if (result != ValidationResult.OK)
                return result;
            PaymentResult confirmationResult = GetPaymentConfirmation();
            if (confirmationResult == PaymentResult.success)
            {
                //save card
                try
                {
                    // ResponseToken, set by ParseOrderResponse, is split on '&' into customer and
                    // source ids. A token without '&', or a null year or month, throws here and is
                    // swallowed, so the card is not saved but the payment still succeeds.
                    if (saveCard && ResponseToken != null)
                    {
                        // The expiry is the first day of the month after the given one: month 12
                        // of year Y gives 1 January of year Y+1.
                        CreditCard card = new CreditCard
                        {
                            StoreId = storeId,
                            Description = cardDescription,
                            CustomerId = ResponseToken.Split('&')[0],
                            SourceId = ResponseToken.Split('&')[1],
                            ExpireDate = new DateTime(year.Value, month.Value, 1).AddMonths(1),
                            BankEntity = payMethod.ExternalAPI
                        };

                        manager.SaveCard(card, payMethod.ExternalAPI);
                    }
                }
                catch
                {

                }

                // Reached only on confirmed payment, whether or not the card was saved.
                StatusCart = StatusCartEnum.PaymentOK;
                return ValidationResult.OK;
            }
            else
                return ValidationResult.PaymentFailed;

        }
        /// <summary>
        /// Cash is not confirmed by polling: the tendered amount goes in as the token, formatted
        /// like "20.00", and an OK order marks the cart paid at once.
        /// </summary>
        public ValidationResult OrderAndPayStoreCash(PaymentMethodStore payMethod, double payWith, DateTime? orderTime = null,bool IsClientUser=true, int? workstation = null, string clientNameAlias = null, long? clientID=null)
        {
            PayMethod = payMethod;
            ValidationResult result = OrderAndPay(orderTime, $"{payWith.ToString("0.00").Replace(",", ".")}", clientID, IsClientUser, workstation, clientNameAlias);
            if (result == ValidationResult.OK)
                StatusCart = StatusCartEnum.PaymentOK;
            return result;
        }

        /// <summary>
        /// Clears the loyalty card and token before ordering. No client id or name alias is sent.
        /// </summary>
        public ValidationResult OrderAndPayUnifo(PaymentMethodStore payMethod, double payWith, DateTime? orderTime = null, bool IsClientUser = true, int? workstation = null)
        {
            PayMethod = payMethod;
            LoyaltyCard = null;
            LoyaltyToken = null;
            ValidationResult result = OrderAndPay(orderTime, $"{payWith.ToString("0.00").Replace(",", ".")}", null, IsClientUser, workstation);
            if (result == ValidationResult.OK)
                StatusCart = StatusCartEnum.PaymentOK;
            return result;
        }

        /// <summary>
        /// Sends the order with no token and then waits for the server to confirm the card payment.
        /// </summary>
        public ValidationResult OrderAndPayStoreCard(PaymentMethodStore payMethod, DateTime? orderTime = null, bool IsClientUser=true, int? workstation = null)
        {
            PayMethod = payMethod;
           
            ValidationResult result = OrderAndPay(orderTime, null, null, IsClientUser, workstation);
            if (result != ValidationResult.OK)
                return result;

            PaymentResult confirmationResult = GetPaymentConfirmation();
            if (confirmationResult == PaymentResult.success)
            {
                StatusCart = StatusCartEnum.PaymentOK;
                return ValidationResult.OK;
            }
            else
                return ValidationResult.PaymentFailed;

        }

     

        public string OrderAndPayMB(PaymentMethodStore payMethod, DateTime? orderTime = null, bool IsClientUser =true, int? workstation = null, string clientNameAlias = null)
        {
            PayMethod = payMethod;
            // The cart is marked paid before sending; its earlier status comes back if both sends
            // fail.
            var status = StatusCart;
            StatusCart = StatusCartEnum.PaymentOK;
            if (Store.store.LoyaltySystem == 4)
                    CleanLoyalty();

            // Sends at most twice, the second time only after the first is not OK. If the first
            // send left a positive TransactionId, the retry goes through SendPaymentOnly instead.
            if (OrderAndPay(orderTime, null, null, IsClientUser, workstation, clientNameAlias) != ValidationResult.OK)
                if (OrderAndPay(orderTime, null, null, IsClientUser, workstation, clientNameAlias) != ValidationResult.OK)
                {
                    // Restores the status saved before the cart was marked paid.
                    StatusCart = status;
                    return null;
                }

            // The caller gets SymeLioRequest, or null after two failures.
            return SymeLioRequest;
        }
        /// <summary>
        /// Relies on state set earlier: Date must have a value, and PayMethod, Usertoken,
        /// MBWayPhone and OrderDateTime come from the cart. The parts are joined with '#' and
        /// passed as the phone argument of OrderAndPayMBWAY.
        /// </summary>
        public ValidationResult OrderAndPayMBWAYToken(string token)
        {



            // The string is taken from the UTC form of Date, while the ticks in the token come
            // from Date itself.
            string dateString = Date.Value.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:sszzz"); ;
            ValidationResult result = OrderAndPayMBWAY(PayMethod, Usertoken + "#" + token + "#" + Date.Value.Ticks.ToString() +
                "#" + dateString + "#" + MBWayPhone, OrderDateTime);
            // OrderAndPayMBWAY already sets PaymentOK on success; this sets it again.
            if (result == ValidationResult.OK)
                StatusCart = StatusCartEnum.PaymentOK;
            return result;
        }

        /// <summary>
        /// A missing order time becomes the current time. IsClientUser is taken from the cart's own
        /// property, not from a parameter.
        /// </summary>
        public ValidationResult OrderAndPayWayletToken(PaymentMethodStore payMethod, string token, DateTime? orderTime = null, int? workstation = null)
        {
            StatusCart = StatusCartEnum.WaitingForPayment;
            PayMethod = payMethod;
            ValidationResult result = OrderAndPay(orderTime ?? DateTime.Now, token, null, IsClientUser, workstation);
            if (result != ValidationResult.OK)
                return result;

            PaymentResult confirmationResult = GetPaymentConfirmation();
            if (confirmationResult == PaymentResult.success)
            {
                StatusCart = StatusCartEnum.PaymentOK;
                return ValidationResult.OK;
            }
            else
                return ValidationResult.PaymentFailed;
        }

        /// <summary>
        /// For the MBWAY_DPG method type, "#servertoserver#" is appended to the phone value before
        /// it is sent as the token.
        /// </summary>
        public ValidationResult OrderAndPayMBWAY(PaymentMethodStore payMethod, string phone,DateTime? orderTime = null, bool IsClientUser = true, int? workstation = null)
        {
            StatusCart = StatusCartEnum.WaitingForPayment;
            PayMethod = payMethod;
            string pm = phone;
            if (payMethod.MethodType == PayMethodType.MBWAY_DPG)
            {
                pm += "#servertoserver#";
            }
            ValidationResult result = OrderAndPay(orderTime ?? DateTime.Now, pm, null, IsClientUser, workstation);
            if (result != ValidationResult.OK)
                return result;

            PaymentResult confirmationResult = GetPaymentConfirmation();
            if (confirmationResult == PaymentResult.success)
            {
                StatusCart = StatusCartEnum.PaymentOK;
                return ValidationResult.OK;
            }
            else
                return ValidationResult.PaymentFailed;
        }

        /// <summary>
        /// Always orders as a non-client user with no client id, so OrderAndPay skips its
        /// minimum-value check. The IsClientUser parameter has no effect. Any exception is logged
        /// and reported as PaymentFailed.
        /// </summary>
        public ValidationResult GetAlticePayQRCODE(PaymentMethodStore payMethod, DateTime? orderTime = null, bool IsClientUser = true, int? workstation = null)
        {

            try
            {
                StatusCart = StatusCartEnum.WaitingForPayment;
                long? clientID = null;
                PayMethod = payMethod;
                ValidationResult result = OrderAndPay(orderTime ?? DateTime.Now, null, clientID, false, workstation);
                if (result != ValidationResult.OK)
                    return result;

                PaymentResult confirmationResult = GetPaymentConfirmation();
                if (confirmationResult == PaymentResult.success)
                {
                    StatusCart = StatusCartEnum.PaymentOK;
                    return ValidationResult.OK;
                }
                else
                    return ValidationResult.PaymentFailed;
            }
            catch (Exception ex)
            {
                Log.WriteLine(TraceLevel.Error, ex.Message, "Cart->GetAlticePayQRCODE");
                return ValidationResult.PaymentFailed;
            }


        }

        /// <summary>
        /// First step of a two-step flow: it places the order and returns the Callback from the
        /// reply, or null. The caller later calls the parameterless OrderAndPayAlticePay to poll.
        /// card must not be null, because its CustomerId is read as the token.
        /// </summary>
        public string OrderAndPayAlticePay(PaymentMethodStore payMethod, CreditCard card, DateTime? orderTime = null, bool IsClientUser = true, int? workstation = null, long? clientID = null)
        {
            StatusCart = StatusCartEnum.WaitingForPayment;

            // The minimum is checked against Total, and only when the minimum is positive. For
            // example, a minimum of 10 and a Total of 8 return null with no request sent.
            if (payMethod.MinimumValueForPurchases > 0 && (Total < payMethod.MinimumValueForPurchases))
                return null;
            PayMethod = payMethod;
            // A refused or failed order also gives null.
            if (OrderAndPay(orderTime ?? DateTime.Now, card.CustomerId, clientID, IsClientUser, workstation) != ValidationResult.OK)
                return null;
            // Callback is the value set by ParseOrderResponse.
            return Callback;
        }

        /// <summary>
        /// Second step: only polls the transaction created earlier. Unlike the other methods, it
        /// does not set PaymentOK on success.
        /// </summary>
        public ValidationResult OrderAndPayAlticePay()
        {
            StatusCart = StatusCartEnum.WaitingForPayment;
            PaymentResult confirmationResult = GetPaymentConfirmation();
            if (confirmationResult == PaymentResult.success)
                return ValidationResult.OK;
            else
                return ValidationResult.PaymentFailed;
        }



        /// <summary>
        /// The payment is taken as complete once the order is accepted; there is no confirmation
        /// poll.
        /// </summary>
        public ValidationResult OrderAndPayPayPal(PaymentMethodStore payMethod, string token, DateTime? orderTime = null, bool IsClientUser = true, int? workstation = null)
        {
            StatusCart = StatusCartEnum.WaitingForPayment;
            long? clientID = null;
            PayMethod = payMethod;
            ValidationResult result = OrderAndPay(orderTime ?? DateTime.Now, token, clientID, IsClientUser, workstation);
            if (result != ValidationResult.OK)
                return result;

            StatusCart = StatusCartEnum.PaymentOK;
            return ValidationResult.OK;
        }
        /// <summary>
        /// Always orders as a non-client user and sends no workstation, whatever IsClientUser says.
        /// </summary>
        public ValidationResult OrderAndPay360City(PaymentMethodStore payMethod, string phone, DateTime? orderTime = null, bool IsClientUser = true)
        {
            StatusCart = StatusCartEnum.WaitingForPayment;
            PayMethod = payMethod;
            ValidationResult result = OrderAndPay(orderTime ?? DateTime.Now, phone, null, false);
            if (result != ValidationResult.OK)
                return result;

            PaymentResult confirmationResult = GetPaymentConfirmation();
            if (confirmationResult == PaymentResult.success)
            {
                StatusCart = StatusCartEnum.PaymentOK;
                return ValidationResult.OK;
            }
            else
                return ValidationResult.PaymentFailed;
        }

        /// <summary>
        /// The cart's LoyaltyToken is sent as the payment token, then the server's confirmation is
        /// polled.
        /// </summary>
        public ValidationResult OrderAndPayMyClientPrePaid(PaymentMethodStore payMethod, DateTime? orderTime = null, bool IsClientUser = true, int? workstation = null)
        {
            StatusCart = StatusCartEnum.WaitingForPayment;
            PayMethod = payMethod;
          
            ValidationResult result = OrderAndPay(orderTime ?? DateTime.Now, LoyaltyToken, null, IsClientUser, workstation);
            if (result != ValidationResult.OK)
                return result;

            PaymentResult confirmationResult = GetPaymentConfirmation();
            if (confirmationResult == PaymentResult.success)
            {
                StatusCart = StatusCartEnum.PaymentOK;
                return ValidationResult.OK;
            }
            else
                return ValidationResult.PaymentFailed;
        }


        #endregion


        /// <summary>
        /// Common path for every payment method. It validates the cart, records the order context
        /// on the cart, creates a store client when needed, and posts the order, or books a
        /// reservation. It maps known BadRequest error codes to specific results and any other
        /// failure to StoreCommunicationFailure.
        /// </summary>
        public ValidationResult OrderAndPay(DateTime? orderTime, string token = null, long? clientID = null, bool IsClientUser = true, int? workstation = null, string clientNameAlias = null)
        {
            string trace = "Cart->OrderAndPay";
            //Se o carrinho de compras for Normal testa se exitem linhas ou resources no carrinho
            if (Lines.Count == 0 && CartType == CartTypeEnum.Standard)
                return ValidationResult.InvalidProducts;
            // A missing or implausible time, such as default(DateTime) with year 1, becomes the
            // current time plus 15 minutes.
            if (orderTime == null || orderTime.Value.Year < 2000) orderTime = DateTime.Now.AddMinutes(15);

            // Stored before validation, so SendPaymentOnly can reuse these values on a later call.
            OrderDateTime = orderTime;
            Workstation = workstation;
            ClientID = clientID;
            this.IsClientUser = IsClientUser;
          
            // An order time outside the store's opening hours is refused before anything is sent.
            if (!Store.isOpenOnDate(orderTime.Value))
            {
                
                return ValidationResult.ErrorReservationBusinessHour;
            }
            if ((IsClientUser) && (PayMethod != null))
            {
                // The minimum purchase applies only to client users of standard carts whose method
                // sets one, and it is compared with TotalParsed.
                if (PayMethod.MinimumValueForPurchases != null && PayMethod.MinimumValueForPurchases > TotalParsed && CartType == CartTypeEnum.Standard)
                {
                    return ValidationResult.MinimumValueError;
                }
            }
                
            // Once a transaction exists, no new order is created: only the payment is sent again,
            // with the new token.
            if (TransactionId != null)
            {
                if (TransactionId > 0)
                {
                    return SendPaymentOnly(token);
                    
                }
            }

            try
            {
                #region criar cliente
                // A non-client delivery to an address without an id first creates the client on
                // the server. The ids it returns are written back, so GetJson includes them.
                if (!IsClientUser && DeliveryType == DeliveryTypeEnum.Delivery && delivery != null && delivery.Address != null && delivery.Address.AddressID == 0)
                {
                    StoreClient client = manager.CreateClientForStore(this.StoreId, this.delivery.ClientName, this.delivery.ClientEmailAddress, this.delivery.ClientPhoneNumber, this.ClientTaxNumber,
                                                                        this.delivery.Address.Street, this.delivery.Address.ZipCode, this.delivery.Address.ZipCodeCity);
                    this.delivery.Address.AddressID = client.AddressID.GetValueOrDefault();
                    this.delivery.Address.EntityID = client.EntityID;
                    this.ClientID = client.ClientID;
                }
                #endregion

                // The true argument builds the order-and-pay form of the JSON; Order passes false.
                string json = GetJson(true, orderTime, token, ClientID, IsClientUser, workstation);
                string responseJson = "";
                // Undefined delivery counts only when the cart has resources. For any delivery
                // type matched by neither branch, nothing is sent and OK is returned.
                if (DeliveryType == DeliveryTypeEnum.DeliverHere || DeliveryType == DeliveryTypeEnum.Delivery || DeliveryType == DeliveryTypeEnum.TakeAway
                    || DeliveryType == DeliveryTypeEnum.Restaurant || (DeliveryType == DeliveryTypeEnum.Undefined && Resources.Count > 0))
                {
                    var content = new StringContent(json, Encoding.UTF8, "application/json");
                    // ErrosMessages starts as the request JSON, and the catch blocks append the
                    // error text after it.
                    ErrosMessages = json;
                    responseJson = manager.http.postRestResponse("api/transaction/orderandpay", content);
                    ParseOrderResponse(responseJson);
                }
                else if (DeliveryType == DeliveryTypeEnum.TableReservation && reservation != null)
                {
                    var store = manager.GetStore(StoreId);
                    // The reservation is booked with payment and its raw reply is parsed like an
                    // order reply. Only the two results checked below are mapped to failures.
                    var result = RestaurantApp.Model.Reservation.NewReservation(manager, store, reservation.Name, reservation.Date, reservation.People, reservation.Notes, json, true, out long transactionId, out string shortTransactionID, out long transactionPaymentID, null, out responseJson);
                    ParseOrderResponse(responseJson);
                    if (result != Model.Reservation.ReservationResult.OK)
                    {
                        if (result == Model.Reservation.ReservationResult.ErrorStoreBusinessHour)
                            return ValidationResult.ErrorReservationBusinessHour;
                        else
                        if (result == Model.Reservation.ReservationResult.ErrorStoreAllowReservations)
                            return ValidationResult.ErrorReservation;
                    }
                }
            }
            catch (HTTPException ex)
            {
                // For BadRequest, the body's ErrorCode is mapped to a specific result. An
                // unreadable body or an unmapped code falls through to StoreCommunicationFailure.
                if (ex.Code == HttpStatusCode.BadRequest)
                {
                    //verificar qual a razão 
                    try
                    {
                        JObject obj = JObject.Parse(ex.MessageException);
                        int error = (int)obj["ErrorCode"];
                        #region Alteração ambiente de homolohação e redirected o nome dos erros alterou
                        // Codes 1421102 to 1421125 inclusive are phone-payment failures: 1421113
                        // maps to alias unknown and every other code in the range to operation
                        // declined.
                        if (error >= 1421102 && error <= 1421125)
                        {
                            if (error == 1421113)
                                return ValidationResult.PaymentFailedMBWAYAliasUnknown;
                            else
                                return ValidationResult.PaymentFailedMBWAYOperationDeclined;
                        }

                        switch (error)
                        {
                            case 14221:
                            case 14231:
                            case 142:
                                return ValidationResult.PaymentFailed;
                        };
                        #endregion

                        if (error == 241)
                            return ValidationResult.InvalidQRCode;
                        if (error == 243)
                            return ValidationResult.MaxRerquests;
                        if (error == 244)
                            return ValidationResult.ProductNotAvailable;
                        // 210 and 143 mean the transaction was already paid. Its
                        // ShortTransactionId is taken from ErrorObject, so the caller can still
                        // show it.
                        if ((error == 210) || (error == 143))
                        {//estava a paga
                            JObject respObj = (JObject)obj["ErrorObject"];
                            ShortTransactionId = (string)respObj["ShortTransactionId"];
                            return ValidationResult.TransactionAlreadyPaid;
                        }


                    }

                    catch (Exception)
                    {

                    }
                }
                ErrosMessages = ErrosMessages + "HTTPException: " + ex.Message;
                Log.WriteLine(TraceLevel.Error, Utils.GetFullMessage(ex), trace);
                return ValidationResult.StoreCommunicationFailure;
            }
            catch (Exception ex)
            {
                ErrosMessages = ErrosMessages + ex.Message;
                Log.WriteLine(TraceLevel.Error, Utils.GetFullMessage(ex), trace);
                return ValidationResult.StoreCommunicationFailure;
            }
            return ValidationResult.OK;
        }

        /// <summary>
        /// quando a caixa está fechada e não permite pagamentos só envia pedido de PrePago para o visual pagar na loja na respectiva caixa.
        /// </summary>
        /// <param name="orderTime"></param>
        /// <returns></returns>
        public ValidationResult Order(DateTime? orderTime = null, long? clientID = null, bool IsClientUser = true, int? workstation = null)
        {
            //Se o carrinho de compras for Normal testa se exitem linhas ou resources no carrinho
            if (Lines.Count == 0 && CartType == CartTypeEnum.Standard)
                return ValidationResult.InvalidProducts;
            // Same default time rule as OrderAndPay, but the opening-hours check applies only to
            // standard carts.
            if (orderTime == null || orderTime.Value.Year < 2000) orderTime = DateTime.Now.AddMinutes(15);
            if (CartType == CartTypeEnum.Standard)
            {
                if (!Store.isOpenOnDate(orderTime.Value))
                {
                    
                    return ValidationResult.ErrorReservationBusinessHour;
                }
            }
            // Sends the order without payment. Exceptions other than HTTPException are not caught
            // here and reach the caller.
            string json = GetJson(false, orderTime, null, clientID, IsClientUser, workstation);
            // Table reservation is not in this list, so at most one of the two branches runs.
            if (DeliveryType == DeliveryTypeEnum.Delivery || DeliveryType == DeliveryTypeEnum.TakeAway || DeliveryType == DeliveryTypeEnum.DeliverHere
                || DeliveryType == DeliveryTypeEnum.Restaurant || (DeliveryType == DeliveryTypeEnum.Undefined && Resources.Count > 0))
            {
                try
                {
                    var content = new StringContent(json, Encoding.UTF8, "application/json");
                    string response = manager.http.postRestResponse("api/transaction/order", content);
                    ParseOrderResponse(response);
                }
                catch (HTTPException ex)
                {
                    if (ex.Code == HttpStatusCode.BadRequest)
                    {//qrcode não é válido
                        // Code 241 is the only BadRequest code mapped here. Every other failure,
                        // a body without an ErrorCode included, is a communication failure.
                        try
                        {
                            JObject obj = JObject.Parse(ex.MessageException);
                            int error = (int)obj["ErrorCode"];

                            if (error == 241)
                                return ValidationResult.InvalidQRCode;
                        }
                        catch (Exception)
                        {
                        }
                    }
                    return ValidationResult.StoreCommunicationFailure;
                }
            }
            if (DeliveryType == DeliveryTypeEnum.TableReservation && reservation != null)
            {
                var store = manager.GetStore(StoreId);
                // Booked without payment; the reply text is not parsed into the cart.
                var result = RestaurantApp.Model.Reservation.NewReservation(manager, store, reservation.Name, reservation.Date, reservation.People, reservation.Notes, json,false, out long transactionId, out string shortTransactionID, out long transactionPaymentID, null, out string responseJson);
                // A refused reservation is the order's result.
                if (result == Model.Reservation.ReservationResult.ErrorStoreBusinessHour)
                    return ValidationResult.ErrorReservationBusinessHour;
                if (result != Model.Reservation.ReservationResult.OK)
                    return ValidationResult.ErrorReservation;
            }

            return ValidationResult.OK;
        }

        #region private functions

        /// <summary>
        /// Converte a resposta de send order em Json para propriedade OrederRespose
        /// </summary>
        /// <param name="response"></param>
        private void ParseOrderResponse(string response)
        {
            // Every field is overwritten on each reply, including with null, so the latest reply
            // always wins.
            OrderResponse orderResponse = Manager.ParseOrderResponse(response);

            Callback = orderResponse.Callback;
            TransactionId = orderResponse.TransactionID;
            ExternalAccumulator = orderResponse.ExternalAccumulator;
            ShortTransactionId = orderResponse.ShortTransactionID;
            CurrentPaymentId = orderResponse.TransactionPaymentID;
            ResponseToken = orderResponse.Token;
            // With local loyalty active, the cart keeps its own LoyaltyToken. A null
            // LoyaltyLocalActive counts as inactive.
            if (!(LoyaltyLocalActive ?? false))
                LoyaltyToken = orderResponse.LoyaltyToken;
            // For deliver-here orders with a scanned QR code, a new process id is saved when the
            // accumulator token differs from the QR code or the reply carries a positive id. The
            // accumulator token is then cleared either way.
            if (this.DeliveryType == DeliveryTypeEnum.DeliverHere && !string.IsNullOrWhiteSpace(manager.QRCode))
            {
                // A missing process id counts as 0.
                long winRestProcessID = orderResponse.WinRestProcessID ?? 0;
                if (manager.GetAccumulatorToken() != manager.QRCode || winRestProcessID > 0)
                {
                    // atualiza o novo processamento
                    manager.SaveWinRestProcessID(winRestProcessID);

                }
                // limpar o accumulator Token
                manager.SaveAccumulatorToken(null);
            }

        }

        /// <summary>
        /// Processa o resultado do pagamento
        /// </summary>
        /// <param name="orderTime"></param>
        /// <returns></returns>
        private ValidationResult ProcessPayment(DateTime? orderTime)
        {
            // Check payment result
            if (mobilePayment.PaymentStatus == MobilePayment.PaymentStatusEnum.OK)
            {
                // Status is set from the mobile payment before any handler runs, so handlers see
                // the final state.
                StatusCart = StatusCartEnum.PaymentOK;
            }
            else
            {
                StatusCart = StatusCartEnum.PaymentNotOK;
            }
            // Handlers are notified whether the payment succeeded or not; the order is placed only
            // on success.
            if (PaymentCompleted != null)
                OnPaymentCompleted(null);
            if (mobilePayment.PaymentStatus == MobilePayment.PaymentStatusEnum.OK)
            {
                return OrderAndPay(orderTime);
            }
            return ValidationResult.PaymentFailed;
        }




        /// <summary>
        /// Envia para o server apenas com o método do Pagamento efetuado anteriormente
        /// </summary>
        /// <param name="token"></param>
        /// <returns></returns>
        private ValidationResult SendPaymentOnly(string token = null)
        {

            // Reuses the order time, client, user flag and workstation stored by the earlier
            // OrderAndPay. Only the token changes.
            string trace = "Cart->SendPaymentOnly";
            try
            {
                var content = new StringContent(GetJson(true, OrderDateTime, token, ClientID, IsClientUser, Workstation), Encoding.UTF8, "application/json");
                String response = manager.http.postRestResponse("api/transaction/pay", content);
                ParseOrderResponse(response);
            }
            catch (HTTPException ex)
            {
                if (ex.Code == HttpStatusCode.BadRequest)
                {
                    try
                    {
                        JObject obj = JObject.Parse(ex.MessageException);
                        int error = (int)obj["ErrorCode"];

                        // Already-paid codes are handled as in OrderAndPay. Every other error is
                        // logged and reported as a communication failure.
                        if ((error == 210) || (error == 143))
                        {
                            JObject respObj = (JObject)obj["ErrorObject"];
                            ShortTransactionId = (string)respObj["ShortTransactionId"];
                            return ValidationResult.TransactionAlreadyPaid;
                        }
                    }
                    catch (Exception)
                    {

                    }
                }
                Log.WriteLine(TraceLevel.Error, Utils.GetFullMessage(ex), trace);
                return ValidationResult.StoreCommunicationFailure;
            }
            catch (Exception ex)
            {
                Log.WriteLine(TraceLevel.Error, Utils.GetFullMessage(ex), trace);
                return ValidationResult.StoreCommunicationFailure;
            }

            return ValidationResult.OK;



        }
        #endregion
    }
}
