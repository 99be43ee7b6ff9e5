using Logging;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace RestaurantApp.Model
{
    /// <summary>
    /// A product of a product template, either included or excluded.
    /// </summary>
    public class SectionProductsTemplate
    {
        public long ProductTemplateID { get; set; }
        public long ProductID { get; set; }
        public bool Excluded { get; set; }

        /// <summary>
        /// Ids of the products the templates include; empty on failure.
        /// </summary>
        public static IEnumerable<long> GetTemplateProducts(Manager manager, IEnumerable<ProductTemplate> templates)
        {
            return Get(manager, templates).Where(x => !x.Excluded).Select(x => x.ProductID).Distinct().ToList();
        }

        /// <summary>
        /// Ids of the products the templates exclude; empty on failure.
        /// </summary>
        public static IEnumerable<long> GetTemplateExcludedProducts(Manager manager, IEnumerable<ProductTemplate> templates)
        {
            return Get(manager, templates).Where(x => x.Excluded).Select(x => x.ProductID).Distinct().ToList();
        }

        private static List<SectionProductsTemplate> Get(Manager manager, IEnumerable<ProductTemplate> templates)
        {
            try
            {
                string ids = string.Join(",", templates.Select(x => x.ProductTemplateID));
                return Utils.Deserialize<List<SectionProductsTemplate>>(manager.http.getRestResponse($"api/query/GetProductsTemplates?productTemplateIDs={ids}")) ?? new List<SectionProductsTemplate>();
            }
            catch (Exception ex)
            {
                Log.WriteLine(TraceLevel.Error, ex.Message, "SectionProductsTemplate->Get");
            }
            return new List<SectionProductsTemplate>();
        }
    }
}
