/*
 * Tests the Log facade and its listeners. These cover console output, level filtering and its
 * events, nested spans, export of logs and spans to an in-process OTLP receiver, and the
 * PrometheusServer metrics endpoint. Trace.Listeners, Console.Out and Log.LogLevel are
 * process-wide, so each test records what it adds and Dispose undoes it. The assembly attribute
 * turns off parallel runs for the same reason.
 */
using Logging;
using Logging.Models;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Logging.Tests
{
    /// <summary>
    /// xUnit builds one instance per test and calls Dispose after it, so each test starts with its
    /// own capture buffer.
    /// </summary>
    public class LoggingTests : IDisposable
    {
        /// <summary>
        /// The original console writer, restored in Dispose.
        /// </summary>
        private readonly TextWriter ConsoleOut = Console.Out;
        private readonly StringWriter Output = new StringWriter();
        /// <summary>
        /// Only the listeners this test added, removed in Dispose so they do not catch later tests'
        /// messages.
        /// </summary>
        private readonly List<TraceListener> AddedListeners = new List<TraceListener>();

        private T AddListener<T>(T listener) where T : TraceListener
        {
            Trace.Listeners.Add(listener);
            AddedListeners.Add(listener);
            return listener;
        }

        private ConsoleTraceListener AddConsoleListener()
        {
            // The console is redirected before the listener is built, because ConsoleTraceListener
            // takes Console.Out when it is constructed.
            Console.SetOut(Output);
            return AddListener(new ConsoleTraceListener());
        }

        /// <summary>
        /// Empty entries are dropped so a trailing newline does not count as a line.
        /// </summary>
        private string[] OutputLines => Output.ToString().Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries);

        public void Dispose()
        {
            AddedListeners.ForEach(query => Trace.Listeners.Remove(query));
            // Tests that raise the threshold would otherwise hide messages from later ones.
            Log.LogLevel = TraceLevel.Verbose;
            Console.SetOut(ConsoleOut);
        }

        /// <summary>
        /// Binding port 0 lets the OS pick a free loopback port, which is read and then released
        /// for the server under test to bind.
        /// </summary>
        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        [Fact]
        public void WriteLineReachesTheConsoleListenerOneLineEach()
        {
            AddConsoleListener();

            Log.WriteLine(TraceLevel.Error, "card refused", "Loyalty->Login");
            // The first call prints its third argument in parentheses before the message. The
            // second fills the format, giving "[Listener]: 42". Each line starts with the level
            // name, then a bracketed part that is not checked.
            Log.WriteLine(TraceLevel.Warning, "[{0}]: {1}", "Listener", 42);

            Assert.Equal(2, OutputLines.Length);
            Assert.StartsWith("Error: [", OutputLines[0]);
            Assert.EndsWith("]: (Loyalty->Login): card refused", OutputLines[0]);
            Assert.StartsWith("Warning: [", OutputLines[1]);
            Assert.EndsWith("]: [Listener]: 42", OutputLines[1]);
        }

        [Fact]
        public void LogLevelFiltersMessagesAndRaisesItsEvents()
        {
            AddConsoleListener();
            var events = new List<EventArgs>();
            // One handler on both events records them in the order they are raised.
            LogEventHandler handler = events.Add;
            Log.LogLevelChanged += handler;
            Log.LogMessageWritten += handler;
            try
            {
                Log.LogLevel = TraceLevel.Warning;
                // Verbose and Off messages are below the Warning threshold and are neither printed
                // nor reported through LogMessageWritten.
                Log.WriteLine(TraceLevel.Verbose, "hidden", "A");
                Log.WriteLine(TraceLevel.Off, "hidden", "A");
                Log.WriteLine(TraceLevel.Error, "first");
                // With no arguments, "{x}" is kept literally rather than read as a format item.
                Log.WriteLine(TraceLevel.Warning, "second {x}");
            }
            finally
            {
                Log.LogLevelChanged -= handler;
                Log.LogMessageWritten -= handler;
            }

            Assert.Equal(2, OutputLines.Length);
            Assert.EndsWith("]: second {x}", OutputLines[1]);
            Assert.Equal(TraceLevel.Warning, Assert.IsType<LogLevelChangedEventArgs>(events[0]).LogLevel);
            var written = events.Skip(1).Cast<OnLogMessageEventArgs>().ToList();
            Assert.Equal(new[] { "first", "second {x}" }, written.Select(query => query.Message));
            // Written messages get consecutive entry ids.
            Assert.Equal(written[0].EntryId + 1, written[1].EntryId);
        }

        [Fact]
        public void NestedSpansRestoreTheCurrentSpanAndCarryMessages()
        {
            AddConsoleListener();

            using (var outer = Log.StartSpan("order"))
            {
                using (var inner = Log.StartSpan("payment"))
                {
                    // StartSpan makes the new span current, and disposing it restores the
                    // enclosing span.
                    Assert.Same(inner, Log.ContextProvider.GetCurrentSpanWrapper());
                    Log.WriteLine(TraceLevel.Error, "declined", "Cart->Pay");
                }
                Assert.Same(outer, Log.ContextProvider.GetCurrentSpanWrapper());

                // Even with a span level of Off, the message inside is still printed.
                using (var hidden = Log.StartSpan("hidden", spanLevel: TraceLevel.Off))
                {
                    Log.WriteLine(TraceLevel.Info, "no span", "Cart");
                }
            }
            // Once the outer span is disposed, no span is current.
            Assert.Null(Log.ContextProvider.GetCurrentSpanWrapper());

            Assert.EndsWith("(Cart->Pay): declined", OutputLines[0]);
            Assert.EndsWith("(Cart): no span", OutputLines[1]);
        }

        /// <summary>
        /// A minimal HTTP server that takes the exporter's OTLP posts and keeps each path's bodies
        /// as UTF-8 text. Protobuf stores strings as raw bytes, so the test can search the payloads
        /// for its messages.
        /// </summary>
        private class OtlpReceiver : IDisposable
        {
            private readonly HttpListener Listener = new HttpListener();
            public readonly ConcurrentDictionary<string, string> Bodies = new ConcurrentDictionary<string, string>();
            public readonly string Address;

            public OtlpReceiver()
            {
                Address = $"http://127.0.0.1:{FreePort()}";
                Listener.Prefixes.Add(Address + "/");
                Listener.Start();
                // A background thread does not keep the test process alive.
                new Thread(Serve) { IsBackground = true }.Start();
            }

            private void Serve()
            {
                while (Listener.IsListening)
                {
                    try
                    {
                        // GetContext blocks. Closing the listener in Dispose makes it throw, which
                        // ends the loop through the catch.
                        var context = Listener.GetContext();
                        var body = new MemoryStream();
                        context.Request.InputStream.CopyTo(body);
                        // Bodies for the same path are appended, since the exporter may post more
                        // than one batch.
                        Bodies.AddOrUpdate(context.Request.Url.AbsolutePath, Encoding.UTF8.GetString(body.ToArray()), (key, old) => old + Encoding.UTF8.GetString(body.ToArray()));
                        // Each post is answered with an empty protobuf response and the default
                        // status.
                        context.Response.ContentType = "application/x-protobuf";
                        context.Response.Close();
                    }
                    catch (Exception)
                    {
                        return;
                    }
                }
            }

            /// <summary>
            /// Export happens on the exporter's own schedule, so this polls every 100 ms for up to
            /// 15 seconds.
            /// </summary>
            public bool WaitFor(string path, string text)
            {
                var stopwatch = Stopwatch.StartNew();
                while (stopwatch.Elapsed < TimeSpan.FromSeconds(15))
                {
                    if (Bodies.TryGetValue(path, out var body) && body.Contains(text))
                    {
                        return true;
                    }
                    Thread.Sleep(100);
                }
                return false;
            }

            public void Dispose()
            {
                Listener.Close();
            }
        }

        [Fact]
        public void OpenTelemetryListenerExportsLogsAndSpansOverOtlp()
        {
            using var receiver = new OtlpReceiver();
            // Set before the listener is constructed, so the exporter it builds posts HTTP
            // protobuf to the receiver.
            Environment.SetEnvironmentVariable("OTEL_EXPORTER_OTLP_ENDPOINT", receiver.Address);
            Environment.SetEnvironmentVariable("OTEL_EXPORTER_OTLP_PROTOCOL", "http/protobuf");
            // Logs wait in their batch until the listener is disposed, as at the process's exit.
            Environment.SetEnvironmentVariable("OTEL_BLRP_SCHEDULE_DELAY", "60000");
            var listener = AddListener(new OpenTelemetryTraceListener("ServiceName=loyalty-tests,DeploymentName=ci"));

            Log.WriteLine(TraceLevel.Error, "card refused", "Loyalty->Login");
            string traceParent;
            // The span is tagged with the store id attribute 12.
            using (var span = Log.StartSpan("checkout", new Dictionary<string, object>() { { LogSpan.SpanAttribute.StoreID, 12 } }))
            {
                // The OpenTelemetry form is a W3C traceparent: version 00, a 32-hex trace id, a
                // 16-hex span id and the sampled flag 01.
                traceParent = span.GetSpanContext(LogSpanWrapper.SpanContextType.OpenTelemetry);
                span.SetError(404, "no stock");
                Log.WriteLine(TraceLevel.Warning, "stock low", "Cart->Validate");
            }
            // Flushing and disposing send anything still batched before the receiver is polled.
            listener.ForceFlush();
            listener.Dispose();

            Assert.Matches("^00-[0-9a-f]{32}-[0-9a-f]{16}-01$", traceParent);
            Assert.True(receiver.WaitFor("/v1/logs", "(Loyalty->Login): card refused"));
            Assert.True(receiver.WaitFor("/v1/traces", "checkout"));
            // The traces body carries the span's error text, the warning written inside the span,
            // and the service name from the listener's settings.
            var traces = receiver.Bodies["/v1/traces"];
            Assert.Contains("no stock", traces);
            Assert.Contains("stock low", traces);
            Assert.Contains("loyalty-tests", traces);
        }

        [Fact]
        public async System.Threading.Tasks.Task PrometheusServesCountersAndGauges()
        {
            var port = FreePort();
            PrometheusServer.Start("127.0.0.1", port);
            PrometheusServer.AddCounter("loyalty_logins_total", "Logins", new[] { "result" });
            PrometheusServer.AddCounter("loyalty_payments_total", "Payments", new[] { "method", "result" });
            PrometheusServer.AddGauge("loyalty_open_carts", "Open carts");

            PrometheusServer.IncrementCounter("loyalty_logins_total", new[] { "ok" });
            PrometheusServer.IncrementCounter("loyalty_logins_total", new[] { "ok" });
            // Two labels against a counter declared with one is not counted under "ok", so the
            // total stays at 2. Incrementing an unknown counter does not throw.
            PrometheusServer.IncrementCounter("loyalty_logins_total", new[] { "ok", "extra" });
            PrometheusServer.IncrementCounter("unknown_total");
            // The gauge is set to 5 and then lowered to 4. StartGauge raises it to 5 while the
            // metrics scope is open, and disposing the scope lowers it back to 4.
            PrometheusServer.IncrementGaugeTo("loyalty_open_carts", 5);
            PrometheusServer.DecrementGauge("loyalty_open_carts");
            string during;
            using var client = new HttpClient();
            // This counter starts with only its first label and is incremented on dispose. Inside
            // the scope it has no labelled series yet; after dispose it counts once with "mbway"
            // and the appended "paid".
            using (var metrics = PrometheusServer.StartMetrics(
                new[] { new PrometheusServer.PrometheusCounter("loyalty_payments_total", new[] { "mbway" }, incrementOnDispose: true) },
                new[] { PrometheusServer.StartGauge("loyalty_open_carts") }))
            {
                metrics.AppendLabelToCounter("loyalty_payments_total", "paid");
                during = await client.GetStringAsync($"http://127.0.0.1:{port}/metrics/");
            }
            var after = await client.GetStringAsync($"http://127.0.0.1:{port}/metrics/");
            // After Stop the endpoint no longer answers, so the last request throws.
            await PrometheusServer.Stop();

            Assert.Contains("loyalty_logins_total{result=\"ok\"} 2", after);
            Assert.Contains("loyalty_open_carts 5", during);
            Assert.Contains("loyalty_open_carts 4", after);
            Assert.DoesNotContain("loyalty_payments_total{", during);
            Assert.Contains("loyalty_payments_total{method=\"mbway\",result=\"paid\"} 1", after);
            await Assert.ThrowsAnyAsync<Exception>(() => client.GetStringAsync($"http://127.0.0.1:{port}/metrics/"));
        }
    }
}
