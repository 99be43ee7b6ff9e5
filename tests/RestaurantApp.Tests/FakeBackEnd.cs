/*
 * Serves fixed HTTP answers on a free loopback port for tests. The constructor binds an
 * HttpListener and starts a background loop that records each request's path, query and body. The
 * loop then answers through the handler registered for the request's path, or with 404. Routes and
 * Requests are shared between the test thread and that loop, and Dispose closes the listener,
 * which ends the loop.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace RestaurantApp.Tests
{
    /// <summary>
    /// A back end on 127.0.0.1 for the tests: each path answers through its handler (query and body
    /// in, status and text out); other paths answer 404. Requests are recorded.
    /// </summary>
    public class FakeBackEnd : IDisposable
    {
        private readonly HttpListener Listener = new HttpListener();
        public readonly string Address;
        /// <summary>
        /// Keys are absolute paths without the query, such as "/api/x"; each handler gets the
        /// request and its body, already read as a string.
        /// </summary>
        public readonly Dictionary<string, Func<HttpListenerRequest, string, (int Status, string Text)>> Routes = new Dictionary<string, Func<HttpListenerRequest, string, (int, string)>>();
        /// <summary>
        /// Holds the path with its query; the loop adds under a lock on this list.
        /// </summary>
        public readonly List<(string PathAndQuery, string Body)> Requests = new List<(string, string)>();

        public FakeBackEnd()
        {
            // Port 0 lets the operating system pick a free port; the TCP listener is stopped at
            // once so that HttpListener can take that port.
            var tcp = new TcpListener(IPAddress.Loopback, 0);
            tcp.Start();
            Address = $"http://127.0.0.1:{((IPEndPoint)tcp.LocalEndpoint).Port}/";
            tcp.Stop();
            Listener.Prefixes.Add(Address);
            Listener.Start();
            // A background thread, so the loop never keeps the test process alive.
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Answer(string path, string json)
        {
            // Every request to the path gets 200 and this same text, whatever its method or body.
            Routes[path] = (request, body) => (200, json);
        }

        private void Serve()
        {
            while (Listener.IsListening)
            {
                try
                {
                    var context = Listener.GetContext();
                    var body = new StreamReader(context.Request.InputStream).ReadToEnd();
                    lock (Requests)
                    {
                        Requests.Add((context.Request.Url.PathAndQuery, body));
                    }
                    // Matching on AbsolutePath lets "/x?a=1" reach route "/x"; an unknown path
                    // gets 404 with an empty body.
                    var answer = Routes.TryGetValue(context.Request.Url.AbsolutePath, out var route) ? route(context.Request, body) : (404, "");
                    context.Response.StatusCode = answer.Item1;
                    var bytes = Encoding.UTF8.GetBytes(answer.Item2);
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    context.Response.Close();
                }
                catch (Exception)
                {
                    // GetContext throws once Dispose has closed the listener, and this ends the
                    // thread; other exceptions go back round the loop.
                    if (!Listener.IsListening)
                    {
                        return;
                    }
                }
            }
        }

        public void Dispose()
        {
            Listener.Close();
        }
    }
}
