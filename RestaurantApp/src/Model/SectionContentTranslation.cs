/*
 * Holds a content item's title, lead and body text in one language, keyed by ContentID and
 * LanguageID.
 */
using Logging;

namespace RestaurantApp.Model
{
    public class SectionContentTranslation : GenericObject
    {
        public long? ID { get; set; }
        public long ContentID { get; set; }

        public int LanguageID { get; set; }
        public string Title { get; set; }
        public string Lead { get; set; }
        public string Content { get; set; }
    }
}
