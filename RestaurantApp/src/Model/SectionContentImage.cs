/*
 * Holds one image of a content item, with its path, position and published flag.
 */
namespace RestaurantApp.Model
{
    public class SectionContentImage : GenericObject
    {
        public long? ID { get; set; }
        public long ImageID { get; set; }
        public long ContentID { get; set; }
        public string ImagePath { get; set; }
        public int Position { get; set; }
        public bool Published { get; set; }

    }
}
