// Runs the app on the device stand-in against the back-end replacement: boots the device, starts
// both back ends on a free loopback port, launches the app with the extras that point it there,
// then reads commands from standard input and prints the screen after each:
//   tap <id or text> | type <id> <text> | back | dialog <button> | push <title>|<body> |
//   location <latitude> <longitude> | quit
using System;
using System.Globalization;
using AndroidHost;
using Backend;

var backend = BackendServer.Start();
using var device = Device.Boot(new DeviceSettings
{
    PackageName = "pt.jalbevia.android",
    ResourceType = typeof(Jalbevia.Droid.Resource),
    EchoLog = false,
    GrantedPermissions = { Android.Manifest.Permission.AccessFineLocation }
});
var intent = new Android.Content.Intent();
intent.PutExtra("ApiUrl", backend.Address);
intent.PutExtra("ApiKey", "app-key");
intent.PutExtra("ApiSecret", "app-secret");
intent.PutExtra("LoyaltyUrl", backend.Address);
device.Start<Jalbevia.Droid.Code.LauncherActivity>(intent);

while (true)
{
    device.RunUntilIdle();
    Console.WriteLine(device.Render());
    Console.Write("> ");
    string line = Console.ReadLine()?.Trim();
    if (line == null || line == "quit")
    {
        break;
    }
    string[] words = line.Split(' ', 2);
    string argument = words.Length > 1 ? words[1] : "";
    try
    {
        switch (words[0])
        {
            case "tap":
                device.Tap(argument);
                break;
            case "type":
                string[] field = argument.Split(' ', 2);
                device.Type(field[0], field.Length > 1 ? field[1] : "");
                break;
            case "back":
                device.Back();
                break;
            case "dialog":
                device.PressDialogButton(argument);
                break;
            case "push":
                string[] message = argument.Split('|', 2);
                device.DeliverPush(message[0], message.Length > 1 ? message[1] : "", null);
                break;
            case "location":
                string[] position = argument.Split(' ', 2);
                device.SetLocation(Android.Locations.LocationManager.GpsProvider,
                    double.Parse(position[0], CultureInfo.InvariantCulture), double.Parse(position[1], CultureInfo.InvariantCulture));
                break;
            default:
                Console.WriteLine("commands: tap <id>, type <id> <text>, back, dialog <button>, push <title>|<body>, location <latitude> <longitude>, quit");
                break;
        }
    }
    catch (Exception ex)
    {
        Console.WriteLine($"! {ex.Message}");
    }
}
await backend.DisposeAsync();
