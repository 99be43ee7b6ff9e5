/*
 * Links a content item to a section, pairing a ContentID with a SectionID.
 */
using Logging;
using System;

namespace RestaurantApp.Model
{
    public class SectionContentSection : GenericObject
    {
        public long? ID { get; set; }
        public long ContentID { get; set; }
        public Int32 SectionID { get; set; }
    }
}
