using Logging;
using Newtonsoft.Json.Linq;
using RestaurantApp.Model;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;

namespace RestaurantApp
{
    /// <summary>
    /// The cart's result codes, states and kinds, with stock, menu, validation and removal of lines.
    /// </summary>
    public partial class Cart : GenericObject
    {
        public enum ValidationResult
        {
            OK,
            NOTOK,
            PaymentFailed,
            PaymentFailedMBWAYAliasUnknown,
            PaymentFailedMBWAYOperationDeclined,
            StoreCommunicationFailure,
            TransactionAlreadyPaid,
            InvalidQRCode,
            InvalidProducts,
            ProductNotAvailable,
            NoStockAvailable,
            QuantityChanged,
            MinimumValueError,
            MaxRerquests,
            ErrorReservation,
            ErrorReservationBusinessHour
        }

        public enum PaymentResult
        {
            success,
            rejected,
            wait
        }

        public enum StatusCartEnum
        {
            InProgress,
            PaymentBegins,
            WaitingForPayment,
            PaymentOK,
            PaymentNotOK
        }

        /// <summary>
        /// Sent to the server as a number; Undefined (0) is the state of a new or cleaned cart.
        /// </summary>
        public enum DeliveryTypeEnum
        {
            Undefined = 0,
            DeliverHere = 1,
            TakeAway = 2,
            Delivery = 3,
            Restaurant = 4,
            TableReservation = 5
        }

        public enum CartTypeEnum
        {
            Products,
            Resources,
            Standard
        }

        /// <summary>
        /// Whether the cart discount is an amount (DiscountValue) or a percentage (DiscountInPercentage).
        /// </summary>
        public enum DiscountTypeEnum
        {
            Value,
            Percentage
        }

        /// <summary>
        /// Whether one more unit of the product can be taken: lines sharing its stock item hold less
        /// than its stock. A product without a stock figure is not limited.
        /// </summary>
        internal bool HasStock(SectionProductObject product)
        {
            decimal? stock = product?.productStore?.Stock;
            if (stock == null)
                return true;

            long stockID = StockItemID(product);
            decimal inCart = Lines.Where(x => x.Product?.productStore != null && StockItemID(x.Product) == stockID).Sum(x => x.Quantity);
            return inCart < stock.Value;
        }

        /// <summary>
        /// The product that holds the stock: StockID when set, else the product itself.
        /// </summary>
        private static long StockItemID(SectionProductObject product)
        {
            return product.productStore.StockID ?? product.product?.ProductID ?? 0;
        }

        /// <summary>
        /// Adding quantity must keep the product's lines within its MaxQuantityPerRequest; a missing
        /// or non-positive maximum means no limit.
        /// </summary>
        private bool ValidateMaxQuantityPerRequest(SectionProductObject product, decimal quantity)
        {
            decimal? max = product?.product?.MaxQuantityPerRequest;
            if (max == null || max <= 0)
                return true;

            decimal inCart = Lines.Where(x => x.Product?.product?.ProductID == product.product.ProductID).Sum(x => x.Quantity);
            return inCart + quantity <= max.Value;
        }

        /// <summary>
        /// The menu that still expects a choice after the given line, with the line the choice
        /// belongs to (parentId) and the level to fill. A line that opens a menu (top-level, or a
        /// choice with a ParentMenuId) is its own root, a plain choice belongs to its parent line; a
        /// complete submenu hands over to the menu it was chosen in. Null when no menu is open.
        /// </summary>
        private SectionProductMenu GetCurrentMenu(CartItem lastItem, out int? parentId, out int level)
        {
            parentId = null;
            level = 0;

            CartItem root = null;
            if (lastItem != null && lastItem.MenuId.HasValue)
                root = lastItem.ParentId == null || lastItem.ParentMenuId.HasValue ? lastItem : Lines.FirstOrDefault(x => x.Id == lastItem.ParentId);

            while (root != null && root.MenuId.HasValue)
            {
                SectionProductMenu menu = SectionProductMenu.getById(manager, root.MenuId.Value, storeId);
                int nextLevel = 0;

                while (menu != null)
                {
                    int menuLevel = nextLevel;
                    if (GetProductsByMenu(menu.ProductMenuID, ref menuLevel, out _, out _, out int max).Count == 0)
                        break;

                    // A choice that is itself a menu sits at its ParentMenuLevel, a plain one at its MenuLevel.
                    int chosen = Lines.Count(x => x.ParentId == root.Id && (x.ParentMenuId.HasValue ? x.ParentMenuLevel : x.MenuLevel) == menuLevel);
                    if (chosen < max)
                    {
                        parentId = root.Id;
                        level = menuLevel;
                        return menu;
                    }
                    nextLevel = menuLevel + 1;
                }

                root = root.ParentMenuId.HasValue ? Lines.FirstOrDefault(x => x.Id == root.ParentId) : null;
            }

            return null;
        }

        /// <summary>
        /// The store's products offered at the first level of the menu from level on; level moves to
        /// that level. Each level takes one choice (min and max 1). Empty when no level is left.
        /// </summary>
        private List<SectionProductObject> GetProductsByMenu(long menuId, ref int level, out string levelDescription, out int min, out int max)
        {
            levelDescription = "";
            min = 1;
            max = 1;

            List<SectionProductMenuProduct> menuProducts = SectionProductMenuProduct.getByProductMenuID(manager, menuId, storeId);
            List<SectionProductObject> storeProducts = manager.GetProducts(Store) ?? new List<SectionProductObject>();
            int fromLevel = level;

            foreach (int menuLevel in menuProducts.Select(x => x.Level).Where(x => x >= fromLevel).Distinct().OrderBy(x => x))
            {
                List<SectionProductObject> products = menuProducts.Where(x => x.Level == menuLevel)
                    .Select(x => storeProducts.FirstOrDefault(p => p.product.ProductID == x.ProductID))
                    .Where(p => p != null).ToList();

                if (products.Count > 0)
                {
                    level = menuLevel;
                    return products;
                }
            }

            return new List<SectionProductObject>();
        }

        internal void OnCartChanged(CartChangedEventArgs e)
        {
            CartChanged?.Invoke(this, e);
        }

        internal void OnPaymentCompleted(EventArgs e)
        {
            PaymentCompleted?.Invoke(this, e ?? EventArgs.Empty);
        }

        /// <summary>
        /// Sends the cart to the server's lookup, which prices it and applies the loyalty card,
        /// vouchers and prizes; the discounts, loyalty token, print text and invalid vouchers come
        /// back into the cart and its lines.
        /// </summary>
        public ValidationResult Validate(bool isClientUser)
        {
            // The order JSON is not valid for an empty cart.
            if (Lines.Count == 0 && Resources.Count == 0)
                return ValidationResult.InvalidProducts;

            IsRecalculating = true;
            try
            {
                var content = new StringContent(GetJson(true, OrderDateTime, null, ClientID, isClientUser, Workstation), Encoding.UTF8, "application/json");
                JObject result = JObject.Parse(manager.http.postRestResponse("api/transaction/lookup", content));

                if (!(LoyaltyLocalActive ?? false) && result["LoyaltyToken"] != null)
                    LoyaltyToken = (string)result["LoyaltyToken"];
                DiscountLoyalty = (decimal?)result["DiscountLoyalty"] ?? 0;
                DiscountValue = (decimal?)result["DiscountValue"] ?? DiscountLoyalty;
                LoyaltyPrint = (string)result["LoyaltyPrint"] ?? "";
                InvalidVouchers = (string)result["InvalidVouchers"];
                SymeLioRequest = (string)result["WinRestRequest"];
                LoyaltySymeLioLines = (string)result["LoyaltyWinRestLines"];
                LastValidationMessage = (string)result["Message"];

                foreach (JToken line in result["Products"] as JArray ?? new JArray())
                {
                    CartItem item = Lines.FirstOrDefault(x => x.Id == (int?)line["ID"]);
                    if (item != null)
                        item.LineLoyaltyDiscountValue = (decimal?)line["DiscountLoyalty"];
                }
            }
            catch (HTTPException ex)
            {
                LastValidationMessage = ex.MessageException;
                Log.WriteLine(TraceLevel.Error, ex.MessageException, "Cart->Validate");
                return ex.Code == HttpStatusCode.BadRequest ? ValidationResult.NOTOK : ValidationResult.StoreCommunicationFailure;
            }
            catch (Exception ex)
            {
                Log.WriteLine(TraceLevel.Error, Utils.GetFullMessage(ex), "Cart->Validate");
                return ValidationResult.StoreCommunicationFailure;
            }
            finally
            {
                IsRecalculating = false;
            }

            return ValidationResult.OK;
        }

        /// <summary>
        /// Removes a line with its menu choices and the lines linked to it. Lines gets a new list, so
        /// a caller may remove while going through the old one. With doValidation and a loyalty card
        /// on the cart, the lookup runs again so the discounts fit the remaining lines.
        /// </summary>
        public void Remove(CartItem item, bool doValidation)
        {
            if (item == null || !Lines.Contains(item))
                return;

            if (StatusCart == StatusCartEnum.PaymentBegins)
                throw new Exception("Cart in payment");

            bool hadStock = item.Product == null || HasStock(item.Product);

            var removed = new List<CartItem> { item };
            for (int i = 0; i < removed.Count; i++)
            {
                int id = removed[i].Id;
                removed.AddRange(Lines.Where(x => (x.ParentId == id || x.LinkedLineId == id) && !removed.Contains(x)).ToList());
            }

            Lines = Lines.Except(removed).ToList();
            foreach (CartItem line in removed)
                line.Remove();

            // Every change of lines clears the previous loyalty request, as Add does.
            SymeLioRequest = null;

            if (item.Product != null && hadStock != HasStock(item.Product))
                item.Product.OnStockChanged(new StockChangedArgs(!hadStock));

            if (doValidation && !string.IsNullOrEmpty(LoyaltyCard))
                Validate(IsClientUser);

            OnCartChanged(new CartChangedEventArgs(CartChangedEventArgs.ChangeTypes.Removed, item));
        }
    }
}
