// Starts the Shelly Pro 1PM stand-in: PORT [PASSWORD] [WATTS]. No password means no authentication.
using System.Globalization;
using ShellyDevice;

if (args.Length < 1 || !int.TryParse(args[0], out int port))
{
    Console.Error.WriteLine("usage: ShellyDevice PORT [PASSWORD] [WATTS]");
    return 2;
}
using var device = new ShellyPro1PMDevice(port, args.Length > 1 ? args[1] : "", args.Length > 2 ? double.Parse(args[2], CultureInfo.InvariantCulture) : 150);
device.Start();
Console.WriteLine($"Shelly Pro 1PM stand-in on http://127.0.0.1:{port}/, load {device.Watts} W; type \"watts N\" to change the load.");
string? line;
while ((line = Console.ReadLine()) != null)
{
    string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 2 && words[0] == "watts" && double.TryParse(words[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double watts))
        Console.WriteLine($"load {device.Watts = watts} W");
}
// With no more input (run in the background), the device answers until it is stopped.
Thread.Sleep(Timeout.Infinite);
return 0;
