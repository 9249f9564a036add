using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using ExtensionDevice_Shelly_Pro1PM_IP;
using ShellyDevice;
using Xunit;
using CrestronIPAddress = Crestron.SimplSharp.IPAddress;

namespace ShellyPro1PM.Tests;

/// <summary>
/// Each job run through the driver as the host joins it, against the device stand-in on 127.0.0.1.
/// </summary>
public class DeviceTests
{
    /// <summary>
    /// Poll interval the tests assume; a sleep of 2 * PollPeriodMs + 500 covers at least two polls
    /// that would otherwise have happened.
    /// </summary>
    private const int PollPeriodMs = 2000;

    [Fact]
    public async Task Monitoring_ShowsPowerAndRelay_AndUnavailableOnceTheDeviceStops()
    {
        var device = Start("", 150, out int port);
        ShellyPro1PMDriver driver = Connect(port);
        WaitFor(driver, "powerText", "150.0 W");
        Assert.Equal("On", driver.GetCommittedValue("relayText"));
        Assert.StartsWith("Connected - ", (string?)driver.GetCommittedValue("connectionStatus"));
        // Colons are stripped and letters upper-cased to match PhysicalAddress.ToString(), which
        // gives bare hex, so "00:1a:2b:3c:4d:5e" becomes "001A2B3C4D5E".
        string mac = ((string)driver.GetCommittedValue("processorMacText")!).Replace(":", "").ToUpperInvariant();
        Assert.Contains(mac, NetworkInterface.GetAllNetworkInterfaces().Select(n => n.GetPhysicalAddress().ToString()));
        await new HttpClient().GetAsync($"http://127.0.0.1:{port}/rpc/Switch.Set?id=0&on=false");
        WaitFor(driver, "relayText", "Off");
        device.Dispose();
        WaitFor(driver, "powerText", "Unavailable");
        driver.Dispose();
    }

    [Fact]
    public async Task Password_MissingOrWrongIsReported_AndNotTriedAgainUntilItChanges()
    {
        using var device = Start("secret", 150, out int port);
        ShellyPro1PMDriver none = Connect(port);
        WaitFor(none, "connectionStatus", s => s.StartsWith("Shelly password required"));
        none.Dispose();

        ShellyPro1PMDriver wrong = Connect(port, driver => driver.OverridePassword("wrong"));
        WaitFor(wrong, "connectionStatus", s => s.StartsWith("Shelly authentication failed"));
        // Request count before the wait; if it is unchanged afterwards, the rejected password was
        // not tried again.
        int requests = device.Requests;
        Thread.Sleep(2 * PollPeriodMs + 500);
        Assert.Equal(requests, device.Requests);
        // Changing the password is what lets polling resume.
        wrong.OverridePassword("secret");
        WaitFor(wrong, "powerText", "150.0 W");
        wrong.Dispose();

        // A 429 starts a backoff window in which no request reaches the server.
        using var listener = new TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        int answered = 0;
        _ = Task.Run(async () =>
        {
            while (true)
            {
                using TcpClient connection = await listener.AcceptTcpClientAsync();
                Interlocked.Increment(ref answered);
                NetworkStream stream = connection.GetStream();
                await stream.ReadAtLeastAsync(new byte[4096], 1);
                await stream.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 429 Too Many Requests\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"));
            }
        });
        // TickCount is swapped for a clock the test moves by hand, so the backoff window can be
        // stepped through without waiting.
        var client = new ShellyStatusClient();
        int now = 1000;
        client.TickCount = () => now;
        string url = $"http://127.0.0.1:{((System.Net.IPEndPoint)listener.LocalEndpoint).Port}/rpc/Shelly.GetStatus";
        Assert.Equal("Shelly requests limited", await Get(client, url));
        now += 119_000;
        // 119 000 ms after the 429 the call fails at once and no connection is made, so answered
        // stays 1.
        Assert.Equal("Shelly requests limited", await Get(client, url));
        Assert.Equal(1, answered);
        now += 1_001;
        // At 120 001 ms the request reaches the server again. This shows that the window ends
        // after 119 000 ms and no later than 120 001 ms.
        Assert.Equal("Shelly requests limited", await Get(client, url));
        Assert.Equal(2, answered);
    }

    [Fact]
    public void Activity_RunIsTimedAndItsHistoryOutlivesTheDriver()
    {
        using var device = Start("secret", 150, out int port);
        // The password is stored under PasswordKey before Initialize, so the next driver can find
        // it under the same key.
        ShellyPro1PMDriver driver = Connect(port, d => { d.PasswordKey = "ShellyPassword"; d.StorePassword("secret"); });
        WaitFor(driver, "runDurationText", s => s.StartsWith("At least"));
        // Dropping the load to 10 W ends the run, and the finished run moves into
        // lastRunDurationText.
        device.Watts = 10;
        WaitFor(driver, "runDurationText", "Not running");
        string lastRun = (string)driver.GetCommittedValue("lastRunDurationText")!;
        Assert.StartsWith("At least 0m", lastRun);
        driver.Dispose();

        // The new driver reads its password from the data store under the same key.
        ShellyPro1PMDriver next = Connect(port, d => d.PasswordKey = "ShellyPassword");
        WaitFor(next, "powerText", "10.0 W");
        // The same text from a fresh driver shows that the run history comes from stored data, not
        // from the old instance.
        Assert.Equal(lastRun, next.GetCommittedValue("lastRunDurationText"));
        Assert.Equal("Less than a minute ago", next.GetCommittedValue("lastRanText"));
        next.Dispose();
    }

    [Fact]
    public void Licence_UnavailableCheckKeepsMonitoringRelayControlAndAlertsRefused()
    {
        var device = Start("", 150, out int port);
        bool alerted = false;
        ShellyPro1PMDriver driver = Connect(port, settings: d =>
        {
            d.SetUserAttribute("LicenseKey", "ABC");
            d.SetUserAttribute("AllowRelayControl", true);
            d.MonitorUnavailable += () => alerted = true;
        });
        WaitFor(driver, "runStateText", "Licence check unavailable", seconds: 40);
        Assert.Equal(false, driver.GetCommittedValue("relayControlsVisible"));
        Assert.Equal(false, driver.GetCommittedValue("monitoringVisible"));
        Assert.Equal(Crestron.RAD.Common.Enums.OperationResultCode.Error, driver.RunCommand("relayOff").Code);
        Assert.Equal(Crestron.RAD.Common.Enums.OperationResultCode.Error, driver.RunCommand("toggle").Code);
        Assert.True(device.Output);
        device.Dispose();
        WaitFor(driver, "powerText", "Unavailable");
        // MonitorUnavailable must not fire even when the device goes away during this state.
        Assert.False(alerted);
        driver.Dispose();
    }

    [Fact]
    public void Stop_NoRequestAfterDisconnect()
    {
        using var device = Start("", 150, out int port);
        ShellyPro1PMDriver driver = Connect(port);
        WaitFor(driver, "powerText", "150.0 W");
        // After Disconnect, the request count must stay flat over two poll periods.
        driver.Disconnect();
        int requests = device.Requests;
        Thread.Sleep(2 * PollPeriodMs + 500);
        Assert.Equal(requests, device.Requests);

        // A poll still in flight at Disconnect must not hold back the first poll after Connect.
        using var silent = new TcpListener(System.Net.IPAddress.Loopback, 0);
        silent.Start();
        // The silent listener accepts the connection but never answers, so this first poll stays
        // in flight through Disconnect.
        ShellyPro1PMDriver pending = Connect(((System.Net.IPEndPoint)silent.LocalEndpoint).Port);
        using TcpClient unanswered = silent.AcceptTcpClient();
        pending.Disconnect();
        pending.Connect();
        // A new connection must arrive within one period plus 500 ms of Connect.
        Assert.True(silent.AcceptTcpClientAsync().Wait(PollPeriodMs + 500), "no poll after reconnect");
        pending.Dispose();
    }

    private static ShellyPro1PMDevice Start(string password, double watts, out int port)
    {
        var probe = new TcpListener(System.Net.IPAddress.Loopback, 0);
        probe.Start();
        port = ((System.Net.IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var device = new ShellyPro1PMDevice(port, password, watts);
        device.Start();
        return device;
    }

    /// <summary>
    /// As the host does it: the password, Initialize, the settings, then Connect.
    /// </summary>
    private static ShellyPro1PMDriver Connect(int port, Action<ShellyPro1PMDriver>? before = null, Action<ShellyPro1PMDriver>? settings = null)
    {
        var driver = new ShellyPro1PMDriver();
        before?.Invoke(driver);
        driver.Initialize(CrestronIPAddress.Parse("127.0.0.1"), port);
        settings?.Invoke(driver);
        driver.Connect();
        return driver;
    }

    private static Task<string?> Get(ShellyStatusClient client, string url)
    {
        // Only the error string is passed on; the body is ignored. WaitAsync turns a callback that
        // never fires into a TimeoutException after 10 s.
        var result = new TaskCompletionSource<string?>();
        client.GetAsync(url, "", (body, error) => result.SetResult(error));
        return result.Task.WaitAsync(TimeSpan.FromSeconds(10));
    }

    private static void WaitFor(ShellyPro1PMDriver driver, string key, string expected, int seconds = 15) =>
        WaitFor(driver, key, value => value == expected, seconds);

    private static void WaitFor(ShellyPro1PMDriver driver, string key, Func<string, bool> condition, int seconds = 15)
    {
        DateTime deadline = DateTime.UtcNow.AddSeconds(seconds);
        string value;
        // A null value becomes "", so conditions always get a string. It is polled every 100 ms,
        // and on timeout the failure message shows the last value seen.
        while (!condition(value = Convert.ToString(driver.GetCommittedValue(key)) ?? ""))
        {
            if (DateTime.UtcNow > deadline)
                Assert.Fail($"{key} stayed \"{value}\"");
            Thread.Sleep(100);
        }
    }
}
