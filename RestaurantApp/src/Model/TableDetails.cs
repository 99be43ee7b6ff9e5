namespace RestaurantApp.Model
{
    /// <summary>
    /// The details of a store table found by its accumulator.
    /// </summary>
    public class TableDetails
    {
    }
}
