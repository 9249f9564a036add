// Stands in for a Shelly Pro 1PM relay, which is not on these machines: it answers the two RPC calls
// that the driver makes, on 127.0.0.1 only, with HTTP Digest (SHA-256, qop=auth, user admin) once a
// password is set. Start: dotnet run --project stubs/ShellyDevice -- PORT [PASSWORD] [WATTS]; a line
// such as "watts 20" on standard input changes the load.
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace ShellyDevice;

public sealed class ShellyPro1PMDevice : IDisposable
{
    private const string Realm = "shellypro1pm-stand-in";
    private readonly HttpListener _listener = new();
    private readonly string _password;
    private readonly string _nonce = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));
    private readonly object _gate = new();
    private double _watts;
    private bool _output = true;
    private int _requests;

    /// <summary>An empty password means the device asks for no authentication.</summary>
    public ShellyPro1PMDevice(int port, string password, double watts)
    {
        _password = password;
        _watts = watts;
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
    }

    /// <summary>The load drawn while the relay output is on.</summary>
    public double Watts { get { lock (_gate) return _watts; } set { lock (_gate) _watts = value; } }
    public bool Output { get { lock (_gate) return _output; } }
    /// <summary>Every request that reached the device, answered or refused.</summary>
    public int Requests => Volatile.Read(ref _requests);

    public void Start()
    {
        _listener.Start();
        _ = Task.Run(async () =>
        {
            while (true)
            {
                HttpListenerContext context;
                try { context = await _listener.GetContextAsync(); }
                catch (Exception) { return; }
                Answer(context);
            }
        });
    }

    public void Dispose() => _listener.Close();

    private void Answer(HttpListenerContext context)
    {
        Interlocked.Increment(ref _requests);
        HttpListenerRequest request = context.Request;
        int code = 200;
        string body;
        lock (_gate)
        {
            if (_password.Length > 0 && !Authorized(request.Headers["Authorization"], request.HttpMethod, request.RawUrl ?? ""))
            {
                code = 401;
                context.Response.AddHeader("WWW-Authenticate", $"Digest qop=\"auth\", realm=\"{Realm}\", nonce=\"{_nonce}\", algorithm=SHA-256");
                body = "{\"code\":401,\"message\":\"Unauthorized\"}";
            }
            else if (request.Url!.AbsolutePath == "/rpc/Shelly.GetStatus")
            {
                body = $"{{\"switch:0\":{{\"id\":0,\"output\":{Json(_output)},\"apower\":{(_output ? _watts : 0).ToString("0.0", CultureInfo.InvariantCulture)}}}}}";
            }
            else if (request.Url.AbsolutePath == "/rpc/Switch.Set" && request.QueryString["id"] == "0" && request.QueryString["on"] is "true" or "false")
            {
                body = $"{{\"was_on\":{Json(_output)}}}";
                _output = request.QueryString["on"] == "true";
            }
            else
            {
                code = 404;
                body = "{\"code\":404,\"message\":\"No handler\"}";
            }
        }
        byte[] bytes = Encoding.UTF8.GetBytes(body);
        context.Response.StatusCode = code;
        context.Response.ContentType = "application/json";
        context.Response.OutputStream.Write(bytes);
        context.Response.Close();
    }

    /// <summary>
    /// Checks the response against this device's own password:
    /// H(H(admin:realm:password):nonce:nc:cnonce:auth:H(method:uri)), H being lowercase hex SHA-256.
    /// </summary>
    private bool Authorized(string? header, string method, string uri)
    {
        if (header == null || !header.StartsWith("Digest ", StringComparison.OrdinalIgnoreCase))
            return false;
        var values = Regex.Matches(header[7..], @"([A-Za-z]+)\s*=\s*(?:""((?:\\.|[^""\\])*)""|([^,\s]+))")
            .ToDictionary(m => m.Groups[1].Value.ToLowerInvariant(), m => m.Groups[2].Success ? Regex.Replace(m.Groups[2].Value, @"\\(.)", "$1") : m.Groups[3].Value);
        string Get(string name) => values.TryGetValue(name, out string? value) ? value : "";
        if (Get("username") != "admin" || Get("realm") != Realm || Get("nonce") != _nonce || Get("uri") != uri || Get("qop") != "auth")
            return false;
        string expected = Hash($"{Hash($"admin:{Realm}:{_password}")}:{_nonce}:{Get("nc")}:{Get("cnonce")}:auth:{Hash($"{method}:{uri}")}");
        return Get("response") == expected;
    }

    private static string Hash(string text) => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text)));
    private static string Json(bool value) => value ? "true" : "false";
}
