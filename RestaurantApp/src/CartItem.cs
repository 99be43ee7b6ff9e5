/*
 * Represents one cart line: a product, its quantity, optional nesting under a menu line through
 * ParentId, and a private list of ingredient choices copied from the store's catalogue.
 * Constructors take the item id and line number from counters on the Cart, then build the
 * ingredient list, which draws further ids from the same counter. Prices are computed on each
 * read: UnitPrice adds selected extras to a base price, Total leaves out offered units, and
 * MenuValue adds child lines recursively. Changing Quantity pushes the new value down to menu
 * children, caps QuantityOffer, reports stock changes on the product and raises CartItemChanged,
 * which ingredient changes also raise.
 */
namespace RestaurantApp {
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using RestaurantApp.Model;

    /// <summary>
    /// Plain holder for a reservation's name, date, party size and notes, with no behaviour of its
    /// own.
    /// </summary>
    class CartReservation
    {
        public String Name { get; set; }
        public DateTime Date { get; set; }
        public Int16 People { get; set; }
        public String Notes { get; set; }
    }

    public class CartItem : Model.GenericObject
    {
        /// <summary>
        /// Raised through OnCartItemChanged with a null sender, after a real quantity change or
        /// when any owned ingredient reports a change.
        /// </summary>
        public event EventHandler CartItemChanged;

        public long? MenuId { get; set; } // quando o produto é um menu
        public long? ParentMenuId { get; set; } // quando o produto pertence a um menu
        public int? ParentMenuLevel { get; set; }
        public int? MenuLevel { get; set; }
        /// <summary>
        /// Comes from cart.LineCount, which is incremented on every construction, so each new item
        /// gets the next line number.
        /// </summary>
        public int Line { get; set; }
        /// <summary>
        /// Backing field for Quantity; QuantityData and UpdateQuantityMenu write it directly, which
        /// skips the stock checks and the change event.
        /// </summary>
        private decimal quantity;
        public decimal? PVPvalue { get; set; }
        private Cart cart;
        /// <summary>
        /// When null, UnitPrice falls back to the product's price, or zero if that has no value.
        /// </summary>
        private decimal? unitPrice;
        public DateTime CreationDate { get; set; }
        public bool DeliveryTax { get; set; }
        public bool PackagingTax { get; set; }
        public int? LinkedLineId { get; set; }
        /// <summary>
        /// Units given free: Total charges only Quantity minus this, and UpdateQuantityMenu caps it
        /// at the quantity.
        /// </summary>
        public decimal QuantityOffer { get; set; }
        public decimal? LineLoyaltyDiscountValue { get; set; }
        public int? MaxQuantityAllowed { get; set; }
        public List<Model.SectionProductIngredient> ProductIngredients {get; set; }

        /// <summary>
        /// Leaves cart and Product unset; until Load supplies them, Quantity skips its stock checks
        /// and UpdateQuantityMenu returns at once.
        /// </summary>
        public CartItem()
        {
        }

        /// <summary>
        /// Object Constructor
        /// </summary>
        /// <param name="parent_id"></param>
        /// <param name="product"></param>
        /// <param name="quantity"></param>
        public CartItem(int? parent_id, SectionProductObject product, decimal quantity, long? parentMenuId, long? menuId, int? parentLevel, int? level, Cart cart, String observations)
        {
            try
            {
                // cart is assigned first because the Quantity setter and CreateIngredients both
                // read it, and Product is set before Quantity so the stock comparison in that
                // setter can run.
                this.cart = cart;
                // Takes the cart's current ItemsID and then increments it; ingredients take later
                // values from the same counter, e.g. ItemsID 10 gives the item 10 and two
                // ingredients 11 and 12, leaving the counter at 13.
                Id = cart.ItemsID++;
                ParentId = parent_id;
                Product = product;
                Quantity = quantity;
                ParentMenuId = parentMenuId;
                MenuId = menuId;
                ParentMenuLevel = parentLevel;
                MenuLevel = level;
                this.cartId = cart.ID;
                this.Line = cart.LineCount++; // adiciona sempre uma nova linha e incrementa
                CreateIngredients();
                CreationDate = DateTime.Now;
                Observations = observations;
                Save();
            }
            catch (Exception exception)
            {
                // A failure is only logged, so the item keeps whatever fields were assigned before
                // the exception.
                Logging.Log.WriteLine(System.Diagnostics.TraceLevel.Error, exception.Message, "CartItem->Constructor");
            }
        }

        /// <summary>
        /// Builds a top-level line with an explicit unit price and no menu links or observations;
        /// here cart is assigned after Quantity, so that setter runs with no cart and skips its
        /// stock checks and child updates.
        /// </summary>
        public CartItem(int? parent_id, SectionProductObject product, decimal quantity, decimal unitValue, Cart cart)
        {
            try
            { 
                Id = cart.ItemsID++;
                ParentId = parent_id;
                Product = product;
                Quantity = quantity;
                this.cart = cart;
                ParentMenuId = null;
                MenuId = null;
                ParentMenuLevel = null;
                MenuLevel = null;
                this.cartId = cart.ID;
                this.Line = cart.LineCount++; // adiciona sempre uma nova linha e incrementa
                // Stores the base price only; reading UnitPrice still adds selected extras.
                this.UnitPrice = unitValue;
                CreateIngredients();
                CreationDate = DateTime.Now;
                Save();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Makes a new per-line copy of each catalogue ingredient for this product in this store,
        /// starting at quantity zero, so choices on this line leave the shared catalogue entries
        /// unchanged; entries whose product GetProduct cannot find are dropped.
        /// </summary>
        private void CreateIngredients()
        {
            try
            {
                // Assigned before any lookup, so the list is not null after this method returns,
                // even when the store has no catalogue entry.
                this.ProductIngredients = new List<SectionProductIngredient>();
                cart.manager._PRODUCT_INGREDIENT_.TryGetValue(cart.StoreId, out List<SectionProductIngredient> storeIngredients);
                if (storeIngredients == null)
                    return;

                List<SectionProductIngredient> productIngredients = storeIngredients.Where(x => x.ProductID == Product.product.ProductID).ToList();

                if (productIngredients == null)
                    return;

                foreach (SectionProductIngredient ingr in productIngredients)
                {
                    SectionProductObject product = cart.manager.GetProduct(cart.Store, ingr.ProductIngredientID);

                    if (product != null)
                    {
                        // Without-type ingredients get MaxQuantity 1, so they can be picked once
                        // at most; every other type keeps the catalogue maximum.
                        SectionProductIngredient newIngr = new SectionProductIngredient()
                        {
                            Id = cart.ItemsID++,
                            ProductID = ingr.ProductID,
                            ProductIngredientID = ingr.ProductIngredientID,
                            Ingredient = product,
                            MaxQuantity = ingr.IngredientType == SectionProductIngredient.TypeEnum.Without ? 1 : ingr.MaxQuantity,
                            quantity = 0,
                            Type = ingr.Type,
                            GroupTag = ingr.GroupTag
                        };

                        // Connects each copy to this item so an ingredient change reaches
                        // CartItemChanged subscribers.
                        newIngr.CartItemIngredientChanged += NewIngr_CartItemIngredientChanged;

                        this.ProductIngredients.Add(newIngr);
                    }
                }
            }
            catch (Exception ex)
            { 
                Logging.Log.WriteLine(System.Diagnostics.TraceLevel.Error, ex.Message, "CartItem->CreateIngredients");
            }
        }

        private void NewIngr_CartItemIngredientChanged(object sender, EventArgs e)
        {
            OnCartItemChanged(EventArgs.Empty);
        }

        public decimal UnitPrice
        {
            get
            {
                try
                {
                    // Adds Price times Quantity over Extra-type ingredients with a positive
                    // quantity to the base price, e.g. base 5.00 plus one extra at 0.50 with
                    // quantity 2 gives 6.00; any exception yields zero.
                    decimal extras = new decimal(0.0);
                    if (this.ProductIngredients != null)
                    {
                        var total = (from x in this.ProductIngredients
                                     where x.IngredientType == SectionProductIngredient.TypeEnum.Extra && x.Quantity > 0
                                     select x.Ingredient.Price * x.Quantity).Sum();
                        if (total != null)
                            extras = total.Value;
                    }

                    return (unitPrice == null ? (Product.Price.HasValue ? Product.Price.Value : new decimal(0.0)) : unitPrice.Value) + extras;
                }
                catch (Exception)
                {
                    return new decimal(0.0);
                }
            }
            // Reading afterwards returns the stored value plus extras, so the getter can differ
            // from what was set.
            set
            {
                unitPrice = value;
            }
        }

        /// <summary>
        /// This property returns the accumulated value of this item 
        /// considering the value from itself and all children that may exist.
        /// This value will be used when this product is a menu and calculations 
        /// of the menu costs must be considered 
        /// 
        /// e.g.
        /// This product is a menu with three components (hamburger, cheese sandwitch and soda). 
        /// The real value of the hamburger is only 3€ but the cost of this menu should be consider with the current soda value.
        /// A sandwitch costs 4€, etc...
        /// In this case the menu will cost the sum of the three products unit price.
        /// 
        /// </summary>
        public decimal MenuValue
        {
            get
            {
                if (MenuId == null)
                    return UnitPrice;
                else
                {
                    // Adds the MenuValue of every cart line whose ParentId is this Id, recursing
                    // through nested menus and using unit values with no quantities, e.g. a menu
                    // at 0 with children at 3 and 4 gives 7.
                    return UnitPrice + cart.Lines.Where(x => x.ParentId == this.Id).Sum(x => x.MenuValue);
                }
            }
        }

        public decimal Total
        {
            get
            {
                // Example: UnitPrice 2.50, Quantity 3, QuantityOffer 1 gives 2.50 × 2 = 5.00.
                return UnitPrice * (Quantity - QuantityOffer);
            }
        }

        public decimal Quantity 
        {
            get { return quantity; }
            set
            {
                // Setting the current value returns here, so no child update, stock event or
                // change event follows.
                if (quantity == value)
                    return;
                
                // Stock is sampled before and after the change so that Product.OnStockChanged
                // fires only when availability flips, while CartItemChanged fires on every real
                // change.
                bool hasStock = false;
                bool hasStockAfterUpdate = false;

                if (Product != null && cart != null)
                    hasStock = cart.HasStock(Product);

                quantity = value;
                UpdateQuantityMenu(this.Id);

                if (Product != null && cart != null)
                    hasStockAfterUpdate = cart.HasStock(Product);

                if (hasStock != hasStockAfterUpdate)
                    Product.OnStockChanged(new StockChangedArgs(hasStockAfterUpdate));

                OnCartItemChanged(EventArgs.Empty);
            }
        }

        public bool HasStock
        { 
            get
            {
                if (Product == null)
                    return false;

                // Defers to the cart, which judges stock for the product as a whole.
                return cart.HasStock(Product);
            }
        }

        public SectionProductObject Product { get; set; }

        public string ProductName
        {
            get
            {
                // Adds chosen ingredients in parentheses, with a count and X when above 1, e.g.
                // "Burger" with cheese at 2 and bacon at 1 becomes "Burger (2Xcheese,bacon)".
                string name = Product.productTranslation.Name;

                if (ProductIngredients != null)
                {
                    List<SectionProductIngredient> normalIngredients = ProductIngredients.Where(x => x.quantity > 0).ToList();

                    // The parentheses appear only when some quantity is above zero, but the loop
                    // then lists every ingredient whose quantity is non-zero.
                    if (normalIngredients.Count() > 0)
                    {
                                    name += " (";
                                    foreach (SectionProductIngredient ingr in ProductIngredients)
                                    {
                                        if (ingr.quantity != 0)
                                        {
                                            if (ingr.quantity > 1)
                                                name = name + ingr.quantity.ToString() + "X";

                                            name = name + ingr.Ingredient.productTranslation.Name + ",";
                                        }
                                    }
                                    // Drops the comma left after the last listed ingredient.
                                    if (name.EndsWith(","))
                                        name = name.Remove(name.Length - 1);

                                    name += ")";
                    }
                }

                return name;
            }
        }

        public int Id { get; set; }

        public int? ParentId {get; set;}

        private Guid cartId;
        public Guid CartId
        {
            get { return this.cartId; }
            set { cartId = value; }
        }

        /// <summary>
        /// Written by the ProductId setter and read by Load to find the product; the ProductId
        /// getter reads from Product instead.
        /// </summary>
        long productId;

        public long ProductId
        {
            get { return Product.product.ProductID; }
            set { productId = value; }
        }
          
        /// <summary>
        /// Reads and writes the field directly, with no menu propagation, stock events or
        /// CartItemChanged.
        /// </summary>
        public decimal QuantityData
        {
            get { return quantity; }
            set { quantity = value; }
        }          

        /// <summary>
        /// Gives every descendant line, found through ParentId, this item's quantity; the nested
        /// calls still run on this item, so all levels get the same value and only this item's
        /// QuantityOffer is capped, e.g. quantity 2 with offer 3 leaves offer 2.
        /// </summary>
        private void UpdateQuantityMenu(int parentID) 
        {
            try
            {
                if (cart == null)
                    return;

                foreach (CartItem child in cart.Lines.Where(x => x.ParentId == parentID))
                {
                    child.quantity = quantity; // preenche a quantidade de todo o menu para a mesma quantidade do produto que originou o menu
                    UpdateQuantityMenu(child.Id);
                }
                // QuantityOffer cant't be biger than quantity
                this.QuantityOffer = Math.Min(quantity, this.QuantityOffer);
            }
            catch (Exception)
            {
            }
        }
        

        public string Observations { get; set; }

        public string TagID { get; set; }
        public string FullTagID { get; set; }
        public string LineEan { get; set; }
        public string LineSku { get; set; }
        public long? LineFuelCode { get; set; }
        public decimal? LineFuelPrice { get; set; }
        public decimal? LineFuelPreAuthorized { get; set; }
        public decimal LineFuelQuantity {
            get
            {
                // Both the pre-authorised amount and the price must be positive, otherwise the
                // result is 0; e.g. 50.00 / 1.75 = 28.571… rounds to 28.57.
                if (LineFuelPreAuthorized.GetValueOrDefault() > 0)
                {
                    if (LineFuelPrice.GetValueOrDefault() > 0)
                    {
                        return Math.Round(LineFuelPreAuthorized.GetValueOrDefault() / LineFuelPrice.GetValueOrDefault(), 2);
                    }
                }
                return 0;
            }
        }
        internal void OnCartItemChanged(EventArgs eventArgs)
        {
            try
            {
                // Handlers get a null sender, and Save runs only when at least one handler is
                // attached.
                if (this.CartItemChanged != null)
                {
                    this.CartItemChanged(null, eventArgs);
                    Save();
                }
            }
            catch (Exception)
            {
            }
        }

        private void Save()
        {
        }

        internal void Remove()
        { 
        }

        /// <summary>
        /// Re-attaches an item to a cart and picks the store product whose ProductID equals the
        /// stored productId, leaving Product null when none matches.
        /// </summary>
        internal void Load(Cart cart)
        {
            try
            {
                this.cart = cart;
                Product = cart.manager.GetProducts(cart.Store, true, false).Where(x => x.product.ProductID == productId).FirstOrDefault();
            }
            catch (Exception)
            {
            }
        }
    }
}
