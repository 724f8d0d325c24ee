/*
 * Lists USB device instances under one fixed hardware ID prefix through the Windows Configuration
 * Manager API and builds one record per instance, holding its driver service name and whether the
 * device is attached now. The list goes to GalvoUsbDriverCheck.Evaluate, which gives the state.
 * Every Probe call reads the devices fresh, and no state is kept between calls.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace DorleLix.Modules.Galvo.Services.Machine;

/// <summary>
/// Windows Configuration Manager backed classifier for the galvo USB device.
/// Any failure while probing degrades to Unknown.
/// </summary>
public sealed class WindowsGalvoUsbDriverProbe : IGalvoUsbDriverProbe
{
    const int CR_SUCCESS = 0;
    /// <summary>
    /// This code has two uses: a retry signal for the ID list, and the expected reply when the
    /// property call only asks for its size.
    /// </summary>
    const int CR_BUFFER_SMALL = 26;
    const int CM_GETIDLIST_FILTER_ENUMERATOR = 1;
    const int CM_LOCATE_DEVNODE_NORMAL = 0;
    const int CM_LOCATE_DEVNODE_PHANTOM = 1;
    const int CM_DRP_SERVICE = 5;

    /// <summary>
    /// This is the enumeration filter. Kept IDs must also carry a backslash after it.
    /// </summary>
    const string HardwareIdPrefix = "USB\\VID_9588&PID_9899";

    [DllImport("cfgmgr32.dll", EntryPoint = "CM_Get_Device_ID_List_SizeW", CharSet = CharSet.Unicode)]
    static extern int CM_Get_Device_ID_List_SizeW(out int pulLen, string pszFilter, int ulFlags);

    [DllImport("cfgmgr32.dll", EntryPoint = "CM_Get_Device_ID_ListW", CharSet = CharSet.Unicode)]
    static extern int CM_Get_Device_ID_ListW(string pszFilter, [Out] char[] buffer, int bufferLen, int ulFlags);

    [DllImport("cfgmgr32.dll", EntryPoint = "CM_Locate_DevNodeW", CharSet = CharSet.Unicode)]
    static extern int CM_Locate_DevNodeW(out uint pdnDevInst, string pDeviceID, int ulFlags);

    [DllImport("cfgmgr32.dll", EntryPoint = "CM_Get_DevNode_Registry_PropertyW", CharSet = CharSet.Unicode)]
    static extern int CM_Get_DevNode_Registry_PropertyW(
        uint dnDevInst, int ulProperty, out int pulRegDataType, [Out] char[] buffer, ref int pulLength, int ulFlags);

    public GalvoUsbDriverState Probe()
    {
        if (!OperatingSystem.IsWindows()) return GalvoUsbDriverState.Unknown;
        try
        {
            return GalvoUsbDriverCheck.Evaluate(ReadRecords());
        }
        catch (Exception)
        {
            return GalvoUsbDriverState.Unknown; // OS-blocked probe degrades to advisory
        }
    }

    static List<GalvoUsbDeviceRecord> ReadRecords()
    {
        var records = new List<GalvoUsbDeviceRecord>();
        foreach (var id in ListInstanceIds(HardwareIdPrefix))
        {
            if (!id.StartsWith(HardwareIdPrefix + "\\", StringComparison.OrdinalIgnoreCase))
                continue; // only enumerated instances under the VID/PID, never the bare prefix
            // The normal flag finds only devnodes that are present, so success means the device is
            // attached. ReadService uses the phantom flag, so a detached instance can still report
            // its service.
            bool present = CM_Locate_DevNodeW(out _, id, CM_LOCATE_DEVNODE_NORMAL) == CR_SUCCESS;
            records.Add(new GalvoUsbDeviceRecord(id, ReadService(id), present));
        }
        return records;
    }

    static IEnumerable<string> ListInstanceIds(string filter)
    {
        // There are at most three tries. If the list keeps growing, the result is empty.
        for (int attempt = 0; attempt < 3; attempt++)
        {
            if (CM_Get_Device_ID_List_SizeW(out int length, filter, CM_GETIDLIST_FILTER_ENUMERATOR) != CR_SUCCESS)
                return Array.Empty<string>(); // OS blocked the probe -> no evidence
            var buffer = new char[length];
            int rc = CM_Get_Device_ID_ListW(filter, buffer, length, CM_GETIDLIST_FILTER_ENUMERATOR);
            if (rc == CR_BUFFER_SMALL) continue; // list grew between calls; re-size
            if (rc != CR_SUCCESS) return Array.Empty<string>();
            // The buffer holds null-separated IDs with a double null at the end. For example,
            // "A\0B\0\0" yields A and B.
            return new string(buffer).Split('\0', StringSplitOptions.RemoveEmptyEntries);
        }
        return Array.Empty<string>();
    }

    static string? ReadService(string instanceId)
    {
        if (CM_Locate_DevNodeW(out uint devInst, instanceId, CM_LOCATE_DEVNODE_PHANTOM) != CR_SUCCESS) return null;
        int byteLength = 0;
        // Passing a null buffer asks only for the size in bytes, so CR_BUFFER_SMALL counts as
        // success here.
        if (CM_Get_DevNode_Registry_PropertyW(devInst, CM_DRP_SERVICE, out _, null!, ref byteLength, 0) != CR_BUFFER_SMALL
            || byteLength <= 0)
            return null;
        // Bytes become UTF-16 chars, rounding up. For example, 13 bytes need 7 chars.
        var buffer = new char[(byteLength + 1) / 2];
        if (CM_Get_DevNode_Registry_PropertyW(devInst, CM_DRP_SERVICE, out _, buffer, ref byteLength, 0) != CR_SUCCESS)
            return null;
        // Trailing nulls are dropped. An empty service reads as null, the same as a failed lookup.
        string value = new string(buffer).TrimEnd('\0');
        return value.Length == 0 ? null : value;
    }
}
