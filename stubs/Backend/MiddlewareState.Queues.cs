// Stand-in for the booking middleware's queues, chat and client photos: the seeded queue zones of
// the stores with the tickets taken (numbers rise per zone and day), the chat messages sent, and the
// photos uploaded (kept by file name).
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Backend
{
    public partial class MiddlewareState
    {
        public class QueueTicket
        {
            public long TicketID { get; set; }
            public long ZoneID { get; set; }
            public long StoreID { get; set; }
            public int Number { get; set; }
            public int? Persons { get; set; }
            public long? ClientID { get; set; }
            public DateTime Date { get; set; }
        }

        public class ChatMessage
        {
            public string Tags { get; set; }
            public long ExternalId { get; set; }
            public string Message { get; set; }
            public DateTime Date { get; set; }
            public long? ClientID { get; set; }
        }

        /// <summary>
        /// ZoneID, StoreID and Names per language id of each queue zone.
        /// </summary>
        public List<JObject> QueueZones { get; set; } = new List<JObject>();
        public List<QueueTicket> QueueTickets { get; set; } = new List<QueueTicket>();
        public List<ChatMessage> ChatMessages { get; set; } = new List<ChatMessage>();
        public Dictionary<string, byte[]> Photos { get; set; } = new Dictionary<string, byte[]>();

        /// <summary>
        /// A ticket with the zone's name in the language and the tickets of the day still before it.
        /// </summary>
        public object Ticket(QueueTicket ticket, int language)
        {
            var zone = QueueZones.First(z => (long)z["ZoneID"] == ticket.ZoneID);
            return new
            {
                ticket.TicketID, ticket.ZoneID, ticket.StoreID, ticket.Number, ticket.Persons, ticket.Date,
                ZoneName = Name(zone, language),
                Before = QueueTickets.Count(t => t.ZoneID == ticket.ZoneID && t.Date.Date == ticket.Date.Date && t.Number < ticket.Number)
            };
        }

        /// <summary>
        /// A new ticket of the zone: the next number of the day there.
        /// </summary>
        public QueueTicket TakeTicket(JObject zone, int? persons, long? clientId)
        {
            var ticket = new QueueTicket()
            {
                TicketID = QueueTickets.Select(t => t.TicketID).DefaultIfEmpty(0).Max() + 1,
                ZoneID = (long)zone["ZoneID"],
                StoreID = (long)zone["StoreID"],
                Number = QueueTickets.Where(t => t.ZoneID == (long)zone["ZoneID"] && t.Date.Date == DateTime.Today).Select(t => t.Number).DefaultIfEmpty(0).Max() + 1,
                Persons = persons,
                ClientID = clientId,
                Date = DateTime.Now
            };
            QueueTickets.Add(ticket);
            return ticket;
        }
    }
}
