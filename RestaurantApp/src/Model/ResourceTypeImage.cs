/*
 * Links an image path to a resource type; ResourceType.Images selects these by ResourceTypeID.
 */
using Logging;
using System;

namespace RestaurantApp.Model
{
    public class ResourceTypeImage : GenericObject
    {
        public long? ID { get; set; }
        public long ResourceTypeImageID { get; set; }
        public long ResourceTypeID { get; set; }
        public String ImagePath { get; set; }
        public int Position { get; set; }


    }
}
