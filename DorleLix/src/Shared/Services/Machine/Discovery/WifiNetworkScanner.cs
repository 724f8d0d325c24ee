/*
 * Lists nearby Wi-Fi networks by name and signal strength. On Windows the scan runs on a pool
 * thread: it opens a WLAN client handle, takes the first wireless interface and asks it to rescan.
 * It then reads the available-network list every 500 ms, up to six times, and keeps the largest
 * snapshot. Each snapshot drops empty and repeated names, and the final list is sorted strongest
 * first. Other systems get an empty list, and native failures give an empty or partial one.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace DorleLix.Modules.Shared.Services.Machine.Discovery;

/// <summary>
/// Redes Wi-Fi próximas (varredura via API nativa do sistema, sem spawnar processos).
/// Windows: <c>wlanapi.dll</c> (WlanOpenHandle / WlanEnumInterfaces / WlanScan /
/// WlanGetAvailableNetworkList). Nos demais sistemas a lista fica vazia.
/// </summary>
public sealed record WifiNetwork(string Ssid, int SignalPercent);

public static class WifiNetworkScanner
{
    /// <summary>
    /// Non-Windows systems get a completed empty list without touching native code.
    /// </summary>
    public static Task<IReadOnlyList<WifiNetwork>> ScanAsync(CancellationToken ct = default)
    {
        if (OperatingSystem.IsWindows())
            return ScanWindowsAsync(ct);

        return Task.FromResult<IReadOnlyList<WifiNetwork>>(Array.Empty<WifiNetwork>());
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static Task<IReadOnlyList<WifiNetwork>> ScanWindowsAsync(CancellationToken ct)
    {
        // Task.Run moves the blocking scan, which sleeps between polls, off the caller's thread;
        // the token also cancels the task if it has not started yet.
        return Task.Run<IReadOnlyList<WifiNetwork>>(() => WindowsWlanScanner.Scan(ct), ct);
    }
}

[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal static class WindowsWlanScanner
{
    private const int WLAN_API_VERSION = 2;
    private const int ERROR_SUCCESS = 0;
    /// <summary>
    /// Together these allow at most 6 × 500 ms, about three seconds of waiting after the scan
    /// request.
    /// </summary>
    private const int ScanWaitStepMs = 500;
    private const int ScanWaitMaxAttempts = 6;

    [DllImport("wlanapi.dll")]
    private static extern int WlanOpenHandle(uint dwClientVersion, IntPtr pReserved, out uint pdwNegotiatedVersion, out IntPtr phClientHandle);

    [DllImport("wlanapi.dll")]
    private static extern int WlanCloseHandle(IntPtr hClientHandle, IntPtr pReserved);

    [DllImport("wlanapi.dll")]
    private static extern int WlanEnumInterfaces(IntPtr hClientHandle, IntPtr pReserved, out IntPtr ppInterfaceList);

    [DllImport("wlanapi.dll")]
    private static extern int WlanScan(IntPtr hClientHandle, ref Guid pInterfaceGuid, IntPtr pDot11Ssid, IntPtr pIeData, IntPtr pReserved);

    [DllImport("wlanapi.dll")]
    private static extern int WlanGetAvailableNetworkList(IntPtr hClientHandle, ref Guid pInterfaceGuid, uint dwFlags, IntPtr pReserved, out IntPtr ppAvailableNetworkList);

    [DllImport("wlanapi.dll")]
    private static extern void WlanFreeMemory(IntPtr pMemory);

    [StructLayout(LayoutKind.Sequential)]
    private struct DOT11_SSID
    {
        public uint uSSIDLength;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
        public byte[] ucSSID;
    }

    /// <summary>
    /// Field order and sizes mirror the native structure; the array walk below steps by
    /// Marshal.SizeOf of this type, so any change here misreads the items.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WLAN_AVAILABLE_NETWORK
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string strProfileName;
        public DOT11_SSID dot11Ssid;
        public uint dot11BssType;
        public uint uNumberOfBssids;
        public bool bNetworkConnectable;
        public uint wlanNotConnectableReason;
        public uint uNumberOfPhyTypes;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
        public uint[] dot11PhyTypes;
        public bool bMorePhyTypes;
        public uint wlanSignalQuality;
        public bool bSecurityEnabled;
        public uint dot11DefaultAuthAlgorithm;
        public uint dot11DefaultCipherAlgorithm;
        public uint dwFlags;
        public uint dwReserved;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WLAN_INTERFACE_INFO
    {
        public Guid InterfaceGuid;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string strInterfaceDescription;
        public uint isState;
    }

    public static List<WifiNetwork> Scan(CancellationToken ct)
    {
        var networks = new List<WifiNetwork>();
        var handle = IntPtr.Zero;
        var listPtr = IntPtr.Zero;

        try
        {
            // On failure the empty list is returned, and the finally block still releases whatever
            // was opened.
            if (WlanOpenHandle(WLAN_API_VERSION, IntPtr.Zero, out _, out handle) != ERROR_SUCCESS)
                return networks;

            if (WlanEnumInterfaces(handle, IntPtr.Zero, out listPtr) != ERROR_SUCCESS)
                return networks;

            // The first field of the interface list is its item count; zero interfaces means there
            // is nothing to scan.
            var count = Marshal.ReadInt32(listPtr, 0);
            if (count == 0)
                return networks;

            // WLAN_INTERFACE_INFO_LIST: dwNumberOfItems (4) + dwIndex (4), depois os itens.
            var firstItemPtr = IntPtr.Add(listPtr, 8);
            // Only the first interface is used, even on machines with several adapters.
            var iface = Marshal.PtrToStructure<WLAN_INTERFACE_INFO>(firstItemPtr);
            var guid = iface.InterfaceGuid;

            // This call only requests a rescan, and its result is ignored; fresh results appear
            // later, so the loop below polls for them.
            WlanScan(handle, ref guid, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);

            // Cancellation only stops further polling; the best list found so far is still
            // returned.
            for (var attempt = 0; attempt < ScanWaitMaxAttempts && !ct.IsCancellationRequested; attempt++)
            {
                Thread.Sleep(ScanWaitStepMs);

                var current = ReadAvailableNetworks(handle, ref guid);
                // Keeps the largest snapshot, not the latest: if the passes see 3, 5 and then 4
                // networks, the 5-network list is returned.
                if (current.Count > networks.Count)
                    networks = current;
            }
        }
        catch
        {
            // Falha de driver / politica: devolve o que der (vazio se nada).
        }
        finally
        {
            // The interface list and the client handle are freed here on every path, including the
            // early returns.
            if (listPtr != IntPtr.Zero)
                WlanFreeMemory(listPtr);
            if (handle != IntPtr.Zero)
                WlanCloseHandle(handle, IntPtr.Zero);
        }

        // Strongest signal first; networks with equal signal have no guaranteed order.
        networks.Sort((a, b) => b.SignalPercent.CompareTo(a.SignalPercent));

        return networks;
    }

    /// <summary>
    /// Reads one snapshot of the networks visible on the interface and frees the native list before
    /// returning.
    /// </summary>
    private static List<WifiNetwork> ReadAvailableNetworks(IntPtr clientHandle, ref Guid interfaceGuid)
    {
        var list = new List<WifiNetwork>();
        var listPtr = IntPtr.Zero;

        try
        {
            // dwFlags = 0: redes disponíveis atuais.
            if (WlanGetAvailableNetworkList(clientHandle, ref interfaceGuid, 0, IntPtr.Zero, out listPtr) != ERROR_SUCCESS)
                return list;

            // WLAN_AVAILABLE_NETWORK_LIST: dwNumberOfItems (4) + dwIndex (4), depois os itens.
            var count = (uint)Marshal.ReadInt32(listPtr, 0);
            // The item size comes from the managed struct layout, so it must equal the native
            // size.
            var itemSize = Marshal.SizeOf<WLAN_AVAILABLE_NETWORK>();
            var seen = new HashSet<string>();

            for (var i = 0; i < count; i++)
            {
                // Items start after the 8-byte header, so item i sits at 8 + i × itemSize; the
                // third item is at 8 + 2 × itemSize.
                var itemPtr = IntPtr.Add(listPtr, 8 + i * itemSize);
                var net = Marshal.PtrToStructure<WLAN_AVAILABLE_NETWORK>(itemPtr);

                var ssidLength = (int)net.dot11Ssid.uSSIDLength;
                // Skips entries with no name or a length beyond the 32-byte SSID buffer.
                if (ssidLength <= 0 || ssidLength > 32)
                    continue;

                // Decodes only the reported length of the SSID bytes as UTF-8, not the whole
                // 32-byte buffer.
                var ssid = Encoding.UTF8.GetString(net.dot11Ssid.ucSSID, 0, ssidLength);
                // The first entry for a name wins, so later entries with the same SSID, and their
                // signal values, are dropped.
                if (string.IsNullOrWhiteSpace(ssid) || !seen.Add(ssid))
                    continue;

                // wlanSignalQuality is used as-is for the percent value.
                list.Add(new WifiNetwork(ssid, (int)net.wlanSignalQuality));
            }
        }
        finally
        {
            // Freed even if marshalling throws; the exception then reaches the catch in Scan.
            if (listPtr != IntPtr.Zero)
                WlanFreeMemory(listPtr);
        }

        return list;
    }
}
