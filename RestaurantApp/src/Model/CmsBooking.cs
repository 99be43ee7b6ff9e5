namespace RestaurantApp.Model
{
    /// <summary>
    /// A content page of the booking middleware, in one language.
    /// </summary>
    public class CmsBooking
    {
        public long CmsID { get; set; }
        public string Title { get; set; }
        public string Text { get; set; }
    }
}
