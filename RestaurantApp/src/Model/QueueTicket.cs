namespace RestaurantApp.Model
{
    /// <summary>
    /// A ticket taken in a waiting-queue zone.
    /// </summary>
    public class QueueTicket
    {
        public long TicketID { get; set; }
        public long ZoneID { get; set; }
        public long StoreID { get; set; }
        public int Number { get; set; }
    }
}
