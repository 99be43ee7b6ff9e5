namespace RestaurantApp.Model
{
    /// <summary>
    /// The channels through which a card holder can receive an identity code.
    /// </summary>
    public class ZalrenoChannels
    {
    }
}
