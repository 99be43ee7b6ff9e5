// Stand-in for the booking middleware's table paths (api/transaction/gettabledetails,
// GetAccumulatorDetails, GetAccumulatorDetailsByTableName, requestbill, SetClient), answered from
// the tables and orders of MiddlewareState. An unknown table or transaction answers 404.
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json.Linq;
using System;
using System.Linq;

namespace Backend
{
    public static partial class MiddlewareApi
    {
        private static void MapTill(WebApplication app, MiddlewareState state)
        {
            IResult Details(JObject table) => table == null ? Results.NotFound() : BackendServer.Json(state.AccumulatorDetails(table));

            app.MapGet("api/transaction/gettabledetails", (HttpRequest r) => App(state, r, () => Details(state.Table(V(r.Query["accumulator"]), Id(r, "storeID")))));
            app.MapGet("api/transaction/GetAccumulatorDetails", (HttpRequest r) => App(state, r, () =>
            {
                // By the QR code's token (of the store when one is given), else by the table number.
                long? storeId = V(r.Query["storeID"]) == null ? null : Id(r, "storeID");
                return Details(V(r.Query["accumulatorToken"]) != null
                    ? state.Table(r.Query["accumulatorToken"], storeId)
                    : MiddlewareState.OfStore(state.Tables, storeId ?? 0).FirstOrDefault(t => (string)t["TableNumber"] == V(r.Query["tableNumber"])));
            }));
            app.MapGet("api/transaction/GetAccumulatorDetailsByTableName", (HttpRequest r) => App(state, r, () =>
                Details(MiddlewareState.OfStore(state.Tables, Id(r, "storeID")).FirstOrDefault(t => Same((string)t["TableName"], r.Query["TableName"])))));
            app.MapPost("api/transaction/requestbill", (HttpRequest r) => App(state, r, () =>
            {
                var table = state.Table(V(r.Query["accumulator"]), Id(r, "storeID"));
                if (table == null)
                    return Results.NotFound();
                state.BillRequests.Add((string)table["AccumulatorToken"]);
                return Details(table);
            }));
            app.MapPost("api/transaction/SetClient", (HttpRequest r) => Client(state, r, c =>
            {
                // The kiosk's transaction of the scanned code becomes the client's.
                var order = state.Orders.FirstOrDefault(o => o.TransactionId == Id(r, "transactionID"));
                if (order == null)
                    return Results.NotFound();
                order.ClientID = c.ClientID;
                return BackendServer.Json(state.Transaction(order));
            }));
        }
    }
}
