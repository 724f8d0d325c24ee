/*
 * Finds the base of the Wi-Fi network: it walks the interfaces, keeps an up Wi-Fi adapter whose
 * description lacks vEthernet, docker or bridge and, on Linux, whose name lacks eth0 and wlan0,
 * and returns the first three octets of its first private IPv4 address, or null.
 */
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace DorleLix.Modules.Shared.Services.Machine.Discovery;

public static class NetworkUtils
{
    public static string? GetBaseNetwork()
    {
        foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (nic.NetworkInterfaceType == NetworkInterfaceType.Wireless80211
                && nic.OperationalStatus == OperationalStatus.Up
                && !nic.Description.Contains("vEthernet", StringComparison.OrdinalIgnoreCase)
                && !nic.Description.Contains("docker", StringComparison.OrdinalIgnoreCase)
                && !nic.Description.Contains("bridge", StringComparison.OrdinalIgnoreCase)
                && !(nic.Name.Contains("eth0") && OperatingSystem.IsLinux())
                && !(nic.Name.Contains("wlan0") && OperatingSystem.IsLinux()))
            {
                foreach (var ip in nic.GetIPProperties().UnicastAddresses)
                {
                    if (ip.Address.AddressFamily == AddressFamily.InterNetwork)
                    {
                        string ipv4 = ip.Address.ToString();
                        if (IsPrivateIPv4(ipv4))
                        {
                            var segments = ipv4.Split('.');
                            return $"{segments[0]}.{segments[1]}.{segments[2]}";
                        }
                    }
                }
            }
        }

        return null;
    }

    private static bool IsPrivateIPv4(string ip)
    {
        return ip.StartsWith("192.168.")
            || ip.StartsWith("10.")
            || (ip.StartsWith("172.") && int.TryParse(ip.Split('.')[1], out int second) && second is >= 16 and <= 31);
    }
}
