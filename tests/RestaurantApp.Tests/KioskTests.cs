/*
 * Exercises the kiosk side of the app's manager against the back end. It covers logging a kiosk in
 * by access code, posting its status, receiving a configuration update over a socket and
 * acknowledging it, and saving analytics sessions. It also covers uploading and deleting HTTP log
 * files and forwarding error-level trace messages. Several calls send in the background and return
 * at once, so the tests poll the server middleware's lists through WaitFor instead of checking
 * right after the call.
 */
using Backend;
using Logging;
using RestaurantApp.Model;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace RestaurantApp.Tests
{
    /// <summary>
    /// The kiosk's login, status and configuration socket, the app's analytics, its log files and the
    /// booking exporter trace listener against the back-end stand-in (kiosk 1 of store 101, access
    /// code QCHIADO01).
    /// </summary>
    public class KioskTests : BackendTests
    {
        /// <summary>
        /// Waits (up to five seconds) for what an asynchronous call sends to reach the back end.
        /// </summary>
        private static void WaitFor(Func<bool> condition)
        {
            // 100 polls of 50 ms give the five seconds; the condition is checked once more after
            // the loop, so a timeout fails the test instead of passing quietly.
            for (int i = 0; i < 100 && !condition(); i++)
                Thread.Sleep(50);
            Assert.True(condition());
        }

        [Fact]
        public void KioskLoginsHandOutTheKiosksSettingsAndTokenForItsStatus()
        {
            var manager = NewManager();
            // An access code with no kiosk gives null rather than throwing.
            Assert.Null(manager.KioskLogin("QLISBOA99"));

            // Lower case and surrounding spaces still log in as kiosk 1.
            var kiosk = manager.KioskLogin(" qchiado01 ");
            Assert.Equal((1L, 13L, 90), (kiosk.KioskID, kiosk.KioskSuggestionFamily.Value, (int)kiosk.Configuration["IdleSeconds"]));
            Assert.True(kiosk.ProductsTemplates.Single().AllowSuggestive);
            Assert.Equal("Entregas ao domicílio", kiosk.ExternalAPIS.Single().Name);
            manager.UpdateKioskStatus("{\"Printer\":\"OK\"}");
            // The status post arrives after UpdateKioskStatus returns, hence the wait before
            // reading the first entry.
            WaitFor(() => Server.Middleware.KioskStatuses.Count == 1);
            Assert.Equal("OK", (string)Server.Middleware.KioskStatuses[0]["Status"]["Printer"]);

            var second = NewManager();
            var again = second.KioskLoginV2("QCHIADO01");
            Assert.Equal(1, again.KioskID);
            // A second login of the same kiosk gets a different token, and the first manager's
            // token is not used again here.
            Assert.NotEqual(kiosk.AccessToken, again.AccessToken);
            Assert.Null(NewManager().KioskLoginV2("QLISBOA99"));
            second.UpdateKioskStatus("{\"Printer\":\"Sem papel\"}");
            WaitFor(() => Server.Middleware.KioskStatuses.Count == 2);

            manager.KioskLogout();
            // After logout no status is posted: the count stays at the two earlier ones.
            manager.UpdateKioskStatus("{\"Printer\":\"OK\"}");
            Assert.Equal(2, Server.Middleware.KioskStatuses.Count);
        }

        [Fact]
        public async Task AConfigurationUpdateReachesTheKioskAndIsAcknowledged()
        {
            var manager = NewManager();
            manager.KioskLogin("QCHIADO01");
            var received = new TaskCompletionSource<KioskConfigurationUpdateEventArgs>();
            // TrySetResult keeps a second broadcast from throwing on the already completed task.
            manager.KioskConfigurationUpdateBroadcasted += (sender, update) => received.TrySetResult(update);

            manager.ConnectKioskConfigurationUpdateSocket();
            // An update published before the server holds the socket would not reach this kiosk,
            // so the test waits for exactly one.
            WaitFor(() => Server.Middleware.KioskSockets.Count == 1);
            await Server.Middleware.PublishKioskUpdate(1, null, true);

            // WaitAsync bounds the wait to five seconds, so a lost broadcast fails the test
            // instead of hanging it.
            var update = await received.Task.WaitAsync(TimeSpan.FromSeconds(5));
            Assert.Equal((null, true), (update.Store, update.KioskConfiguration));
            // The acknowledgement goes back over the socket asynchronously and carries the kiosk
            // ID and a non-null update value.
            WaitFor(() => Server.Middleware.KioskAcknowledgements.Count == 1);
            Assert.Equal(1, (long)Server.Middleware.KioskAcknowledgements[0]["KioskID"]);
            Assert.NotNull((string)Server.Middleware.KioskAcknowledgements[0]["KioskConfigurationUpdate"]);
        }

        [Fact]
        public async Task AnalyticsSessionsAreKeptAndLogFilesUploadedThenDeleted()
        {
            string data = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            // Pointing XDG_DATA_HOME at a fresh temporary folder keeps the log files this test
            // counts apart from any others; the old value is restored in finally.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", folder);
            try
            {
                var manager = NewManager();
                var start = DateTime.Today.AddHours(9);
                await manager.SaveApplicationAnalyticsSession(new ApplicationAnalyticsSession() { DeviceUID = "dev-1", StartDate = start });
                await manager.SaveApplicationAnalyticsSession(new ApplicationAnalyticsSession() { DeviceUID = "dev-1", StartDate = start, EndDate = start.AddMinutes(12) });
                // The second save has the same device and start date, and the server ends up with
                // one session that has the end date, not two.
                Assert.Equal(start.AddMinutes(12), (DateTime)Server.Middleware.AnalyticsSessions.Single()["EndDate"]);

                // This call writes a request line into today's HTTP log, which the upload is
                // expected to contain.
                manager.GetStore(101);
                string logs = Path.Combine(folder, "RestaurantApp", "HTTP_LOGS");
                // An empty file is planted beside it: the test expects it to be neither uploaded
                // nor deleted.
                File.WriteAllText(Path.Combine(logs, "vazio.log"), "");
                string today = Directory.GetFiles(logs).Select(Path.GetFileName).Single(f => f != "vazio.log");

                Assert.True(manager.SendLogFiles());
                var uploaded = Server.Middleware.UploadedLogs.Single();
                Assert.Equal(today, (string)uploaded["FileName"]);
                Assert.Contains("GET api/query/GetStore?storeID=101", (string)uploaded["Content"]);
                // Only the uploaded file is removed after SendLogFiles succeeds.
                Assert.Equal(new[] { "vazio.log" }, Directory.GetFiles(logs).Select(Path.GetFileName));
            }
            finally
            {
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
                if (Directory.Exists(folder))
                    Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void TheBookingExporterSendsWhatIsLoggedAsAnErrorOrWorse()
        {
            // The exporter takes its settings as comma-separated key=value pairs.
            var listener = new BookingExporterTraceListener($"ApiURL={Server.Address},ApiKey=app-key,ApiSecret=app-secret");
            Trace.Listeners.Add(listener);
            try
            {
                Log.WriteLine(TraceLevel.Info, "Quiosque iniciado", "Kiosk->Start");
                Log.WriteLine(TraceLevel.Error, "Impressora sem papel", "Kiosk->Print");
                // Only the Error line reaches the server; the Info line must not, so the count
                // stops at one.
                WaitFor(() => Server.Middleware.ClientLogs.Count == 1);
                Assert.Equal(("Impressora sem papel", "Kiosk->Print", (int)TraceLevel.Error),
                    ((string)Server.Middleware.ClientLogs[0]["Message"], (string)Server.Middleware.ClientLogs[0]["Route"], (int)Server.Middleware.ClientLogs[0]["LogLevel"]));
            }
            finally
            {
                // Trace.Listeners is shared by the whole process, so the listener is removed even
                // on failure to keep it from sending other tests' logs.
                Trace.Listeners.Remove(listener);
            }
        }
    }
}
