/*
 * Holds a content item of an application: its optional parent, position and ordering flag,
 * optional scheduling and expiration dates, and whether it has content.
 */
using Logging;
using System;

namespace RestaurantApp.Model
{
    public class SectionContent : GenericObject
    {
        public long ContentID { get; set; }
        public long ApplicationID { get; set; }
        public long? ContentParentID { get; set; }

        public int Position { get; set; }
        public bool DescentOrder { get; set; }

        public DateTime? ExpirationDate { get; set; }
        public DateTime? SchedulingDate { get; set; }

        public bool HasContent { get; set; }
    }
}
