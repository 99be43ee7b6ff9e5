/*
 * Holds a zone's name and description in one language, keyed by zone and language IDs.
 */
using Logging;
using System;

namespace RestaurantApp.Model
{
    public class ResourceZoneTranslate : GenericObject
    {
        public long? ID { get; set; }
        public long ResourceZoneID { get; set; }
        public long LanguageID { get; set; }
        public String Name { get; set; }
        public String Description { get; set; }
    }
}
