/*
 * Tests HTTPUtils against a FakeBackEnd whose routes echo each request back as JSON, so the
 * assertions can read the method, path, headers and body that were really sent. One test follows a
 * client through its headers, a clone, a reset and a client with no credentials. The other checks
 * that error statuses raise HTTPException carrying the status code and the response body. Each
 * test gets its own back end, which is disposed after it.
 */
using Newtonsoft.Json;
using RestaurantApp;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using Xunit;

namespace RestaurantApp.Tests
{
    public class HTTPUtilsTests : IDisposable
    {
        private readonly FakeBackEnd BackEnd = new FakeBackEnd();

        /// <summary>
        /// Shape of the JSON the echo routes return; Headers maps each header name to its value.
        /// </summary>
        private class Echo
        {
            public string Method { get; set; }
            public string Path { get; set; }
            public Dictionary<string, string> Headers { get; set; }
            public string Body { get; set; }
        }

        /// <summary>
        /// The paths answer with the request's method, path, headers and body; "fail" answers 400.
        /// </summary>
        public HTTPUtilsTests()
        {
            foreach (var path in new[] { "/api/client", "/api/client/update", "/Account/GetCardInfo", "/api/x" })
            {
                // Each of these paths answers 200 with its own request serialized, with Path
                // including the query string.
                BackEnd.Routes[path] = (request, body) => (200, JsonConvert.SerializeObject(new Echo()
                {
                    Method = request.HttpMethod,
                    Path = request.Url.PathAndQuery,
                    Headers = request.Headers.AllKeys.ToDictionary(key => key, key => request.Headers[key]),
                    Body = body
                }));
            }
            // This body is what ErrorStatusesThrowWithBodyAndCode expects to find unchanged in the
            // exception.
            BackEnd.Routes["/fail"] = (request, body) => (400, "{\"ErrorCode\":7}");
        }

        public void Dispose()
        {
            BackEnd.Dispose();
        }

        [Fact]
        public void RequestsCarryCredentialsTokenAndAddedHeaders()
        {
            var http = new HTTPUtils(BackEnd.Address, "key", "secret", false, false);
            http.Reset("token-1");
            http.AddHeader("StoreExternalId", "53");

            var echo = http.GetRestResponseAsync<Echo>("api/client?x=1").Result;
            Assert.Equal("GET", echo.Method);
            Assert.Equal("/api/client?x=1", echo.Path);
            // The credentials travel as Basic authorization: the base64 of "key:secret" in UTF-8.
            Assert.Equal("Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("key:secret")), echo.Headers["Authorization"]);
            Assert.Equal("token-1", echo.Headers["AccessToken"]);
            Assert.Equal("53", echo.Headers["StoreExternalId"]);

            http.RemoveHeader("StoreExternalId");
            // The clone is taken after the header is removed and before the original is reset; it
            // still sends token-1 and no StoreExternalId, so it keeps the state it was cloned
            // with.
            var clone = http.Clone(secs: 120);
            http.Reset();
            echo = JsonConvert.DeserializeObject<Echo>(clone.postRestResponse("api/client/update", new StringContent("{\"a\":1}", Encoding.UTF8, "application/json"), false));
            Assert.Equal("POST", echo.Method);
            Assert.Equal("{\"a\":1}", echo.Body);
            Assert.Equal("token-1", echo.Headers["AccessToken"]);
            Assert.False(echo.Headers.ContainsKey("StoreExternalId"));

            // With null key and secret, no Authorization header is sent at all.
            var loyalty = new HTTPUtils(BackEnd.Address, null, null, false, false);
            echo = JsonConvert.DeserializeObject<Echo>(loyalty.getRestResponse("Account/GetCardInfo"));
            Assert.False(echo.Headers.ContainsKey("Authorization"));
            // Reset() with no argument leaves the original sending no AccessToken.
            Assert.False(JsonConvert.DeserializeObject<Echo>(http.putRestResponse("api/x")).Headers.ContainsKey("AccessToken"));
        }

        [Fact]
        public void ErrorStatusesThrowWithBodyAndCode()
        {
            var http = new HTTPUtils(BackEnd.Address, "key", "secret", false, false);

            var ex = Assert.Throws<HTTPException>(() => http.getRestResponse("fail"));
            Assert.Equal(HttpStatusCode.BadRequest, ex.Code);
            Assert.Equal("{\"ErrorCode\":7}", ex.MessageException);
            // A path with no route gets 404 from the back end, which also throws, here for DELETE.
            Assert.Equal(HttpStatusCode.NotFound, Assert.Throws<HTTPException>(() => http.deleteRestResponse("missing")).Code);
        }
    }
}
