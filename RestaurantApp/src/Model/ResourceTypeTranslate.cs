/*
 * Holds a resource type's name and description in one language, keyed by type and language IDs.
 */
using Logging;
using System;

namespace RestaurantApp.Model
{
    public class ResourceTypeTranslate : GenericObject
    {
        public long? ID { get; set; }
        public long ResourceTypeID { get; set; }
        public long LanguageID { get; set; }
        public String Name { get; set; }
        public String Description { get; set; }
    }
}
