namespace RestaurantApp.Model
{
    /// <summary>
    /// An extra field of an order document header.
    /// </summary>
    public class DocExtra
    {
    }
}
