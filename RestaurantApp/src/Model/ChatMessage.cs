using System;

namespace RestaurantApp.Model
{
    /// <summary>
    /// A chat message in the conversation of a tag and an external id.
    /// </summary>
    public class ChatMessage
    {
        public string Tags { get; set; }
        public long ExternalId { get; set; }
        public string Message { get; set; }
        public DateTime Date { get; set; }
    }
}
