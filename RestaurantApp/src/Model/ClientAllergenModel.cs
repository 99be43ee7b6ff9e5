namespace RestaurantApp.Model
{
    /// <summary>
    /// An allergen the client has declared.
    /// </summary>
    public class ClientAllergenModel
    {
        public long AllergenID { get; set; }
        public string Name { get; set; }
    }
}
