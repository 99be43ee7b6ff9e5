// The libraries' calls the app does not make, a section per library, each a few plain calls on
// sample input printing what they return. MAUIUtils runs on the Android device stand-in, booted as
// its tests boot it; RestaurantApp against the back-end replacement started in-process.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using AndroidHost;
using Backend;
using CommonUtils;
using Logging;
using MAUIUtils;
using MAUIUtils.Controls;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Plugin.Maui.FormsMigration;
using RestaurantApp;
using RestaurantApp.Model;
using WinRestBooking;

Console.WriteLine("== CommonUtils");
// The sample has accented letters, so the printed round trip shows whether they survive Zip and
// UnZip.
string text = "Polvo à lagareiro com batata a murro";
string zipped = CompressionUtils.Zip(text);
Console.WriteLine($"zipped: {zipped}");
Console.WriteLine($"unzipped: {CompressionUtils.UnZip(zipped)}");
Console.WriteLine($"MD5: {SignatureService.ComputeMD5(text)}");
var assembly = AssemblyUtils.GetCurrentAssemblyDetails();
Console.WriteLine($"assembly: {assembly.AssemblyData.Name} {assembly.AssemblyData.Version}, references: {string.Join(", ", assembly.ReferenceAssemblyData.Select(a => a.Name))}");
// Only error fields are set, to show how IsSuccess and FullErrorMessage read an error code with
// its message and detail.
var refused = new ResultObject<decimal> { ErrorCode = 7, ErrorMessage = "Cartão bloqueado", ErrorDetail = "três PIN errados" };
Console.WriteLine($"result: success {refused.IsSuccess}, {refused.FullErrorMessage}");

Console.WriteLine("== Logging");
var console = new Logging.ConsoleTraceListener();
// The listener is attached only around the span so that the warning is printed on the console.
Trace.Listeners.Add(console);
// The span ends when the using block disposes it, after the warning is written.
using (Log.StartSpan("encomenda"))
{
    Log.WriteLine(TraceLevel.Warning, "Impressora da cozinha sem papel", "Examples->Logging");
}
Trace.Listeners.Remove(console);
// Binding port 0 lets the OS choose a free loopback port. The listener is stopped at once so that
// PrometheusServer can bind that port.
var probe = new TcpListener(IPAddress.Loopback, 0);
probe.Start();
int port = ((IPEndPoint)probe.LocalEndpoint).Port;
probe.Stop();
PrometheusServer.Start("127.0.0.1", port);
PrometheusServer.AddCounter("example_orders_total", "Orders sent to the kitchen", new[] { "store" });
// Both increments carry the label value 101, so they add to the same series.
PrometheusServer.IncrementCounter("example_orders_total", new[] { "101" });
PrometheusServer.IncrementCounter("example_orders_total", new[] { "101" });
using (var http = new HttpClient())
{
    string scrape = await http.GetStringAsync($"http://127.0.0.1:{port}/metrics/");
    Console.WriteLine("scrape: " + string.Join(" | ", scrape.Split('\n').Where(l => l.Contains("example_orders_total"))));
}
await PrometheusServer.Stop();

Console.WriteLine("== MAUIUtils");
// The device is booted before any MAUIUtils call and disposed only at the very end, so every call
// in between runs with it present.
var device = AndroidHost.Device.Boot(new DeviceSettings { EchoLog = false, VersionName = "2.10.3" });
var image = new SizedImage { WidthRequest = 100, HeightRequest = 50, ImagePath = "menu/polvo.png" };
// The cast assumes SizedImage produced a UriImageSource; any other source type throws
// InvalidCastException here.
Console.WriteLine($"sized image: {((UriImageSource)image.Source).Uri}");
// A bare Application is current only for the theme calls, and the Shell app replaces it below.
Application.Current = new Application();
MAUIUtils.MAUIUtils.SetTheme(new ResourceDictionary { { "Title", "Olá, Bruno" } });
Console.WriteLine($"theme resource: {MAUIUtils.MAUIUtils.GetResource<string>("Title")}");
var shell = new Shell { Items = { new ShellContent { Route = "inicio", Content = new ContentPage() } } };
var app = new ShellApp(shell);
Application.Current = app;
((IApplication)app).CreateWindow(null);
Routing.RegisterRoute("detalhe", typeof(ContentPage));
await MAUIUtils.MAUIUtils.NavigateToPage("detalhe", animate: false);
// The second navigation stacks another detalhe page, so GoBack with 2 below returns to the root.
await MAUIUtils.MAUIUtils.NavigateToPage("detalhe", animate: false);
Console.WriteLine($"navigation: {shell.CurrentState.Location}");
await MAUIUtils.MAUIUtils.GoBack(2, false);
Console.WriteLine($"back two levels: {shell.CurrentState.Location}");
// The legacy file is written before MAUISecureStorage is created, so the line below shows appToken
// read through the new storage next to what the legacy store still holds.
File.WriteAllText(LegacySecureStorage.FilePath, "{\"appToken\":\"token-antigo\"}");
var storage = new MAUISecureStorage();
Console.WriteLine($"secure storage: {storage.GetKey("appToken")} moved, legacy now {await LegacySecureStorage.GetAsync("appToken") ?? "empty"}");
// The key is deleted before the same storage becomes RestaurantApp's SecureStorage, so the app
// starts without this token.
storage.DeleteKey("appToken");
Console.WriteLine($"app version: {new MAUIAppSystem().AppVersion}");

Console.WriteLine("== RestaurantApp");
// The back end runs in this process; its Address goes to Loyalty and to both managers, and it is
// disposed near the end.
var backend = BackendServer.Start();
RestaurantApp.SecureStorage.Current = storage;
Loyalty.Url = backend.Address;
var manager = new WinRestBookingManager("app-key", "app-secret", backend.Address, 53, 1001, "YOUR_APP_SECRET");
// Interpolation runs left to right, so GetUserProfile is called only after Login.
Console.WriteLine($"login: {manager.LoyaltyManager.Login("1000002", "Segredo2")}, client {manager.GetUserProfile().ClientID}");
var store = manager.GetStore(101);
foreach (var family in manager.GetProductFamilies(store))
{
    Console.WriteLine($"  {family.productFamilyTranslation.Name}: {string.Join(", ", family.Products.Select(p => $"{p.productTranslation.Name} {p.Price:0.00}"))}");
}
manager.CreateCart(101);
var cart = manager.CurrentCart;
cart.DeliveryType = Cart.DeliveryTypeEnum.TakeAway;
foreach (long product in new long[] { 1005, 1003, 1001, 1006 })
{
    cart.Add(manager.GetProduct(store, product));
}
var paypal = new PaymentMethodStore { StoreId = 101, MethodTypeId = 5 };
// The order is placed before the cart is printed, so the printed total and transaction ids are
// those after ordering. The pickup time is 13:00 today.
var ordered = cart.OrderAndPayPayPal(paypal, "EC-0001", DateTime.Today.AddHours(13));
Console.WriteLine($"cart: {string.Join(", ", cart.Lines.Select(l => l.Product.productTranslation.Name))}; total {cart.Total:0.00}");
Console.WriteLine($"order {cart.ShortTransactionId}: {ordered}; payment: {manager.GetPaymentConfirmation(cart.TransactionId.Value, paypal)}");
// GetReservations runs after NewReservation in the same string, so the count is taken after the
// booking.
Console.WriteLine($"table reservation: {manager.NewReservation(store, "Bruno Costa", DateTime.Today.AddDays(1).AddHours(20), 4, "Junto à janela", "934567890")}, {manager.GetReservations().Count} held");
var ticket = manager.TakeQueueTicket(1, 2);
Console.WriteLine($"queue ticket: number {ticket.Number} of zone {ticket.ZoneID}");
// The kiosk logs in through a fresh manager, apart from the client session above.
var kiosk = new WinRestBookingManager("app-key", "app-secret", backend.Address, 53, 1001, "YOUR_APP_SECRET").KioskLogin("QCHIADO01");
Console.WriteLine($"kiosk login: kiosk {kiosk.KioskID}, configuration {kiosk.Configuration.ToString(Newtonsoft.Json.Formatting.None)}");
await backend.DisposeAsync();
device.Dispose();

/// <summary>
/// An application whose window shows the given Shell.
/// </summary>
class ShellApp : Application
{
    private readonly Page page;

    public ShellApp(Page page)
    {
        this.page = page;
    }

    protected override Window CreateWindow(IActivationState activationState) => new Window(page);
}
