/*
 * Keeps an order being built for one store: its product or resource lines, client and invoice
 * details, loyalty and payment state, and totals and counts derived from those lines. Add is the
 * main path: it checks stock and per-request limits, works out whether the product joins an open
 * menu, starts a menu, merges into an existing line or stands alone, appends the line and raises
 * CartChanged. Menu state is read back from the last line through GetCurrentMenu and
 * GetProductsByMenu, so the order of Lines drives which menu and level the next product lands in.
 * Store lookups go through the Manager given to the constructor.
 */
using Newtonsoft.Json;
using RestaurantApp.Model;
using System;
using System.Collections.Generic;
using System.Linq;
using static RestaurantApp.Cart;

namespace RestaurantApp
{
    public partial class Cart : GenericObject
    {
        /// <summary>
        /// Parsed resource list; together with LinesParsed it feeds TotalParsed, separately from
        /// Lines and Resources.
        /// </summary>
        public List<CartResourceItem> ResourcesParsed;

        /// <summary>
        /// Backing value of LoyaltyToken; only the property setter also mirrors it to secure
        /// storage.
        /// </summary>
        private string _loyaltyToken = null;

        /// <summary>
        /// Raised by Add with Added for each appended line, and with Modified whenever that line
        /// reports its own change.
        /// </summary>
        public event EventHandler<CartChangedEventArgs> CartChanged;

        public event EventHandler PaymentCompleted;


        public event EventHandler<LoyaltyChangedEventArgs> LoyaltyChanged;

        public event EventHandler<LocalLoyaltyEventArgs> LocalLoyaltySetLoyaltyCard;
        public event EventHandler<LocalLoyaltyEventArgs> LocalLoyaltyAbortLoyalty;
        public event EventHandler<LocalLoyaltyEventArgs> LocalLoyaltyApplyLoyalty;
        public event EventHandler<LocalLoyaltyEventArgs> LocalLoyaltyObtainCardValueUseAuthorization;
        public event EventHandler<LocalLoyaltyEventArgs> LocalLoyaltyValidatePIN;
        public event EventHandler<LocalLoyaltyEventArgs> LocalLoyaltyApplyLoyaltyForMB;

        public CartDelivery delivery { get; set; }
        public DeliveryTypeEnum DeliveryType { get; set; }
        public string PhoneNumberForNotification { get; set; }
        /// <summary>
        /// Declared with new, so it hides the Discount member of GenericObject; code holding the
        /// cart as GenericObject reads the base member instead.
        /// </summary>
        public new decimal Discount { get; set; }

        public decimal DiscountValue { get; set; }

        public decimal DiscountLoyalty { get; set; }

        public decimal DiscountInPercentage { get; set; }

        public decimal DiscountLoyaltyPaymethod { get; set; }

        public decimal? GlobalDiscountPercentage { get; set; }

        /// <summary>
        /// Data de criação do cart local
        /// </summary>
        public DateTime? Date { get; private set; }

        /// <summary>
        /// Data e Hora da encomenda, quando há reservas a data uti
        /// </summary>
        public DateTime? OrderDateTime { get; private set; }


        public long? ClientID { get; private set; }

        public bool IsClientUser { get; private set; }

        public int? Workstation { get; private set; }

        public DiscountTypeEnum DiscountType { get; set; }


        public bool UseLoyaltyTaxNumber { get; set; }


        [OrderSave(91)]
        public string SymeLioRequest { get; set; }
        [OrderSave(92)]
        public string SymelioAccumulator { get; set; }

        /// <summary>
        /// Nº do processo (Estado: Taking Away)
        /// </summary>
        public long? ProcessID { get; set; }

        /// <summary>
        /// Campo para guardar o último ID dos items de uma encomenda.
        /// </summary>
        public int ItemsID { get; set; }

        /// <summary>
        /// ID unico da encomenda.
        /// </summary>
        [OrderSave(1)]
        public Guid ID { get; private set; }

        public int LineCount { get; set; }

        /// <summary>
        /// Lista de items da encomenda.
        /// </summary>
        [OrderSave(2)]
        public List<CartItem> Lines { get; private set; }

        public List<CartItem> LinesParsed { get; set; }

        public List<CartResourceItem> Resources { get; private set; }

        [OrderSave(3)]
        public string ClientTaxNumber { get; set; }

        [OrderSave(4)]
        public string clientName { get; set; }

        [OrderSave(5)]
        public string clientAddress { get; set; }

        [OrderSave(6)]
        public string ClientExtraInfo { get; set; }

        [OrderSave(7)]
        public string InvoiceEmail { get; set; }

        [OrderSave(8)]
        public string ClientLoyaltyCard { get; set; }

        [OrderSave(9)]
        private string _LoyaltyCard { get; set; }

        [OrderSave(9)]
        public string LoyaltyCard
        {
            get { return _LoyaltyCard; }
            // Raises LoyaltyChanged on every assignment, including null and a value equal to the
            // current one, so subscribers must tolerate repeats.
            set { _LoyaltyCard = value; LoyaltyChanged?.Invoke(this, new LoyaltyChangedEventArgs(_LoyaltyCard)); }
        }

        [OrderSave(10)]
        public string LoyaltyPrint { get; set; }

        [OrderSave(11)]
        public int? LoyaltySistemGateway { get; set; }

        [OrderSave(12)]
        public string LoyaltyPromotionCode { get; set; }

        [OrderSave(13)]
        public decimal? LoyaltyValueToRebate { get; set; }

        [OrderSave(14)]
        public string LoyaltyExtraInfo { get; set; }

        [OrderSave(15)]
        public List<string> LoyaltyPrizesToRebate { get; set; }

        [OrderSave(16)]
        public CardInformation LoyaltyCardInformation { get; set; }

        [OrderSave(17)]
        public PaymentMethodStore PayMethod { get; set; }

        [OrderSave(18)]
        public StatusCartEnum StatusCart { get; private set; }

        [OrderSave(19)]
        public long? RequestNumber { get; private set; }

        [OrderSave(20)]
        public long? TransactionId { get; set; }

        [OrderSave(21)]
        public string ExternalAccumulator { get; set; }

        [OrderSave(22)]
        public long? CurrentPaymentId { get; set; }

        [OrderSave(23)]
        public string Usertoken { get; set; }

        [OrderSave(24)]
        public string MBWayPhone { get; set; }

        [OrderSave(25)]
        public string ShortTransactionId { get; set; }

        [OrderSave(26)]
        public bool IsKiosk { get; set; }

        [OrderSave(27)]
        public string ClientNameAlias { get; set; }

        [OrderSave(29)]
        public int? CTTOnline { get; set; }

        /// <summary>
        /// Ultima mensagem de validação de cart.lookup
        /// </summary>
        public string LastValidationMessage { get; set; }

        /// <summary>
        /// Only settable inside the class.
        /// </summary>
        public bool LoadSuccess { get; private set; }

        public bool PackagingTax { get; set; }

        public int PackagingValidation { get; set; }

        public int PaymentAttempts { get; set; }

        public bool IsRecalculating { get; set; }

        public bool LoyaltyRebateUseAuthorized { get; set; }

        public PinResponse LoyaltyPinAuthorized { get; set; }

        public List<DocExtra> HeaderExtras { get; set; } = null;

        public long? LoyaltyPromoFixedCode { get; set; }

        public string LoyaltySymeLioLines { get; set; }

        public string CartExternalCode { get; set; }

        public string ErrosMessages { get; set; }

        /// <summary>
        /// Falls back to "pt-PT" when the store, its store record or its culture is missing.
        /// </summary>
        public string CultureInfo => Store?.store?.CultureInfo ?? ("pt-PT");

        public CartTypeEnum CartType
        {
            // A cart is a resource cart as soon as Resources has any entry; Total, Count and
            // CountLines all switch on this, so a mixed cart ignores its product lines.
            get
            {
                if (Resources.Count == 0)
                    return CartTypeEnum.Products;
                else
                    return CartTypeEnum.Resources;
            }
        }

        internal Manager manager;

        public StoreObject Store
        {
            // Uses the manager's store cache first and asks the manager for the store only when
            // StoreId is not cached; needs the manager set, which only the storeId constructor
            // does.
            get
            {
                if (!manager._STORES_.TryGetValue(StoreId, out StoreObject store))
                {
                    return manager.GetStore(StoreId);
                }
                return store;
            }
        }
        public string StoreName
        {
            get
            {
                // A StoreId of 0 gives an empty name without touching the manager.
                if (StoreId != 0)
                {
                    return manager.GetStore(StoreId).entity.Name;
                }
                else
                {
                    return "";
                }
            }
        }

        public string QRCodeTransactionId
        {
            // Empty string while no TransactionId is set; otherwise a link built from the store's
            // StoreID and the transaction id, which needs Store to resolve.
            get
            {
                return TransactionId != null ? "https://restaurants.booking.example/" + Store.store.StoreID.ToString() + "/" + TransactionId.Value.ToString() : "";
            }
        }

        /// <summary>
        /// Total de preço.
        /// </summary>
        public decimal Total
        {
            get
            {
                // For a products cart this sums every line, menu components included, since each
                // CartItem carries its own Total.
                if (CartType == CartTypeEnum.Products)
                    return Lines.Sum(x => x.Total);
                else
                    return Resources.Sum(x => x.Total);
            }
        }

        public decimal? LoyaltyLocalPromotionDiscount { get; set; }

        public bool? LoyaltyLocalActive { get; set; }

        /// <summary>
        /// Total de preço c/ Desconto.
        /// </summary>
        public decimal TotalWithDiscount => Total - DiscountValue;

        /// <summary>
        /// Adds both parsed lists regardless of CartType.
        /// </summary>
        public decimal TotalParsed => LinesParsed.Sum(x => x.Total) + ResourcesParsed.Sum(x => x.Total);

        /// <summary>
        /// Contador de quantidades.
        /// </summary>
        public decimal Count
        {
            get
            {
                // Only top-level lines count, so a menu with quantity 2 and two component lines
                // gives a Count of 2, not 6.
                if (CartType == CartTypeEnum.Products)
                    return Lines.Where(x => !x.ParentId.HasValue).Sum(x => x.Quantity);
                else
                    return Resources.Count;
            }
        }

        /// <summary>
        /// Contador de items na lista.
        /// </summary>
        public decimal CountLines
        {
            get
            {
                // Top-level lines only: the same menu with two components gives 1.
                if (CartType == CartTypeEnum.Products)
                    return Lines.Where(x => !x.ParentId.HasValue).Count();
                else
                    return Resources.Count;
            }
        }

        /// <summary>
        /// Pode o carrinho ser editado?
        /// </summary>
        public bool Editable => StatusCart != StatusCartEnum.WaitingForPayment && string.IsNullOrEmpty(LoyaltyCard);

        private string LoyaltyVouchersToRebate { get; set; }

        /// <summary>
        /// Splits the stored comma list and removes entries present in InvalidVouchersArray; Except
        /// also drops duplicates, so "A,A,B" with invalid "B" gives ["A"]. Entries are not trimmed,
        /// so "A, B" keeps " B".
        /// </summary>
        public List<string> LoyaltyVouchersToRebateArray => LoyaltyVouchersToRebate != null ? LoyaltyVouchersToRebate.Split(',').ToList().Except(InvalidVouchersArray).ToList() : new List<string>();

        public string InvalidVouchers { get; set; }

        private long storeId { get; set; }

        public long StoreId { get => storeId; set => storeId = value; }

        public string KioskEpayTerminalMessage { get; set; }

        /// <summary>
        /// True for any other message, null included.
        /// </summary>
        public bool KioskPaymentRetry => KioskEpayTerminalMessage != "RECOVERY_TICKET";

        /// <summary>
        /// Comma-split without trimming; null gives an empty list.
        /// </summary>
        public List<string> InvalidVouchersArray => InvalidVouchers != null ? InvalidVouchers.Split(',').ToList() : new List<string>();

        private CartReservation reservation { get; set; }

        private String ResponseToken { get; set; }

        /// <summary>
        /// Comando: Retornar à página do pedido do Pagamento. Ex. MBW
        /// </summary>
        public string Callback { get; private set; } = "";

        /// <summary>
        /// Queue of product-to-suggestions pairs filled by Add; each pair holds the added product
        /// and its non-empty suggestion list.
        /// </summary>
        public List<KeyValuePair<SectionProductObject, IEnumerable<SectionProductObject>>> SuggestionProductsPending { get; set; } = new List<KeyValuePair<SectionProductObject, IEnumerable<SectionProductObject>>>();

        public List<long> No_Online_Stock_Products { get; set; }

        private List<CurrentMenu> MenuQueue { get; set; }

        private MobilePayment mobilePayment { get; set; }

        private bool ConfirmingPayment { get; set; }

        public long FuelPumpId { get; set; }

        #region Object

        /// <summary>
        ///  Construtor da class Cart.
        /// </summary>
        public Cart()
        {
            Lines = new List<CartItem>();
            LinesParsed = new List<CartItem>();
            ResourcesParsed = new List<CartResourceItem>();
            Resources = new List<CartResourceItem>();
            ID = Guid.NewGuid();
            MenuQueue = new List<CurrentMenu>();
            Discount = Decimal.Zero;
        }

        #endregion

        #region Cart

        /// <summary>
        /// Cria um novo objeto do tipo Cart.
        /// </summary>
        /// <param name="storeId">Id das Loja de partida para o carrinho.</param>
        public Cart(long storeId,Manager manager) : this()
        {
            // A new cart starts InProgress; Add refuses only the PaymentBegins status.
            StatusCart = StatusCartEnum.InProgress;
            this.manager = manager;
            StoreId = storeId;
        }

        /// <summary>
        /// Convenience overload that discards the menu, level and suggestion outputs and passes no
        /// linked line.
        /// </summary>
        public CartItem Add(SectionProductObject product, decimal quantity = 1, string observations = null, List<SectionProductIngredient> ingredients = null, bool groupLines = false)
        {
            List<SectionProductObject> productsAllow;
            string levelDescription;
            List<SectionProductObject> suggestionProducts;
            int minProducts, maxProducts;

            return Add(product, quantity, out productsAllow, out levelDescription, out suggestionProducts, out minProducts, out maxProducts, observations, ingredients, groupLines, -1);
        }

        public CartItem Add(SectionProductObject product, out List<SectionProductObject> productsAllow, out string levelDescription, string observations = null, List<SectionProductIngredient> ingredients = null, bool groupLines = false)
        {
            // Adds a quantity of one.
            return Add(product, 1, out productsAllow, out levelDescription, observations, ingredients, groupLines);
        }

        public CartItem Add(SectionProductObject product, decimal quantity, out List<SectionProductObject> productsAllow, out string levelDescription, string observations = null, List<SectionProductIngredient> ingredients = null, bool groupLines = false)
        {
            return Add(product, quantity, out productsAllow, out levelDescription, out List<SectionProductObject> suggestionProducts, out int minProducts, out int maxProducts, observations, ingredients, groupLines);
        }

        /// <summary>
        /// On return productsAllow lists the choices for the next menu level (null when no menu is
        /// open), with levelDescription and the min and max selectable; minProducts and maxProducts
        /// default to 1. Returns the new or merged line, or null when a check fails.
        /// </summary>
        public CartItem Add(SectionProductObject product, decimal quantity, out List<SectionProductObject> productsAllow, out string levelDescription, out List<SectionProductObject> suggestionProducts, out int minProducts, out int maxProducts, string observations = null, List<SectionProductIngredient> ingredients = null, bool groupLines = false, int linkedId = -1, bool excludedFreeQuantity = false)
        {
            // Any pending SymeLio request is cleared because the cart content is about to change.
            SymeLioRequest = null;

            KeyValuePair<SectionProductObject, IEnumerable<SectionProductObject>> itemSuggestionProductPair = new KeyValuePair<SectionProductObject, IEnumerable<SectionProductObject>>();

            levelDescription = "";
            productsAllow = null;
            maxProducts = 1;
            minProducts = 1;
            CartItem newCartItem = null;
            int? parentId = null;
            int currentlevel = 0;

            if (ingredients == null)
            {
                ingredients = new List<SectionProductIngredient>();
            }

            // Suggestions are fetched before the payment check, so this lookup runs even for a
            // cart that is then refused.
            suggestionProducts = SectionProductSuggestion.Get(manager, product.product.ProductID, StoreId, excludedFreeQuantity: excludedFreeQuantity);

            if (suggestionProducts?.Any() == true)
            {
                itemSuggestionProductPair = new KeyValuePair<SectionProductObject, IEnumerable<SectionProductObject>>(product, suggestionProducts);
            }

            // Thrown outside the try block, so unlike the quantity checks this one reaches the
            // caller.
            if (StatusCart == StatusCartEnum.PaymentBegins)
            {
                throw new Exception("Cart in payment");
            }

            try
            {
                // Families of this product in the cart's store; when the first one requires
                // production-table validation, stock is checked even if the store does not manage
                // stock.
                List<SectionProductFamilyObject> family = manager._PRODUCT_ALL_FAMILY_[Store.store.StoreID].Where(query => query.productFamily.ProductFamilyID == product.product.ProductFamilyID).ToList();

                // verificar parametri que obrigam a confirmar as quantidades
                if (family != null && family.Count > 0)
                {
                    if (family.First().productFamily.ProdutionTableValidation != null)
                    {
                        if (!this.HasStock(product))
                        {
                            throw new Exception("Invalid Quantity");
                        }
                    }
                }

                // Store-level stock check applies only when the product is its own stock item
                // (StockID equal to ProductID).
                if (this.Store.store.StockManagement == true && product.productStore.StockID == product.product.ProductID)
                {
                    if (!this.HasStock(product))
                    {
                        throw new Exception("Invalid Quantity");
                    }
                }

                // These failures throw before any line is created, so the catch below logs them
                // and Add returns null without changing Lines.
                if (!this.ValidateMaxQuantityPerRequest(product, quantity))
                {
                    throw new Exception("Invalid Quantity");
                }

                // Menu state is taken from the line with the highest Line value, not from the end
                // of the list.
                CartItem lastItem = this.Lines.OrderBy(x => x.Line).LastOrDefault();
                SectionProductMenu lastMenu = GetCurrentMenu(lastItem, out parentId, out currentlevel);
                SectionProductMenu productMenu = SectionProductMenu.get(manager, product.product.ProductID, storeId);

                // An open menu with nothing left to offer at its current level counts as closed,
                // so the new product is not attached to it.
                if (lastMenu != null && GetProductsByMenu(lastMenu.ProductMenuID, ref currentlevel, out _, out _, out _).Count == 0)
                {
                    parentId = null;
                    lastMenu = null;
                }

                // A product that is itself a menu, added while no menu is open, starts a new
                // top-level menu line carrying its own ProductMenuID.
                if (productMenu != null && lastMenu == null)
                {
                    newCartItem = new CartItem(parentId, product, quantity, null, productMenu.ProductMenuID, 0, 0, this, observations);
                }
                else if (groupLines && lastMenu == null && Lines.Any())
                {
                    // Merging needs the same product instance and the same non-zero ingredients;
                    // only the first such line is checked, and if it sits inside a menu a new line
                    // is created further down.
                    CartItem item = Lines.FirstOrDefault(query => query.Product == product && SectionProductIngredientListEquals(query.ProductIngredients, ingredients));

                    if (item != null && item.ParentId == null)
                    {
                        // A merged line returns here, before Lines.Add and before the Added event,
                        // and yields no menu choices or queued suggestions.
                        item.Quantity += quantity;

                        productsAllow = null;

                        return item;
                    }
                }

                // Runs with the open menu's current level; levelDescription, minProducts and
                // maxProducts are filled here even when the product then falls outside the menu.
                if (lastMenu != null && GetProductsByMenu(lastMenu.ProductMenuID, ref currentlevel, out levelDescription, out minProducts, out maxProducts).Count > 0)
                {
                    // A product that is not offered at this level of the open menu is added as a separate
                    // top-level line and leaves the menu open.
                    if (SectionProductMenuProduct.getByProductID(manager, product.product.ProductID, currentlevel, storeId).FirstOrDefault(x => x.ProductMenuID == lastMenu.ProductMenuID) == null)
                    {
                        newCartItem = new CartItem(null, product, quantity, null, null, null, null, this, observations);
                    }
                    else
                    {
                        // A plain product becomes a component of the open menu at the current
                        // level; a product that is itself a menu also becomes a component but
                        // keeps its own menu id, opening a submenu.
                        if (productMenu == null)
                        {
                            newCartItem = new CartItem(parentId, product, quantity, null, lastMenu.ProductMenuID, 0, currentlevel, this, observations);
                        }
                        else
                        {
                            newCartItem = new CartItem(parentId, product, quantity, lastMenu.ProductMenuID, productMenu.ProductMenuID, currentlevel, 0, this, observations);
                        }
                        // Components take the product's own Price, or 0 when it has none,
                        // overriding whatever the CartItem constructor set.
                        newCartItem.UnitPrice = product.Price.HasValue ? product.Price.Value : 0;
                    }
                }

                // Catches every case the branches above leave open, such as a plain product with
                // no open menu and no merge.
                if (newCartItem == null)
                {
                    newCartItem = new CartItem(null, product, quantity, null, null, null, null, this, observations);
                }

                // Requested ingredient quantities are copied onto the matching ingredients of the
                // new line by ProductIngredientID; requested ingredients the line does not have
                // are ignored.
                if (newCartItem.ProductIngredients != null)
                {
                    foreach (SectionProductIngredient ingredient in ingredients)
                    {
                        SectionProductIngredient productIngredient = newCartItem.ProductIngredients.FirstOrDefault(query => query.ProductIngredientID == ingredient.ProductIngredientID);

                        if (productIngredient != null)
                        {
                            productIngredient.Quantity = ingredient.Quantity;
                        }
                    }
                }

                // Only top-level lines are linked to another line; a component line never gets
                // LinkedLineId.
                if (newCartItem.ParentId == null && linkedId >= 0)
                {
                    newCartItem.LinkedLineId = linkedId;

                    linkedId = -1;
                }

                Lines.Add(newCartItem);

                // Menu state is read again from the line just added, so a line that opens or
                // continues a menu returns the choices for its next level.
                SectionProductMenu currentMenu = GetCurrentMenu(newCartItem, out parentId, out currentlevel);

                if (currentMenu != null)
                {
                    productsAllow = GetProductsByMenu(currentMenu.ProductMenuID, ref currentlevel, out levelDescription, out minProducts, out maxProducts);
                }

                // Each change reported by the line is re-raised as a Modified cart change for that
                // line.
                newCartItem.CartItemChanged += delegate (object sender, EventArgs e)
                {
                    OnCartChanged(new CartChangedEventArgs(CartChangedEventArgs.ChangeTypes.Modified, newCartItem));
                };
                OnCartChanged(new CartChangedEventArgs(CartChangedEventArgs.ChangeTypes.Added, newCartItem));

                // With exactly one choice at the next level it is added automatically with the
                // same quantity, and that component line is returned instead; observations,
                // ingredients and the linked id are not passed on, and this line's suggestions are
                // not queued.
                if (productsAllow != null && productsAllow.Count == 1)
                {
                    return Add(productsAllow[0], quantity, out productsAllow, out levelDescription, out suggestionProducts, out minProducts, out maxProducts);
                }

                // A null SuggestionMode is treated as 0, which behaves like OutsideMenu.
                int suggestionMode = product.product.SuggestionMode.GetValueOrDefault();

                // Top-level lines queue suggestions for mode 0, OutsideMenu or Both; lines inside
                // a menu only for InsideMenu or Both. The pair has a key only when suggestions
                // were found.
                if (newCartItem.ParentId == null)
                {
                    if (suggestionMode == 0 || suggestionMode == (int)SectionProduct.SuggestionModeEnum.OutsideMenu || suggestionMode == (int)SectionProduct.SuggestionModeEnum.Both)
                    {
                        if (itemSuggestionProductPair.Key != null && itemSuggestionProductPair.Value != null)
                        {
                            SuggestionProductsPending.Add(itemSuggestionProductPair);
                        }
                    }
                }
                else
                {
                    if (suggestionMode == (int)SectionProduct.SuggestionModeEnum.Both || suggestionMode == (int)SectionProduct.SuggestionModeEnum.InsideMenu)
                    {
                        if (itemSuggestionProductPair.Key != null && itemSuggestionProductPair.Value != null)
                        {
                            SuggestionProductsPending.Add(itemSuggestionProductPair);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Logs only the message and swallows the exception, so callers see a null or
                // partial result rather than an error.
                Logging.Log.WriteLine(System.Diagnostics.TraceLevel.Error, e.Message, "Cart->Add");
            }
            return newCartItem;
        }

        /// <summary>
        /// Compares a line's ingredients, ignoring those with zero or negative quantity, against
        /// the requested list: the counts must match and each requested id must appear with the
        /// same quantity. Example: line A=1, B=0, C=2 against requested A=1, C=2 filters to A and
        /// C, counts 2 = 2, both found, so true.
        /// </summary>
        private bool SectionProductIngredientListEquals(List<SectionProductIngredient> allIngredients, List<SectionProductIngredient> ingredientsToMatch)
        {
            List<SectionProductIngredient> allIngredientsNotNull = allIngredients.Where(query => query.Quantity > 0).ToList();

            if (allIngredientsNotNull.Count != ingredientsToMatch.Count)
            {
                return false;
            }

            foreach (SectionProductIngredient ingredient in ingredientsToMatch)
            {
                if (allIngredientsNotNull.FirstOrDefault(query => query.ProductIngredientID == ingredient.ProductIngredientID && query.Quantity == ingredient.Quantity) == null)
                {
                    return false;
                }
            }

            return true;
        }
       
        /// <summary>
        /// Returns the highest Level among the products of the line's menu, or of its parent menu
        /// when submenu is true; 0 for a null line or one without MenuId. parentId and currentLevel
        /// always come back as null and 0.
        /// </summary>
        private int GetLevelCurrentMenu(CartItem lastItem, out int? parentId, out int currentLevel, bool submenu = false)
        {
            SectionProductMenu lastMenu = null;
            parentId = null;
            currentLevel = 0;
            int maxLevel = 0;

            if (lastItem == null || !lastItem.MenuId.HasValue)
            {
                return 0;
            }

            if (!submenu)
            {

                lastMenu = SectionProductMenu.getById(manager, lastItem.MenuId.Value, storeId); // pega em products menu pelo id
                maxLevel = SectionProductMenuProduct.getByProductMenuID(manager, lastMenu.ProductMenuID, storeId).Max(x => x.Level);
            }
            else
            {
                // Requires ParentMenuId on the line when submenu is set.
                lastMenu = SectionProductMenu.getById(manager, lastItem.ParentMenuId.Value, storeId);
                maxLevel = SectionProductMenuProduct.getByProductMenuID(manager, lastMenu.ProductMenuID, storeId).Max(x => x.Level);
            }
            return maxLevel;
        }
        #endregion

        #region this

        #region reservation

        /// <summary>
        /// Guarda o cart para troca de páginas;
        /// </summary>
        public string LoyaltyToken
        {
            get
            {
                return _loyaltyToken;
            }
            set
            {
                // The field is updated first, so the getter reflects the new value even when
                // storage is skipped or saving fails.
                _loyaltyToken = value;

                // Kiosk carts and hosts without secure storage keep the token in memory only.
                if (SecureStorage.Current != null && !IsKiosk)
                {
                    // A null, empty or blank token deletes the stored entry rather than saving it.
                    if (string.IsNullOrWhiteSpace(_loyaltyToken))
                    {
                        SecureStorage.Current.DeleteKey("LoyaltyToken");
                    }
                    else
                    {
                        try
                        {
                            // The saved record captures LoyaltyCard as it is at this moment, so
                            // the card should be set before the token for both to be stored
                            // together.
                            SavedLoyaltyToken token = new SavedLoyaltyToken
                            {
                                StoreID = storeId,
                                LocalAppID = ID.ToString(),
                                LoyaltyCard = LoyaltyCard,
                                LoyaltyToken = _loyaltyToken
                            };
                            SecureStorage.Current.SetKey("LoyaltyToken", Utils.Serialize(token));
                        }
                        catch (Exception) { }
                    }
                }
            }
        }
        #endregion

        #endregion
    }
}
