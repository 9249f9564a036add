// Plays Crestron Home, the host, for the driver: creates it, hands in the password and the settings,
// connects it, prints what it shows and raises, and runs commands typed on standard input.
// Start: dotnet run --project example -- ADDRESS PORT PASSWORD [Name=Value ...]
using System.Reflection;
using Crestron.RAD.Common.Attributes.Programming;
using Crestron.SimplSharp;
using ExtensionDevice_Shelly_Pro1PM_IP;
using Newtonsoft.Json.Linq;

if (args.Length < 3)
{
    Console.Error.WriteLine("usage: Example ADDRESS PORT PASSWORD [Name=Value ...]");
    return 2;
}
string folder = AppContext.BaseDirectory;
JToken[] attributes = JObject.Parse(File.ReadAllText(Path.Combine(folder, "ExtensionDevice_Shelly_Pro1PM_IP.json")))["UserAttributes"]!.ToArray();

var driver = new ShellyPro1PMDriver();
driver.PropertyCommitted += (key, value) => Console.WriteLine($"{key}: {value}");
driver.UiDefinitionChanged += (sender, e) => Console.WriteLine("UI definition changed");
driver.PasswordKey = "ShellyPro1PM.Password";
driver.StorePassword(args[2]);
driver.Initialize(IPAddress.Parse(args[0]), int.Parse(args[1]));

// Each setting is converted by the type that the driver definition declares for it.
void Set(string setting)
{
    string[] pair = setting.Split('=', 2);
    string? type = (string?)attributes.FirstOrDefault(a => (string?)a["ParameterId"] == pair[0])?["Data"]?["DataType"];
    if (pair.Length < 2 || type == null)
        Console.WriteLine($"unknown setting: {setting}");
    else if (type == "Boolean")
        driver.SetUserAttribute(pair[0], bool.Parse(pair[1]));
    else if (type == "Number")
        driver.SetUserAttribute(pair[0], ushort.Parse(pair[1]));
    else
        driver.SetUserAttribute(pair[0], pair[1]);
}
foreach (JToken attribute in attributes)
    Set($"{attribute["ParameterId"]}={attribute["Data"]!["DefaultValue"]}");
foreach (string setting in args.Skip(3))
    Set(setting);

foreach (EventInfo programmable in typeof(ShellyPro1PMDriver).GetEvents())
{
    string? label = programmable.GetCustomAttribute<ProgrammableEventAttribute>()?.Label;
    if (label != null)
        programmable.AddEventHandler(driver, new Action(() => Console.WriteLine($"event: {label}")));
}
driver.Connect();

string? line;
while ((line = Console.ReadLine()) != null && line != "quit")
{
    if (line is "relayOn" or "relayOff")
        Console.WriteLine($"{line}: {driver.RunCommand(line).Code}");
    else if (line.StartsWith("set "))
        Set(line[4..]);
    else if (line == "ui")
        Console.WriteLine(driver.ReadUiDefinition(folder));
    else
        Console.WriteLine("commands: relayOn, relayOff, set Name=Value, ui, quit");
}
driver.Disconnect();
driver.Dispose();
return 0;
