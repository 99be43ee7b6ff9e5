namespace RestaurantApp.Model
{
    /// <summary>
    /// Common base of the back end's models.
    /// </summary>
    public class GenericObject
    {
    }
}
