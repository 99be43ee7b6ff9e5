namespace RestaurantApp.Utilities
{
    /// <summary>
    /// The external account a social login comes from; sent as its number.
    /// </summary>
    public enum LoginMode
    {
        Facebook = 1,
        Google = 2,
        Apple = 3
    }
}
