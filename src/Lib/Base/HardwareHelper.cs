/*
 * Builds a machine fingerprint: the SHA-256, as upper-case hex, of the MAC of the first running
 * non-loopback adapter joined by "|" to the computer name, returned together with both inputs.
 */
using System;
using System.Linq;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;

namespace Lib.Base
{
    public static class HardwareHelper
    {
        public static (string code, string mac, string computerName) GetHardwareInformation()
        {
            var adapter = NetworkInterface.GetAllNetworkInterfaces()
                .FirstOrDefault(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback);
            // With no such adapter the MAC is empty, and the hash covers "|" plus the name alone.
            var mac = adapter?.GetPhysicalAddress().ToString() ?? "";
            var computerName = Environment.MachineName;
            var code = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(mac + "|" + computerName)));
            return (code, mac, computerName);
        }
    }
}
