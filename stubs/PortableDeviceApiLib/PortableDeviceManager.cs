// Stand-in for the Windows Portable Devices API's device manager (PortableDeviceApiLib) on machines
// without WPD. The attached devices come from the setting WPD_STUB_DEVICES (see README).
using System;
using System.Linq;

namespace PortableDeviceApiLib;

public interface IPortableDeviceManager
{
    void RefreshDeviceList();
    void GetDevices(string[]? pPnPDeviceIDs, ref uint pcPnPDeviceIDs);
    void GetDeviceFriendlyName(string pszPnPDeviceID, char[]? pDeviceFriendlyName, ref uint pcchDeviceFriendlyName);
    void GetDeviceManufacturer(string pszPnPDeviceID, char[]? pDeviceManufacturer, ref uint pcchDeviceManufacturer);
    void GetDeviceDescription(string pszPnPDeviceID, char[]? pDeviceDescription, ref uint pcchDeviceDescription);
}

public class PortableDeviceManager : IPortableDeviceManager
{
    private const string DefaultDevices =
        @"\\?\usb#vid_1234&pid_5678#sim0001#{6ac27878-a6fa-4155-ba85-f98f491d4f33}|Simulated Camera|Simulated Devices|Simulated MTP camera";

    private string[][] _devices = AttachedDevices();

    /// <summary>Entries of WPD_STUB_DEVICES, separated by ';', each deviceId|friendlyName|manufacturer|description;
    /// a field left out is one the device does not report. Unset, one simulated camera is attached.</summary>
    internal static string[][] AttachedDevices() =>
        (Environment.GetEnvironmentVariable("WPD_STUB_DEVICES") ?? DefaultDevices)
            .Split(';', StringSplitOptions.RemoveEmptyEntries)
            .Select(entry => entry.Split('|'))
            .ToArray();

    public void RefreshDeviceList() => _devices = AttachedDevices();

    /// <summary>A null array asks only for the count.</summary>
    public void GetDevices(string[]? pPnPDeviceIDs, ref uint pcPnPDeviceIDs)
    {
        var count = pPnPDeviceIDs == null ? _devices.Length : Math.Min((int)pcPnPDeviceIDs, _devices.Length);
        for (var i = 0; pPnPDeviceIDs != null && i < count; i++)
            pPnPDeviceIDs[i] = _devices[i][0];
        pcPnPDeviceIDs = (uint)count;
    }

    public void GetDeviceFriendlyName(string pszPnPDeviceID, char[]? pDeviceFriendlyName, ref uint pcchDeviceFriendlyName) =>
        GetField(pszPnPDeviceID, 1, pDeviceFriendlyName, ref pcchDeviceFriendlyName);

    public void GetDeviceManufacturer(string pszPnPDeviceID, char[]? pDeviceManufacturer, ref uint pcchDeviceManufacturer) =>
        GetField(pszPnPDeviceID, 2, pDeviceManufacturer, ref pcchDeviceManufacturer);

    public void GetDeviceDescription(string pszPnPDeviceID, char[]? pDeviceDescription, ref uint pcchDeviceDescription) =>
        GetField(pszPnPDeviceID, 3, pDeviceDescription, ref pcchDeviceDescription);

    /// <summary>A null buffer asks only for the length, terminating NUL included.</summary>
    private void GetField(string deviceId, int field, char[]? buffer, ref uint length)
    {
        var device = _devices.FirstOrDefault(d => d[0] == deviceId);
        if (device == null || device.Length <= field)
            throw PortableDeviceValues.NotFound();
        var value = device[field] + "\0";
        if (buffer != null)
            value.CopyTo(0, buffer, 0, Math.Min(value.Length, (int)length));
        length = (uint)value.Length;
    }
}
