/*
 * Unit tests for driver parts that need no device: parsing digest challenges and building their
 * headers, checking offline licences, rejecting unusable power thresholds, and setting tile
 * visibility in the UI definition. The assembly-wide attribute turns off test parallelization, so
 * these tests and the device tests run one at a time.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Crestron.SimplSharp;
using ExtensionDevice_Shelly_Pro1PM_IP;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ShellyPro1PM.Tests;

public class RuleTests
{
    /// <summary>
    /// Mixes a quoted realm with escaped quotes, a bare nonce, and a qop list in which auth is not
    /// first, so both forms of value are parsed.
    /// </summary>
    private const string Challenge = "Digest qop=\"auth-int, auth\", realm=\"pro \\\"1\\\"\", nonce=n0nce, opaque=\"op\", algorithm=SHA-256";

    [Fact]
    public void Digest_AcceptsOnlySha256AuthWithRealmAndNonce()
    {
        var digest = new ShellyDigest();
        Assert.True(digest.Accept(Challenge));
        Assert.False(digest.Accept("Basic realm=\"r\""));
        Assert.False(digest.HasChallenge);
        Assert.False(digest.Accept("Digest qop=\"auth\", realm=\"r\", nonce=\"n\", algorithm=MD5"));
        Assert.False(digest.Accept("Digest qop=\"auth-int\", realm=\"r\", nonce=\"n\", algorithm=SHA-256"));
        Assert.False(digest.Accept("Digest qop=\"auth\", nonce=\"n\", algorithm=SHA-256"));
        Assert.False(digest.Accept("Digest qop=\"auth\", realm=\"r\", nonce=\"\", algorithm=SHA-256"));
    }

    [Fact]
    public void Digest_Header_ComputesTheResponseWithARisingNonceCount()
    {
        var digest = new ShellyDigest();
        digest.Accept(Challenge);
        foreach (string nc in new[] { "00000001", "00000002" })
        {
            // Splits the header into name/value pairs, keeping quoted values raw, escapes
            // included.
            var values = Regex.Matches(digest.Header("GET", "/rpc/Shelly.GetStatus", "pw"), @"(\w+)=(?:""((?:\\.|[^""\\])*)""|([^,\s]+))")
                .ToDictionary(m => m.Groups[1].Value, m => m.Groups[2].Success ? m.Groups[2].Value : m.Groups[3].Value);
            Assert.Equal(nc, values["nc"]);
            Assert.Equal("pro \\\"1\\\"", values["realm"]);
            Assert.Equal("op", values["opaque"]);
            // response = H(H("admin:realm:pw") : nonce : nc : cnonce : "auth" : H("GET:uri")),
            // where nc goes up by one on each Header call.
            string expected = Hash(Hash("admin:pro \"1\":pw") + ":n0nce:" + nc + ":" + values["cnonce"] + ":auth:" + Hash("GET:/rpc/Shelly.GetStatus"));
            Assert.Equal(expected, values["response"]);
        }
    }

    [Fact]
    public void Digest_RefusesCrOrLfFromTheServer()
    {
        var digest = new ShellyDigest();
        // Accept takes a realm that contains CR LF, but Header throws rather than write it into a
        // header line.
        Assert.True(digest.Accept("Digest qop=\"auth\", realm=\"r\r\nX-Injected: 1\", nonce=\"n\", algorithm=SHA-256"));
        Assert.Throws<FormatException>(() => digest.Header("GET", "/", "pw"));
    }

    [Fact]
    public void OfflineLicence_RefusesWhatIsNotASignedLicenceForThisMacAndKey()
    {
        // Mixed separators and letter case in the MAC are allowed. The cases after it fail on a
        // blank key, five octets, a non-hex "g", truncated JSON, a 383-byte signature, and a
        // random 384-byte signature that does not verify.
        const string mac = "00:1a-2B.3c4d5e";
        string Envelope(int signatureLength) => "{\"payload\":\"" + Convert.ToBase64String(Encoding.UTF8.GetBytes("{\"version\":1,\"status\":\"active\"}"))
            + "\",\"signature\":\"" + Convert.ToBase64String(RandomNumberGenerator.GetBytes(signatureLength)) + "\"}";
        Assert.False(OfflineLicence.IsValid(Envelope(384), mac, " "));
        Assert.False(OfflineLicence.IsValid(Envelope(384), "00:1a:2b:3c:4d", "KEY"));
        Assert.False(OfflineLicence.IsValid(Envelope(384), "00:1a:2b:3c:4d:5g", "KEY"));
        Assert.False(OfflineLicence.IsValid("{\"payload\":\"not base64\",", mac, "KEY"));
        Assert.False(OfflineLicence.IsValid(Envelope(383), mac, "KEY"));
        Assert.False(OfflineLicence.IsValid(Envelope(384), mac, "KEY"));
    }

    [Fact]
    public void Settings_UnusableThresholdsAreReported()
    {
        var driver = new ShellyPro1PMDriver();
        driver.Initialize(IPAddress.Parse("127.0.0.1"), 1);
        // Idle and running thresholds of 50 and 50 are reported as unusable.
        driver.SetUserAttribute("IdleThresholdWatts", (ushort)50);
        driver.SetUserAttribute("RunningThresholdWatts", (ushort)50);
        Assert.Equal("Check power thresholds", driver.GetCommittedValue("runStateText"));
    }

    [Fact]
    public void TileVisibility_FollowsTheSettings()
    {
        var driver = new ShellyPro1PMDriver();
        driver.Initialize(IPAddress.Parse("127.0.0.1"), 1);
        int changes = 0;
        driver.UiDefinitionChanged += (sender, e) => changes++;
        // Each visibility setting rewrites its attribute in the UI definition; this one also
        // raises UiDefinitionChanged exactly once.
        driver.SetUserAttribute("ShowOnHomePage", true);
        Assert.Contains("showinhomepage=\"#true\"", driver.ReadUiDefinition(AppContext.BaseDirectory));
        Assert.Equal(1, changes);
        driver.SetUserAttribute("ShowInRoomPage", false);
        Assert.Contains("showinroompage=\"#false\"", driver.ReadUiDefinition(AppContext.BaseDirectory));
    }

    /// <summary>
    /// Lower-case hex SHA-256 of the UTF-8 text, matching the form of the response values.
    /// </summary>
    private static string Hash(string text) => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text)));
}
