using Newtonsoft.Json;
using RestaurantApp;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace RestaurantApp.Tests
{
    public class HTTPUtilsTests : IDisposable
    {
        private readonly HttpListener Listener = new HttpListener();
        private readonly string Address;

        public HTTPUtilsTests()
        {
            var tcp = new TcpListener(IPAddress.Loopback, 0);
            tcp.Start();
            Address = $"http://127.0.0.1:{((IPEndPoint)tcp.LocalEndpoint).Port}/";
            tcp.Stop();
            Listener.Prefixes.Add(Address);
            Listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Answers with the request's method, path and headers as JSON; a path under "fail/" answers
        /// with the status that follows it.
        /// </summary>
        private void Serve()
        {
            while (Listener.IsListening)
            {
                try
                {
                    var context = Listener.GetContext();
                    var request = context.Request;
                    var body = JsonConvert.SerializeObject(new
                    {
                        Method = request.HttpMethod,
                        Path = request.Url.PathAndQuery,
                        Headers = request.Headers.AllKeys.ToDictionary(key => key, key => request.Headers[key]),
                        Body = new System.IO.StreamReader(request.InputStream).ReadToEnd()
                    });
                    if (request.Url.AbsolutePath.StartsWith("/fail/"))
                    {
                        context.Response.StatusCode = int.Parse(request.Url.AbsolutePath.Substring(6));
                        body = "{\"ErrorCode\":7}";
                    }
                    var bytes = Encoding.UTF8.GetBytes(body);
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    context.Response.Close();
                }
                catch (Exception)
                {
                    return;
                }
            }
        }

        public void Dispose()
        {
            Listener.Close();
        }

        private class Echo
        {
            public string Method { get; set; }
            public string Path { get; set; }
            public Dictionary<string, string> Headers { get; set; }
            public string Body { get; set; }
        }

        [Fact]
        public void RequestsCarryCredentialsTokenAndAddedHeaders()
        {
            var http = new HTTPUtils(Address, "key", "secret", false, false);
            http.Reset("token-1");
            http.AddHeader("StoreExternalId", "53");

            var echo = http.GetRestResponseAsync<Echo>("api/client?x=1").Result;
            Assert.Equal("GET", echo.Method);
            Assert.Equal("/api/client?x=1", echo.Path);
            Assert.Equal("Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("key:secret")), echo.Headers["Authorization"]);
            Assert.Equal("token-1", echo.Headers["AccessToken"]);
            Assert.Equal("53", echo.Headers["StoreExternalId"]);

            http.RemoveHeader("StoreExternalId");
            var clone = http.Clone(secs: 120);
            http.Reset();
            echo = JsonConvert.DeserializeObject<Echo>(clone.postRestResponse("api/client/update", new StringContent("{\"a\":1}", Encoding.UTF8, "application/json"), false));
            Assert.Equal("POST", echo.Method);
            Assert.Equal("{\"a\":1}", echo.Body);
            Assert.Equal("token-1", echo.Headers["AccessToken"]);
            Assert.False(echo.Headers.ContainsKey("StoreExternalId"));

            var loyalty = new HTTPUtils(Address, null, null, false, false);
            echo = JsonConvert.DeserializeObject<Echo>(loyalty.getRestResponse("Account/GetCardInfo"));
            Assert.False(echo.Headers.ContainsKey("Authorization"));
            Assert.False(JsonConvert.DeserializeObject<Echo>(http.putRestResponse("api/x")).Headers.ContainsKey("AccessToken"));
        }

        [Fact]
        public void ErrorStatusesThrowWithBodyAndCode()
        {
            var http = new HTTPUtils(Address, "key", "secret", false, false);

            var ex = Assert.Throws<HTTPException>(() => http.getRestResponse("fail/400"));
            Assert.Equal(HttpStatusCode.BadRequest, ex.Code);
            Assert.Equal("{\"ErrorCode\":7}", ex.MessageException);
            Assert.Equal(HttpStatusCode.NotFound, Assert.Throws<HTTPException>(() => http.deleteRestResponse("fail/404")).Code);
        }
    }
}
