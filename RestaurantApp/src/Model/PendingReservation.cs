namespace RestaurantApp.Model
{
    /// <summary>
    /// A reservation of a zone on a day that is not yet confirmed.
    /// </summary>
    public class PendingReservation
    {
    }
}
