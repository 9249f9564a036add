// Stands in for Crestron's SDK (Crestron.SimplSharp and .Cryptography): logging, timers, the MAC address,
// the IP address type and RSA verification, done with .NET itself.
using System;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading;

namespace Crestron.SimplSharp
{
    public static class ErrorLog
    {
        public static void Notice(string message) { Console.WriteLine("Notice: " + message); }
        public static void Error(string message) { Console.WriteLine("Error: " + message); }
    }

    public static class CrestronConsole
    {
        public static void PrintLine(string message) { Console.WriteLine(message); }
    }

    public delegate void CTimerCallbackFunction(object userSpecific);

    /// <summary>
    /// Runs the callback on a thread-pool timer, first after dueTime and then every repeatPeriod
    /// milliseconds.
    /// </summary>
    public sealed class CTimer : IDisposable
    {
        private readonly Timer _timer;

        public CTimer(CTimerCallbackFunction callback, object userSpecific, long dueTime, long repeatPeriod)
        {
            _timer = new Timer(state => callback(state), userSpecific, dueTime, repeatPeriod);
        }

        public void Stop() { _timer.Change(Timeout.Infinite, Timeout.Infinite); }
        public void Dispose() { _timer.Dispose(); }
    }

    public static class CrestronEthernetHelper
    {
        public enum ETHERNET_PARAMETER_TO_GET { GET_MAC_ADDRESS }

        /// <summary>
        /// The MAC of the first non-loopback interface that has one, an interface that is up
        /// before one that is down, as colon-separated lowercase hex; empty when there is none.
        /// </summary>
        public static string GetEthernetParameter(ETHERNET_PARAMETER_TO_GET parameter, short adapter)
        {
            byte[] mac = NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .OrderBy(n => n.OperationalStatus == OperationalStatus.Up ? 0 : 1)
                .Select(n => n.GetPhysicalAddress().GetAddressBytes())
                .FirstOrDefault(bytes => bytes.Length > 0 && bytes.Any(b => b != 0));
            return mac == null ? string.Empty : string.Join(":", mac.Select(b => b.ToString("x2")));
        }
    }

    /// <summary>
    /// The host creates it with Parse; its text is the address, as the driver formats it into URLs.
    /// </summary>
    public sealed class IPAddress
    {
        private readonly System.Net.IPAddress _address;

        private IPAddress(System.Net.IPAddress address) { _address = address; }

        public static IPAddress Parse(string text) { return new IPAddress(System.Net.IPAddress.Parse(text)); }
        public override string ToString() { return _address.ToString(); }
    }
}

namespace Crestron.SimplSharp.Cryptography
{
    public struct RSAParameters
    {
        public byte[] Modulus;
        public byte[] Exponent;
    }

    /// <summary>
    /// Hands on to .NET's RSA: PKCS#1 v1.5 signatures over the named hash.
    /// </summary>
    public sealed class RSACryptoServiceProvider : IDisposable
    {
        private readonly System.Security.Cryptography.RSA _rsa = System.Security.Cryptography.RSA.Create();

        public void ImportParameters(RSAParameters parameters)
        {
            _rsa.ImportParameters(new System.Security.Cryptography.RSAParameters { Modulus = parameters.Modulus, Exponent = parameters.Exponent });
        }

        public bool VerifyData(byte[] data, string hashAlgorithm, byte[] signature)
        {
            return _rsa.VerifyData(data, signature, new System.Security.Cryptography.HashAlgorithmName(hashAlgorithm), System.Security.Cryptography.RSASignaturePadding.Pkcs1);
        }

        public void Dispose() { _rsa.Dispose(); }
    }
}
