// Stand-in for the booking middleware's kiosk paths (api/kiosk/...), the kiosks' configuration web
// socket (/UpdateKioskConfiguration, ASP.NET Core's own web sockets), analytics
// (api/ApplicationAnalytics/AnalyticsSave) and log uploads (api/client/UploadLog, api/client/SendLogs),
// answered from MiddlewareState. An unknown access code answers 404; a kiosk's status and
// acknowledgements need the AccessToken of that kiosk's session (else 401).
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using static Backend.MiddlewareState;

namespace Backend
{
    public static partial class MiddlewareApi
    {
        private static void MapKiosk(WebApplication app, MiddlewareState state)
        {
            // The answer for the kiosk of the AccessToken header when it is the kioskID asked for.
            IResult Kiosk(HttpRequest r, Func<long, IResult> answer) => App(state, r, () =>
                state.KioskSessions.TryGetValue(V(r.Headers["AccessToken"]) ?? "", out long kioskId) && kioskId == Id(r, "kioskID") ? answer(kioskId) : Results.StatusCode(401));
            // The kiosk of the session keeps the .NET release and runtimes it reports.
            void Keep(HttpRequest r, string token)
            {
                var kiosk = state.Kiosks.First(k => (long)k["KioskID"] == state.KioskSessions[token]);
                kiosk["NetFrameworkRelease"] = V(r.Query["netFrameworkRelease"]);
                kiosk["NetRuntimes"] = V(r.Query["netRuntimes"]);
            }

            app.MapGet("api/kiosk/get", (HttpRequest r) => App(state, r, () =>
            {
                var token = state.KioskLogin(V(r.Query["accessCode"]));
                if (token == null)
                    return Results.NotFound();
                Keep(r, token);
                return BackendServer.Json(state.KioskResponse(token));
            }));
            app.MapGet("api/kiosk/getaccesstoken", (HttpRequest r) => App(state, r, () =>
                state.KioskLogin(V(r.Query["accessCode"])) is string token ? BackendServer.Json(new { AccessToken = token }) : Results.NotFound()));
            app.MapGet("api/kiosk/getv2", (HttpRequest r) => App(state, r, () =>
            {
                string token = V(r.Headers["AccessToken"]) ?? "";
                if (!state.KioskSessions.ContainsKey(token))
                    return Results.StatusCode(401);
                Keep(r, token);
                return BackendServer.Json(state.KioskResponse(token));
            }));
            app.MapPost("api/kiosk/UpdateKioskStatus", async (HttpRequest r) =>
            {
                var status = await Body<JToken>(r);
                return Kiosk(r, id =>
                {
                    state.KioskStatuses.Add(JObject.FromObject(new { KioskID = id, Date = DateTime.Now, Status = status }));
                    return BackendServer.Json(true);
                });
            });
            app.MapPost("api/kiosk/acknowledgesocketmessage", (HttpRequest r) => Kiosk(r, id =>
            {
                state.KioskAcknowledgements.Add(JObject.FromObject(new { KioskID = id, DataUpdate = V(r.Query["dataUpdate"]), KioskConfigurationUpdate = V(r.Query["kioskConfigurationUpdate"]) }));
                return BackendServer.Json(true);
            }));

            // The configuration socket: kept open until the kiosk or the server closes it.
            app.UseWebSockets();
            app.Map("/UpdateKioskConfiguration", async (HttpContext context) =>
            {
                if (!context.WebSockets.IsWebSocketRequest)
                {
                    context.Response.StatusCode = 400;
                    return;
                }
                using (var socket = await context.WebSockets.AcceptWebSocketAsync())
                {
                    lock (state)
                        state.KioskSockets.Add(socket);
                    try
                    {
                        var buffer = new byte[1024];
                        while (socket.State == WebSocketState.Open)
                        {
                            if ((await socket.ReceiveAsync(new ArraySegment<byte>(buffer), app.Lifetime.ApplicationStopping)).MessageType == WebSocketMessageType.Close)
                                await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, app.Lifetime.ApplicationStopping);
                        }
                    }
                    catch (Exception ex) when (ex is WebSocketException || ex is OperationCanceledException)
                    {
                    }
                    finally
                    {
                        lock (state)
                            state.KioskSockets.Remove(socket);
                    }
                }
            });

            // Analytics and logs
            app.MapPost("api/ApplicationAnalytics/AnalyticsSave", async (HttpRequest r) =>
            {
                var session = await Body<JObject>(r);
                return App(state, r, () =>
                {
                    if (V((string)session?["DeviceUID"]) == null)
                        return Error(InvalidData);
                    // A session is kept once; saving it again (same device and start) updates it.
                    state.AnalyticsSessions.RemoveAll(s => (string)s["DeviceUID"] == (string)session["DeviceUID"] && (DateTime?)s["StartDate"] == (DateTime?)session["StartDate"]);
                    state.AnalyticsSessions.Add(session);
                    return BackendServer.Json(true);
                });
            });
            app.MapPost("api/client/UploadLog", async (HttpRequest r) =>
            {
                var file = r.HasFormContentType ? (await r.ReadFormAsync()).Files.GetFile("logFile") : null;
                string content = file == null ? null : await new StreamReader(file.OpenReadStream()).ReadToEndAsync();
                return App(state, r, () =>
                {
                    if (string.IsNullOrEmpty(content))
                        return Error(InvalidData);
                    state.UploadedLogs.Add(JObject.FromObject(new { file.FileName, Content = content, state.ClientOfToken(V(r.Headers["AccessToken"]))?.ClientID }));
                    return BackendServer.Json(true);
                });
            });
            app.MapPost("api/client/SendLogs", async (HttpRequest r) =>
            {
                var logs = await Body<JArray>(r);
                return App(state, r, () =>
                {
                    if (logs == null)
                        return Error(InvalidData);
                    long? clientId = state.ClientOfToken(V(r.Headers["AccessToken"]))?.ClientID;
                    foreach (JObject log in logs)
                    {
                        log["ClientID"] = clientId;
                        state.ClientLogs.Add(log);
                    }
                    return BackendServer.Json(true);
                });
            });
        }
    }
}
