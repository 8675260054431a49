// Stand-in for the Windows Portable Devices API's device object (PortableDeviceApiLib) and for the
// attached MTP/PTP device itself, on machines without WPD or a camera (see README).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace PortableDeviceApiLib;

/// <summary>
/// Empty in this stub. The real IPortableDeviceCapabilities declares queries such as
/// GetSupportedCommands and GetFunctionalCategories.
/// </summary>
public interface IPortableDeviceCapabilities
{
}

public class PortableDeviceCapabilities : IPortableDeviceCapabilities
{
}

/// <summary>
/// This stub declares four members only. The real IPortableDevice also has Content, Cancel, Advise,
/// Unadvise and GetPnPDeviceID.
/// </summary>
public interface IPortableDevice
{
    void Open(string pszPnPDeviceID, IPortableDeviceValues pClientInfo);
    void Close();
    void SendCommand(uint dwFlags, IPortableDeviceValues pParameters, out IPortableDeviceValues ppResults);
    void Capabilities(out IPortableDeviceCapabilities ppCapabilities);
}

/// <summary>A simulated device: standard (0x1xxx) and vendor (0x9xxx) operations answer OK, any
/// other 0x2005; data is kept under an operation's first parameter until the device is closed.</summary>
public class PortableDevice : IPortableDevice
{
    private static readonly Guid Common = new("f0422a9c-5dc8-4440-b5bd-5df28835658a");
    private static readonly Guid MtpExt = new("4d545058-1a2e-4106-a357-771e0819fc56");
    private static readonly Guid CapabilitiesCategory = new("0cabec78-6b74-41c6-9216-2639d1fce356");
    private const int E_NOTIMPL = unchecked((int)0x80004001);
    private const int E_INVALIDARG = unchecked((int)0x80070057);
    private const uint ResponseOk = 0x2001;
    private const uint ResponseOperationNotSupported = 0x2005;
    private const uint OptimalTransferBufferSize = 4096;

    private sealed record Transfer(uint ResponseCode, uint Slot, bool IsWrite, MemoryStream Data);

    private readonly Dictionary<uint, byte[]> _kept = new();
    private readonly Dictionary<string, Transfer> _transfers = new();
    private int _lastContext;

    /// <summary>
    /// Only checks that the ID is in the attached list. pClientInfo is ignored, a second Open
    /// succeeds and SendCommand runs without Open, whereas the real device object refuses a second
    /// Open and any command on a device that is not open.
    /// </summary>
    public void Open(string pszPnPDeviceID, IPortableDeviceValues pClientInfo)
    {
        if (!PortableDeviceManager.AttachedDevices().Any(d => d[0] == pszPnPDeviceID))
            throw PortableDeviceValues.NotFound();
    }

    public void Close()
    {
        _kept.Clear();
        _transfers.Clear();
    }

    public void Capabilities(out IPortableDeviceCapabilities ppCapabilities) =>
        ppCapabilities = new PortableDeviceCapabilities();

    public void SendCommand(uint dwFlags, IPortableDeviceValues pParameters, out IPortableDeviceValues ppResults)
    {
        var parameters = (PortableDeviceValues)pParameters;
        var results = new PortableDeviceValues();
        var category = parameters.Get<Guid>(Key(Common, 1001));
        var command = parameters.Get<uint>(Key(Common, 1002));
        var hr = category == CapabilitiesCategory && command == 2 ? 0
            : category == MtpExt ? RunMtpExtCommand(command, parameters, results)
            : E_NOTIMPL;
        results.SetErrorValue(Key(Common, 1003), hr);
        ppResults = results;
    }

    /// <summary>Runs one MTP extension command and returns its HRESULT.</summary>
    private int RunMtpExtCommand(uint command, PortableDeviceValues parameters, PortableDeviceValues results)
    {
        if (command is 12 or 13 or 14)
        {
            var responseCode = ResponseCodeOf(parameters.Get<uint>(Key(MtpExt, 1001)));
            if (command == 12)
            {
                results.Set(Key(MtpExt, 1003), PortableDeviceValues.VT_UI4, responseCode);
                return 0;
            }
            var operationParams = parameters.Get<PortableDevicePropVariantCollection>(Key(MtpExt, 1002)).Items;
            var slot = operationParams.Count > 0 ? operationParams[0].uintVal : 0;
            var data = command == 13 && responseCode == ResponseOk && _kept.TryGetValue(slot, out var kept)
                ? new MemoryStream(kept) : new MemoryStream();
            var context = (++_lastContext).ToString();
            _transfers[context] = new Transfer(responseCode, slot, command == 14, data);
            results.Set(Key(MtpExt, 1006), PortableDeviceValues.VT_LPWSTR, context);
            results.Set(Key(MtpExt, 1013), PortableDeviceValues.VT_UI4, OptimalTransferBufferSize);
            if (command == 13)
                results.Set(Key(MtpExt, 1007), PortableDeviceValues.VT_UI4, (uint)data.Length);
            return 0;
        }
        if (command is not (15 or 16 or 17))
            return E_NOTIMPL;

        var transferContext = parameters.Get<string>(Key(MtpExt, 1006));
        if (!_transfers.TryGetValue(transferContext, out var transfer))
            return E_INVALIDARG;
        if (command == 15)
        {
            var buffer = new byte[parameters.Get<uint>(Key(MtpExt, 1008))];
            var read = transfer.Data.Read(buffer, 0, buffer.Length);
            results.Set(Key(MtpExt, 1012), PortableDeviceValues.VT_VECTOR_UI1, buffer[..read]);
            results.Set(Key(MtpExt, 1009), PortableDeviceValues.VT_UI4, (uint)read);
        }
        else if (command == 16)
        {
            var count = parameters.Get<uint>(Key(MtpExt, 1010));
            transfer.Data.Write(parameters.Get<byte[]>(Key(MtpExt, 1012)), 0, (int)count);
            results.Set(Key(MtpExt, 1011), PortableDeviceValues.VT_UI4, count);
        }
        else
        {
            _transfers.Remove(transferContext);
            if (transfer.IsWrite && transfer.ResponseCode == ResponseOk)
                _kept[transfer.Slot] = transfer.Data.ToArray();
            results.Set(Key(MtpExt, 1003), PortableDeviceValues.VT_UI4, transfer.ResponseCode);
        }
        return 0;
    }

    /// <summary>Standard PTP (0x1xxx) and vendor (0x9xxx) operations are served.</summary>
    private static uint ResponseCodeOf(uint opCode) =>
        opCode >> 12 is 0x1 or 0x9 ? ResponseOk : ResponseOperationNotSupported;

    private static _tagpropertykey Key(Guid fmtid, uint pid) => new() { fmtid = fmtid, pid = pid };
}
