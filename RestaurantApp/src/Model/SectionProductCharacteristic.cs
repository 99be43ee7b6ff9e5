/*
 * Holds one characteristic of a product with its value text, an optional chosen option ID and an
 * image path.
 */
using System.Xml.Serialization;

namespace RestaurantApp.Model
{
    public class SectionProductCharacteristic
    {
        public int ID { get; set; }
        public int ProductID { get; set; }
        public int CharacteristicId { get; set; }
        public string Characteristic { get; set; }
        public int? CharacteristicOptionId { get; set; }
        public string CharacteristicValue { get; set; }
        public string ImagePath { get; set; }

    }
}
