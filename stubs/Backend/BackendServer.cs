// Stand-in for the two back ends the app talks to (the loyalty API and the booking middleware):
// one ASP.NET Core minimal API on 127.0.0.1, its state in memory, seeded from the JSON files of
// this folder. The loyalty API answers at the root (Account/..., Card/...), the middleware under api/.
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Backend
{
    public class BackendServer : IAsyncDisposable
    {
        private readonly WebApplication App;

        /// <summary>
        /// Base address of both back ends, e.g. "http://127.0.0.1:5123/".
        /// </summary>
        public string Address { get; }
        public LoyaltyState Loyalty { get; }
        public MiddlewareState Middleware { get; }

        private BackendServer(WebApplication app, LoyaltyState loyalty, MiddlewareState middleware)
        {
            App = app;
            Loyalty = loyalty;
            Middleware = middleware;
            Address = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>().Addresses.First().TrimEnd('/') + "/";
        }

        /// <summary>
        /// Starts both back ends on a free loopback port (or the given one), seeded from
        /// loyalty-seed.json and middleware-seed.json in seedFolder (default: beside this assembly).
        /// </summary>
        public static BackendServer Start(int port = 0, string seedFolder = null)
        {
            seedFolder = seedFolder ?? AppContext.BaseDirectory;
            var loyalty = LoyaltyState.Load(Path.Combine(seedFolder, "loyalty-seed.json"));
            var middleware = MiddlewareState.Load(Path.Combine(seedFolder, "middleware-seed.json"));

            var builder = WebApplication.CreateBuilder();
            builder.Logging.ClearProviders();
            builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
            var app = builder.Build();
            LoyaltyApi.Map(app, loyalty);
            MiddlewareApi.Map(app, middleware, loyalty);
            app.StartAsync().GetAwaiter().GetResult();
            return new BackendServer(app, loyalty, middleware);
        }

        /// <summary>
        /// An answer with the value as JSON, property names as the client's classes spell them.
        /// </summary>
        public static IResult Json(object value, int status = 200)
        {
            return Results.Text(JsonConvert.SerializeObject(value), "application/json", null, status);
        }

        /// <summary>
        /// The request body read as JSON into T (default for an empty body).
        /// </summary>
        public static async Task<T> ReadBody<T>(HttpRequest request)
        {
            var text = await new StreamReader(request.Body).ReadToEndAsync();
            return string.IsNullOrWhiteSpace(text) ? default(T) : JsonConvert.DeserializeObject<T>(text);
        }

        public async ValueTask DisposeAsync()
        {
            await App.StopAsync();
            await App.DisposeAsync();
        }
    }
}
