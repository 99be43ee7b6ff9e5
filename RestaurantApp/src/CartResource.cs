/*
 * Models one cart line for renting a resource over a date range, with add-on extras, and computes
 * what it costs. CartResourceItem holds the matrix and period objects or just their IDs, a daily
 * unit price, the dates and a list of CartResourceExtra. Total multiplies the day count by the
 * unit price plus the extras, then applies the item's percentage discount. Setting Discount copies
 * it onto the extras already in the list, so the order of Discount and AddExtra calls matters.
 */
namespace RestaurantApp {
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using RestaurantApp.Model;

    /// <summary>
    /// Price gives the discounted price of one unit only; Quantity is not applied here.
    /// </summary>
    public class CartResourceExtra
    {
        public ResourceExtra Resource { get; set; }
        public int Quantity { get; set; }
        public decimal Discount { get; set; }

        /// <summary>
        /// Resource price less Discount as a percentage. Example: price 20 with Discount 10
        /// gives 18.
        /// </summary>
        public decimal Price
        {
            get
            {
                // Resource must be set or this throws; a resource without a price counts as zero.
                if (!Resource.Price.HasValue)
                    return decimal.Zero;
                else
                    return Resource.Price.Value - Resource.Price.Value * Discount / new decimal(100);
            }
        }
    }

    public class CartResourceItem : Model.GenericObject
    {
        private Cart cart;

        public Guid Id { get; private set; }

        public Guid CartID { get; set; }

        public RestaurantApp.Model.ResourceMatrix resourceMatrix { get; private set; }

        private long resourceMatrixID;
        /// <summary>
        /// The attached matrix object's ID takes precedence; a value set here is returned only
        /// while no matrix object is attached, as after the parameterless constructor.
        /// </summary>
        public long ResourceMatrixID {
            get {
                return resourceMatrix?.ResourceMatrixID ?? resourceMatrixID;
            }
            set
            {
                resourceMatrixID = value;
            }
        }

        public RestaurantApp.Model.ResourcePeriod ResourcePeriod { get; private set; }

        private long resourcePeriodID;
        /// <summary>
        /// The same rule as ResourceMatrixID applies: the attached period's ID wins over the stored
        /// one.
        /// </summary>
        public long ResourcePeriodID
        {
            get
            {
                return ResourcePeriod?.ResourcePeriodID ?? resourcePeriodID;
            }
            set
            {
                resourcePeriodID = value;
            }
        }
        public decimal? UnitPrice { get; set; }

        private decimal discount;
        
        public decimal Discount {
            get
            {
                return this.discount;
            }
            set
            {
                // The item discount is copied to every current extra; extras added later keep
                // their own discount.
                this.discount = value;
                if (this.Extras != null && this.Extras.Count > 0)
                {
                    foreach (CartResourceExtra ex in this.Extras)
                    {
                        ex.Discount = this.discount;
                    }
                }
            }
        }

        public decimal Total
        {
            get
            {
                decimal extras;
                extras = 0;
                // This reads each extra's raw resource price rather than CartResourceExtra.Price,
                // so per-extra discounts are not used; only the item Discount below reduces
                // extras.
                if (Extras != null && Extras.Count > 0)
                {
                    // Extras are multiplied by quantity; an extra without a price would throw
                    // here.
                    extras = Extras.Select(x => x.Resource.Price.Value * x.Quantity).Sum();
                }
                decimal total;
                // Without a unit price only the extras are charged, once, regardless of dates.
                if (!this.UnitPrice.HasValue)
                    total = extras;
                else
                {
                    // If EndingTime comes before StartingTime the span is negative and the int
                    // cast truncates toward zero: -0.5 days still counts 1 day, and -1.5 days
                    // counts 0, giving a total of 0.
                    TimeSpan totalDays = this.EndingTime.Subtract(this.StartingTime);
                    // Days are counted inclusively from whole days of the span. Example: a 2.5 day
                    // span counts 3 days; unit 40 and extras 10 give 150.
                    total = ((int)totalDays.TotalDays + 1) *  extras + ((int)totalDays.TotalDays + 1) * this.UnitPrice.Value;
                }
                // Discount is a percentage of the whole total; 150 with 10 gives 135.
                return total - (total * this.Discount / 100);
            }
        }

        public DateTime StartingTime { get; set; }

        public DateTime EndingTime { get; set; }
        public List<CartResourceExtra> Extras { get; set; }

        /// <summary>
        /// Id stays Guid.Empty and no matrix or period object is attached, so the ID properties
        /// return their stored values.
        /// </summary>
        public CartResourceItem()
        {
            Extras = new List<CartResourceExtra>();
        }

        public CartResourceItem(Cart cart,
                                ResourceMatrix resourceMatrix, 
                                ResourcePeriod resourcePeriod,
                                DateTime startingTime,
                                DateTime endingTime,
                                decimal? unitprice)
        {
            this.Extras = new List<CartResourceExtra>();
            // Each constructed item gets a fresh Id, so two items with the same resource and dates
            // stay distinct.
            this.Id = Guid.NewGuid();
            this.cart = cart;
            this.resourceMatrix = resourceMatrix;
            this.ResourcePeriod = resourcePeriod;
            this.StartingTime = startingTime;
            this.EndingTime = endingTime;
            this.UnitPrice = unitprice;
        }

        public void Load(Cart cart)
        {
        }
        /// <summary>
        /// This appends without checking for duplicates and without applying the current item
        /// Discount. Extras must not be null, since the list property can be reassigned.
        /// </summary>
        public void AddExtra(CartResourceExtra extra)
        {
            this.Extras.Add(extra);
        }
    }
}
