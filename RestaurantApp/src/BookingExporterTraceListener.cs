using System.Threading.Tasks;
using System;
using Logging;
using Logging.Models;
using System.Linq;
using System.Collections.Generic;
using System.Net.Http;
using RestaurantApp.Model;
using Newtonsoft.Json;
using System.Text;
using System.Net.Http.Headers;
using System.Diagnostics;

namespace RestaurantApp
{
    public class BookingExporterTraceListener : TextWriterTraceListenerBase
    {

        private static HttpClient HttpClient { get; set; }


        public string ApiURL { get; set; }
        public string ApiKey { get; set; }
        public string ApiSecret { get; set; }


        public BookingExporterTraceListener(string pars)
        {

            try
            {
                foreach (var item in pars.Split(','))
                {
                    var itemSplitted = item.Split('=', 2).ToList();

                    switch (itemSplitted[0].Trim())
                    {
                        case "ApiURL":
                            ApiURL = itemSplitted.ElementAtOrDefault(1);
                            break;
                        case "ApiKey":
                            ApiKey = itemSplitted.ElementAtOrDefault(1);
                            break;
                        case "ApiSecret":
                            ApiSecret = itemSplitted.ElementAtOrDefault(1);
                            break;
                        default:
                            break;

                    }
                }

                HttpClient = new HttpClient
                {
#if DEBUG
                    Timeout = TimeSpan.FromSeconds(10)
#endif
#if !DEBUG
                    Timeout = TimeSpan.FromSeconds(10)
#endif
                };



            }
            catch (Exception ex)
            {
                GC.SuppressFinalize(this);
                System.Diagnostics.Trace.Listeners.Remove(this);
                Logging.Log.WriteLine(System.Diagnostics.TraceLevel.Warning, "[BookingExporterTraceListener]: Removed myself from Trace Listeners because the following exception ocurred: {0}{1}", Environment.NewLine, ex);
            }
        }

        private void WriteMessage(DateTime date, string message, TraceLevel category, string route = null)
        {
            if (category > TraceLevel.Error)
            {
                return;
            }


            ApplicationClientLog clientLog = new ApplicationClientLog
            {
                DeviceUID = SecureStorage.Current?.GetKey("UUIDToken"),
                LogDate = date,
                LogLevel = (int)category,
                Message = message,
                Route = route
            };

            _ = SendAppClientLogAsync(clientLog);

            return;
        }

        private async Task SendAppClientLogAsync(ApplicationClientLog appClientLog)
        {
            try
            {

                var auth = Convert.ToBase64String(Encoding.UTF8.GetBytes(ApiKey + ":" + ApiSecret));
                using (var httpRequest = new HttpRequestMessage())
                {
                    httpRequest.Method = HttpMethod.Post;
                    httpRequest.RequestUri = new Uri(ApiURL + "api/client/SendLogs");
                    httpRequest.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                    httpRequest.Headers.Authorization = new AuthenticationHeaderValue("Basic", auth);

                    string appToken = SecureStorage.Current?.GetKey("appToken");
                    UserLogin userLogin = string.IsNullOrEmpty(appToken) ? null : JsonConvert.DeserializeObject<UserLogin>(appToken);
                    if (!string.IsNullOrWhiteSpace(userLogin?.access_token))
                    {
                        httpRequest.Headers.TryAddWithoutValidation("AccessToken", userLogin.access_token);
                    }

                    httpRequest.Content = new StringContent(JsonConvert.SerializeObject(new List<ApplicationClientLog> { appClientLog }), Encoding.UTF8, "application/json");

                    using HttpResponseMessage response = await HttpClient.SendAsync(httpRequest);
                }
            }
            catch (Exception)
            {
                 
            }
        }


        public override LogSpan StartRootSpan(string spanName, IEnumerable<KeyValuePair<string, object>> spanAttributes = null, TraceLevel spanLevel = TraceLevel.Verbose, DateTime? startTime = null, string parentContext = null)
        {
            return new BookingExporterSpan(this) { Name = spanName };
        }

        public override void ForceFlush()
        {
            
        }

        public override void Write(object o, string category)
        {
            if (!(o is LogMessage logMessage))
            {
                return;
            }

            WriteMessage(logMessage.Date, logMessage.Message, logMessage.Level, logMessage.Route);
        }



        public class BookingExporterSpan : LogSpan
        {
            private BookingExporterTraceListener TraceListener { get; set; }

            public BookingExporterSpan(BookingExporterTraceListener traceListener)
            {
                TraceListener = traceListener;
            }

            public override void Dispose()
            {

            }

            public override void SetError(int? errorCode, string errorMessage)
            {

            }

            public override void SetSpanAttribute(string key, string value)
            {

            }

            public override void SetSpanAttributes(IEnumerable<KeyValuePair<string, object>> spanAttributes)
            {

            }

            public override LogSpan StartSpan(string spanName, IEnumerable<KeyValuePair<string, object>> spanAttributes, DateTime? startTime = null)
            {

                return new BookingExporterSpan(TraceListener) { Name = spanName, Parent = this };

            }

            public override void WriteMessage(string message, TraceLevel traceLevel, DateTime dateTime, string route = null)
            {
                TraceListener.WriteMessage(dateTime, message, traceLevel, route);
            }


        }


    }
}
