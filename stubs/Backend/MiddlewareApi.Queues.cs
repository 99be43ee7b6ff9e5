// Stand-in for the booking middleware's queue (api/QueueManagement/...), chat (api/chat/...) and
// photo upload (api/client/UploadPhoto) paths, answered from MiddlewareState. An unknown zone or
// ticket answers 404; an empty chat message or a photo of another client is refused.
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using System;
using System.IO;
using System.Linq;
using static Backend.MiddlewareState;

namespace Backend
{
    public static partial class MiddlewareApi
    {
        private static void MapQueues(WebApplication app, MiddlewareState state)
        {
            long? ClientId(HttpRequest r) => state.ClientOfToken(V(r.Headers["AccessToken"]))?.ClientID;

            // Queues
            app.MapGet("api/QueueManagement/GetZones", (HttpRequest r) => App(state, r, () => state.Store(Id(r, "storeID")) == null ? Results.NotFound()
                : BackendServer.Json(MiddlewareState.OfStore(state.QueueZones, Id(r, "storeID")).Select(z => new
                {
                    ZoneID = (long)z["ZoneID"],
                    StoreID = (long)z["StoreID"],
                    Name = MiddlewareState.Name(z, Language(r)),
                    Waiting = state.QueueTickets.Count(t => t.ZoneID == (long)z["ZoneID"] && t.Date.Date == DateTime.Today)
                }))));
            app.MapPost("api/QueueManagement/TakeTicketNumber", (HttpRequest r) => App(state, r, () =>
            {
                var zone = state.QueueZones.FirstOrDefault(z => (long)z["ZoneID"] == Id(r, "zoneID"));
                if (zone == null)
                    return Results.NotFound();
                int? persons = int.TryParse(r.Query["persons"], out var count) ? count : null;
                return BackendServer.Json(new[] { state.Ticket(state.TakeTicket(zone, persons, ClientId(r)), Language(r)) });
            }));
            app.MapGet("api/QueueManagement/GetTickets", (HttpRequest r) => App(state, r, () =>
            {
                // The day's tickets of the store (every store when none is given), the client's own when logged in.
                long? clientId = ClientId(r);
                return BackendServer.Json(state.QueueTickets.Where(t => t.Date.Date == DateTime.Today && (V(r.Query["storeID"]) == null || t.StoreID == Id(r, "storeID")) &&
                    (clientId == null || t.ClientID == clientId)).Select(t => state.Ticket(t, Language(r))));
            }));
            app.MapGet("api/QueueManagement/GetTicket", (HttpRequest r) => App(state, r, () =>
                state.QueueTickets.FirstOrDefault(t => t.TicketID == Id(r, "ticketID")) is QueueTicket ticket ? BackendServer.Json(state.Ticket(ticket, Language(r))) : Results.NotFound()));

            // Chat
            app.MapPost("api/chat/SendMessage", async (HttpRequest r) =>
            {
                var message = await Body<ChatMessage>(r);
                return App(state, r, () =>
                {
                    if (V(message?.Message) == null || V(message.Tags) == null)
                        return Error(InvalidData);
                    message.ClientID = ClientId(r);
                    message.Date = message.Date == default ? DateTime.Now : message.Date;
                    state.ChatMessages.Add(message);
                    return BackendServer.Json(message);
                });
            });
            app.MapGet("api/chat/GetChat", (HttpRequest r) => App(state, r, () =>
            {
                var tags = (V(r.Query["tags"]) ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                return BackendServer.Json(state.ChatMessages.Where(m => m.ExternalId == Id(r, "ExternalId") && m.Tags.Split(',').Select(t => t.Trim()).Intersect(tags, StringComparer.OrdinalIgnoreCase).Any())
                    .OrderBy(m => m.Date));
            }));

            // The client's photo
            app.MapPost("api/client/UploadPhoto", async (HttpRequest r) =>
            {
                var file = r.HasFormContentType ? (await r.ReadFormAsync()).Files.FirstOrDefault() : null;
                byte[] bytes = null;
                if (file != null)
                {
                    using (var stream = new MemoryStream())
                    {
                        await file.CopyToAsync(stream);
                        bytes = stream.ToArray();
                    }
                }
                return Client(state, r, c =>
                {
                    if (c.ClientID != Id(r, "clientId"))
                        return Results.StatusCode(403);
                    if (bytes == null || bytes.Length == 0)
                        return Error(InvalidData);
                    string name = $"clientes/{c.ClientID}-{state.Photos.Count + 1}{Path.GetExtension(file.FileName)}";
                    state.Photos[name] = bytes;
                    return BackendServer.Json(name);
                });
            });
        }
    }
}
