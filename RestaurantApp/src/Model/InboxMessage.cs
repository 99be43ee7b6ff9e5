using Logging;
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace RestaurantApp.Model
{
    /// <summary>
    /// A message in the logged-in client's inbox.
    /// </summary>
    public class InboxMessage
    {
        public long InboxMessageID { get; set; }
        public string Title { get; set; }
        public string Message { get; set; }
        public DateTime Date { get; set; }

        /// <summary>
        /// The client's inbox; null without a logged-in client or on failure.
        /// </summary>
        public static List<InboxMessage> GetInboxMessages(Manager manager)
        {
            if (!manager.UserLogged)
                return null;

            try
            {
                return Utils.Deserialize<List<InboxMessage>>(manager.http.getRestResponse("api/client/GetInboxMessages"));
            }
            catch (Exception ex)
            {
                Log.WriteLine(TraceLevel.Error, ex.Message, "InboxMessage->GetInboxMessages");
                return null;
            }
        }
    }
}
