/*
 * Runs a command handler that lists portable devices, keeps one open, and sends MTP vendor
 * operations to it through the WPD interop API. HandleRequest maps each method name to a private
 * handler, and each handler returns an anonymous result object or throws. Enumerate creates the
 * shared device manager if needed; Open sets the single open device, and the command, diag and
 * close handlers use it until Close or Quit clears it. Every vendor call builds a property
 * collection with a command category, a command id and extension keys from MtpExtKey. The two
 * data-phase handlers then send init, a loop of read or write commands sharing one transfer
 * context, and a final end command.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using PortableDeviceApiLib;

namespace WpdPtpHelper;

public class WpdHandler
{
    /// <summary>
    /// Created on the first enumerate and reused after that; Open and the command handlers do not
    /// touch it.
    /// </summary>
    private IPortableDeviceManager? _deviceManager;
    /// <summary>
    /// Non-null exactly while a device is open; Open refuses to run when it is set, and every
    /// command handler throws when it is null.
    /// </summary>
    private IPortableDevice? _device;
    /// <summary>
    /// Set together with _device in Open and cleared in Close.
    /// </summary>
    private string? _connectedDeviceId;

    // Property keys are built by hand from their fmtid and pid.

    // MTP extension command category (fmtid 4D545058-...).
    private static readonly Guid WPD_COMMAND_MTP_EXT_EXECUTE_COMMAND_WITHOUT_DATA_PHASE =
        new Guid("4d545058-1a2e-4106-a357-771e0819fc56");
    /// <summary>
    /// Used both as the command category value and, through MtpExtKey, as the fmtid of every
    /// extension property key below.
    /// </summary>
    private static readonly Guid WPD_CATEGORY_MTP_EXT_VENDOR_OPERATIONS =
        new Guid("4d545058-1a2e-4106-a357-771e0819fc56");

    // Common command properties (fmtid F0422A9C-5DC8-4440-B5BD-5DF28835658A)
    private static _tagpropertykey WPD_PROPERTY_COMMAND_CATEGORY =
        new() { fmtid = new Guid("f0422a9c-5dc8-4440-b5bd-5df28835658a"), pid = 1001 };
    /// <summary>
    /// Both command keys are static but not readonly because the interop setters take the key by
    /// ref, which a readonly field cannot supply outside a constructor.
    /// </summary>
    private static _tagpropertykey WPD_PROPERTY_COMMAND_ID =
        new() { fmtid = new Guid("f0422a9c-5dc8-4440-b5bd-5df28835658a"), pid = 1002 };
    /// <summary>
    /// Shares pid 1003 with the extension response-code key, but sits under the common fmtid, so
    /// the two keys stay distinct.
    /// </summary>
    private const uint WPD_PROPERTY_COMMON_HRESULT = 1003;

    // WPD_CATEGORY_MTP_EXT_VENDOR_OPERATIONS (4D545058-...) extension properties
    private const uint WPD_PROPERTY_MTP_EXT_OPERATION_CODE = 1001;
    private const uint WPD_PROPERTY_MTP_EXT_OPERATION_PARAMS = 1002;
    private const uint WPD_PROPERTY_MTP_EXT_RESPONSE_CODE = 1003;
    private const uint WPD_PROPERTY_MTP_EXT_RESPONSE_PARAMS = 1004;
    private const uint WPD_PROPERTY_MTP_EXT_VENDOR_OPERATION_CODES = 1005;
    /// <summary>
    /// The transfer context is a string that the init command returns; every read, write and end
    /// command in the same transfer must carry it.
    /// </summary>
    private const uint WPD_PROPERTY_MTP_EXT_TRANSFER_CONTEXT = 1006;
    private const uint WPD_PROPERTY_MTP_EXT_TRANSFER_TOTAL_DATA_SIZE = 1007;
    private const uint WPD_PROPERTY_MTP_EXT_TRANSFER_NUM_BYTES_TO_READ = 1008;
    private const uint WPD_PROPERTY_MTP_EXT_TRANSFER_NUM_BYTES_READ = 1009;
    private const uint WPD_PROPERTY_MTP_EXT_TRANSFER_NUM_BYTES_TO_WRITE = 1010;
    private const uint WPD_PROPERTY_MTP_EXT_TRANSFER_NUM_BYTES_WRITTEN = 1011;
    // The data buffer, passed as a blob.
    private const uint WPD_PROPERTY_MTP_EXT_TRANSFER_DATA = 1012;
    /// <summary>
    /// Sets the chunk size for each read or write command in the data loops.
    /// </summary>
    private const uint WPD_PROPERTY_MTP_EXT_OPTIMAL_TRANSFER_BUFFER_SIZE = 1013;

    // Command IDs for Send/SendWithData/ReadData/WriteData
    private const uint COMMAND_ID_NO_DATA = 12;
    /// <summary>
    /// These ids, with 12 above, are written to WPD_PROPERTY_COMMAND_ID: 13 or 14 opens a data
    /// phase, 15 or 16 moves one chunk, and 17 closes it.
    /// </summary>
    private const uint COMMAND_ID_WITH_DATA_TO_READ = 13;
    private const uint COMMAND_ID_WITH_DATA_TO_WRITE = 14;
    private const uint COMMAND_ID_READ_DATA = 15;
    private const uint COMMAND_ID_WRITE_DATA = 16;
    private const uint COMMAND_ID_END_DATA_TRANSFER = 17;

    /// <summary>
    /// Dispatches purely on the method string; "ping" answers without touching any device, and an
    /// unknown name throws with the name in the message.
    /// </summary>
    public object HandleRequest(JsonRpcRequest request) => request.Method switch
    {
        "enumerate" => Enumerate(),
        "open" => Open(request.Params),
        "close" => Close(),
        "sendCommand" => SendCommand(request.Params),
        "sendCommandWithDataToRead" => SendCommandWithDataToRead(request.Params),
        "sendCommandWithDataToWrite" => SendCommandWithDataToWrite(request.Params),
        "ping" => new { ok = true },
        "diag" => Diagnostics(),
        "quit" => Quit(),
        _ => throw new Exception($"Unknown method: {request.Method}")
    };

    private object Enumerate()
    {
        // The manager is created lazily here, so the first enumerate pays its creation cost.
        if (_deviceManager == null)
            _deviceManager = new PortableDeviceManager();

        // Refreshing first lets devices attached since the previous call show up in the list.
        _deviceManager.RefreshDeviceList();

        uint count = 0;
        // Uses the two-call pattern: a null array asks only for the count, which then sizes the
        // array for the second call.
        _deviceManager.GetDevices(null, ref count);

        if (count == 0)
            return new { devices = Array.Empty<object>() };

        string[] deviceIds = new string[count];
        // count is passed by ref again, so the manager can report how many ids it wrote into the
        // array.
        _deviceManager.GetDevices(deviceIds, ref count);

        var devices = new List<object>();

        foreach (var id in deviceIds)
        {
            try
            {
                uint nameLen = 0;
                // Each string property uses the same sizing-then-filling pair of calls; the buffer
                // length includes the terminator, which TrimEnd removes.
                _deviceManager.GetDeviceFriendlyName(id, null, ref nameLen);
                var nameBuf = new char[nameLen];
                _deviceManager.GetDeviceFriendlyName(id, nameBuf, ref nameLen);
                var friendlyName = new string(nameBuf).TrimEnd('\0');

                uint mfgLen = 0;
                _deviceManager.GetDeviceManufacturer(id, null, ref mfgLen);
                var mfgBuf = new char[mfgLen];
                _deviceManager.GetDeviceManufacturer(id, mfgBuf, ref mfgLen);
                var manufacturer = new string(mfgBuf).TrimEnd('\0');

                uint descLen = 0;
                _deviceManager.GetDeviceDescription(id, null, ref descLen);
                var descBuf = new char[descLen];
                _deviceManager.GetDeviceDescription(id, descBuf, ref descLen);
                var description = new string(descBuf).TrimEnd('\0');

                // Extract VID/PID from device ID
                // Format: \\?\USB#VID_XXXX&PID_XXXX&MI_XX#...
                var vidPidMatch = System.Text.RegularExpressions.Regex.Match(
                    id, @"vid_([0-9a-f]{4})&pid_([0-9a-f]{4})",
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase);

                // Ids with no vid_/pid_ pair report 0 for both values.
                int vid = 0, pid = 0;
                if (vidPidMatch.Success)
                {
                    // Hex digits are parsed in base 16; for example "vid_1a2b&pid_00c3" yields
                    // vendorId 6699 and productId 195. Only the first match in the id is used.
                    vid = Convert.ToInt32(vidPidMatch.Groups[1].Value, 16);
                    pid = Convert.ToInt32(vidPidMatch.Groups[2].Value, 16);
                }

                devices.Add(new
                {
                    deviceId = id,
                    friendlyName,
                    manufacturer,
                    description,
                    vendorId = vid,
                    productId = pid
                });
            }
            catch
            {
                // A device whose properties cannot be read still appears in the list, with
                // placeholder text and without vendorId or productId fields.
                devices.Add(new
                {
                    deviceId = id,
                    friendlyName = "Unknown Device",
                    manufacturer = "Unknown",
                    description = ""
                });
            }
        }

        // A device that fails does not stop the loop, so the list holds one entry for each id the
        // manager returned.
        return new { devices };
    }

    private object Open(JsonElement? parameters)
    {
        // Only one device can be open at a time; callers must close before opening another.
        if (_device != null)
            throw new Exception("A device is already open. Close it first.");

        // GetProperty throws when the key is missing; the null check catches missing parameters or
        // a JSON null deviceId.
        var deviceId = parameters?.GetProperty("deviceId").GetString()
            ?? throw new Exception("deviceId is required");

        // The device object is kept only once Open has succeeded.
        var device = new PortableDevice();

        // The client-information collection identifies the caller and requests read and write
        // access. Each key below shares one fmtid and differs by pid.
        var clientInfo = (IPortableDeviceValues)new PortableDeviceValues();

        // CLIENT_NAME = 2
        var clientName = new _tagpropertykey
        {
            fmtid = new Guid("204d9f0c-2292-4080-9f42-40664e70f859"),
            pid = 2
        };
        clientInfo.SetStringValue(ref clientName, "SelreNix WPD Transport");

        // CLIENT_MAJOR_VERSION = 3 (value 1)
        var majorVer = new _tagpropertykey
        {
            fmtid = new Guid("204d9f0c-2292-4080-9f42-40664e70f859"),
            pid = 3
        };
        clientInfo.SetUnsignedIntegerValue(ref majorVer, 1);

        // CLIENT_MINOR_VERSION = 4 (value 0)
        var minorVer = new _tagpropertykey
        {
            fmtid = new Guid("204d9f0c-2292-4080-9f42-40664e70f859"),
            pid = 4
        };
        clientInfo.SetUnsignedIntegerValue(ref minorVer, 0);

        // CLIENT_REVISION = 5 (value 0)
        var revision = new _tagpropertykey
        {
            fmtid = new Guid("204d9f0c-2292-4080-9f42-40664e70f859"),
            pid = 5
        };
        clientInfo.SetUnsignedIntegerValue(ref revision, 0);

        // CLIENT_DESIRED_ACCESS = 9 (value GENERIC_READ | GENERIC_WRITE)
        var access = new _tagpropertykey
        {
            fmtid = new Guid("204d9f0c-2292-4080-9f42-40664e70f859"),
            pid = 9
        };
        clientInfo.SetUnsignedIntegerValue(ref access, 0xC0000000);

        device.Open(deviceId, clientInfo);
        // Stored only after device.Open returns, so a failed open leaves the handler closed and a
        // later open is not refused.
        _device = device;
        _connectedDeviceId = deviceId;

        return new { success = true, deviceId };
    }

    private object Close()
    {
        if (_device != null)
        {
            // Errors from Close are swallowed so the fields are always cleared; calling close with
            // no open device just returns success.
            try { _device.Close(); } catch { }
            _device = null;
        }
        _connectedDeviceId = null;
        return new { success = true };
    }

    /// <summary>Execute a vendor command without a data phase.
    /// WPD_PROPERTY_COMMAND_CATEGORY = WPD_CATEGORY_MTP_EXT_VENDOR_OPERATIONS,
    /// command ID 12. The response code is read from property 1003.</summary>
    private object SendCommand(JsonElement? parameters)
    {
        // Each command handler throws here first, before reading any parameter, when no device is
        // open.
        if (_device == null) throw new Exception("No device is open");

        // GetUInt32 throws for negative, fractional or non-numeric values, so opCode must fit an
        // unsigned 32-bit integer.
        var opCode = parameters?.GetProperty("opCode").GetUInt32()
            ?? throw new Exception("opCode is required");
        // A missing or non-array "params" becomes an empty list, and SetOperationParams still
        // writes an empty collection.
        var cmdParams = GetUintArray(parameters, "params");

        var values = (IPortableDeviceValues)new PortableDeviceValues();
        var mtpExtVendorOps = WPD_CATEGORY_MTP_EXT_VENDOR_OPERATIONS;
        values.SetGuidValue(ref WPD_PROPERTY_COMMAND_CATEGORY, ref mtpExtVendorOps);
        values.SetUnsignedIntegerValue(ref WPD_PROPERTY_COMMAND_ID, COMMAND_ID_NO_DATA);
        // Write VendorOperationCode (PID 1001) via the VENDOR_OPERATIONS fmtid.
        var opCodeKey = MtpExtKey(WPD_PROPERTY_MTP_EXT_OPERATION_CODE);
        values.SetUnsignedIntegerValue(ref opCodeKey, opCode);
        SetOperationParams(values, cmdParams);

        // The command id 12 tells the driver there is no data phase, so one SendCommand completes
        // the whole operation.
        _device.SendCommand(0, values, out var results);

        // Fail on the common HRESULT first - reading WPD_PROPERTY_MTP_EXT_RESPONSE_CODE
        // from a result that carries an error value can itself throw and mask it.
        var hr = ReadCommonHresult(results);
        if (hr != 0)
        {
            throw new Exception($"WPD command 0x{opCode:X4} failed: HRESULT 0x{hr:X8}");
        }

        var respKey = MtpExtKey(WPD_PROPERTY_MTP_EXT_RESPONSE_CODE);
        try
        {
            results.GetUnsignedIntegerValue(ref respKey, out var responseCode);
            // responseHex is zero-padded to at least four hex digits; for example, code 4660 gives
            // "0x1234".
            return new { responseCode, responseHex = $"0x{responseCode:X4}" };
        }
        catch (Exception rex)
        {
            // The common HRESULT above was checked; a missing result value here
            // is a genuine error - surface it instead of claiming success.
            throw new Exception($"WPD command 0x{opCode:X4} returned no response code: {rex.Message}");
        }
    }

    /// <summary>Execute a vendor command with a device-to-host data phase.
    /// WPD_PROPERTY_COMMAND_CATEGORY = WPD_CATEGORY_MTP_EXT_VENDOR_OPERATIONS,
    /// command ID 13.
    ///
    /// Data phase: command-init (returns the transfer context and the optimal
    /// buffer size), then ReadData (cmd 15) repeatedly until a short read or
    /// the size limit, then the end-data-transfer command (cmd 17), whose
    /// result carries the response code.</summary>
    private object SendCommandWithDataToRead(JsonElement? parameters)
    {
        if (_device == null) throw new Exception("No device is open");

        var opCode = parameters?.GetProperty("opCode").GetUInt32()
            ?? throw new Exception("opCode is required");
        var cmdParams = GetUintArray(parameters, "params");
        // Upper limit for the data read when the device reports no total size.
        uint maxDataSize = 0x100000;
        // The comparison with true also covers null parameters, which leave the default of
        // 0x100000 (1,048,576) bytes.
        if (parameters?.TryGetProperty("maxDataSize", out var maxDataEl) == true)
            maxDataSize = maxDataEl.GetUInt32();

        var values = (IPortableDeviceValues)new PortableDeviceValues();
        var commandCategory = WPD_CATEGORY_MTP_EXT_VENDOR_OPERATIONS;
        values.SetGuidValue(ref WPD_PROPERTY_COMMAND_CATEGORY, ref commandCategory);
        values.SetUnsignedIntegerValue(ref WPD_PROPERTY_COMMAND_ID, COMMAND_ID_WITH_DATA_TO_READ);
        // Write VendorOperationCode (PID 1001) via the VENDOR_OPERATIONS fmtid.
        var opCodeKey = MtpExtKey(WPD_PROPERTY_MTP_EXT_OPERATION_CODE);
        values.SetUnsignedIntegerValue(ref opCodeKey, opCode);
        SetOperationParams(values, cmdParams);

        // Init call: its results must hold the transfer context and the buffer size before any
        // data can be read.
        _device.SendCommand(0, values, out var initResults);

        // Dump every result property (fmtid + pid + vt) for the error messages.
        uint propCount = 0;
        // A failed count leaves propCount at 0, so the dump simply lists no entries.
        try { initResults.GetCount(out propCount); } catch { }
        string propDump = $"propCount={propCount}";
        for (uint pi = 0; pi < propCount; pi++)
        {
            try
            {
                _tagpropertykey k = new _tagpropertykey();
                tag_inner_PROPVARIANT v = new tag_inner_PROPVARIANT();
                // Entries that cannot be read are skipped; the dump exists only to add detail to
                // the two init error messages below.
                initResults.GetAt(pi, ref k, ref v);
                propDump += $", [{pi}]={{fmtid={k.fmtid},pid={k.pid},vt={v.vt}}}";
            }
            catch { }
        }

        // The common HRESULT is checked before the context is read, so a failed init is reported
        // with its own code.
        int initHr = ReadCommonHresult(initResults);
        if (initHr != 0)
        {
            throw new Exception($"WPD data-read init failed: HRESULT 0x{initHr:X8} ({propDump})");
        }

        var contextKey = MtpExtKey(WPD_PROPERTY_MTP_EXT_TRANSFER_CONTEXT);
        string context;
        try
        {
            // Without a context no read or end command can be built, so a missing one stops the
            // operation here.
            initResults.GetStringValue(ref contextKey, out context);
        }
        catch (Exception cex)
        {
            throw new Exception($"No transfer context ({propDump}): {cex.Message}");
        }
        uint bufSize;
        var bufSizeKey = MtpExtKey(WPD_PROPERTY_MTP_EXT_OPTIMAL_TRANSFER_BUFFER_SIZE);
        // Unlike the context and total size, this value is read without a guard; if it is missing,
        // the exception leaves the handler.
        initResults.GetUnsignedIntegerValue(ref bufSizeKey, out bufSize);

        // Read until a short read or until the reported total size
        // (or maxDataSize when none is reported) has been read.
        var totalSizeKey = MtpExtKey(WPD_PROPERTY_MTP_EXT_TRANSFER_TOTAL_DATA_SIZE);
        uint totalSize = 0;
        // The total size is optional; when it is absent it stays 0.
        try { initResults.GetUnsignedIntegerValue(ref totalSizeKey, out totalSize); } catch { }
        // Example: a reported total of 600000 caps the loop at 600000 bytes; with no report the
        // cap is maxDataSize.
        uint maxAllowed = totalSize > 0 ? totalSize : maxDataSize;
        var outStream = new MemoryStream();
        try
        {
            // End data transfer
            var endValues = (IPortableDeviceValues)new PortableDeviceValues();
            // The end command is built before the loop so the catch path inside the loop can send
            // it with the same context.
            var mtpExtEnd = WPD_CATEGORY_MTP_EXT_VENDOR_OPERATIONS;
            endValues.SetGuidValue(ref WPD_PROPERTY_COMMAND_CATEGORY, ref mtpExtEnd);
            endValues.SetUnsignedIntegerValue(ref WPD_PROPERTY_COMMAND_ID, COMMAND_ID_END_DATA_TRANSFER);
            var endCtxKey = MtpExtKey(WPD_PROPERTY_MTP_EXT_TRANSFER_CONTEXT);
            endValues.SetStringValue(ref endCtxKey, context);
            uint totalRead = 0;
            uint read;
            do
            {
                var readValues = (IPortableDeviceValues)new PortableDeviceValues();
                var mtpExtRead = WPD_CATEGORY_MTP_EXT_VENDOR_OPERATIONS;
                readValues.SetGuidValue(ref WPD_PROPERTY_COMMAND_CATEGORY, ref mtpExtRead);
                readValues.SetUnsignedIntegerValue(ref WPD_PROPERTY_COMMAND_ID, COMMAND_ID_READ_DATA);
                var ctxKey = MtpExtKey(WPD_PROPERTY_MTP_EXT_TRANSFER_CONTEXT);
                readValues.SetStringValue(ref ctxKey, context);
                var readKey = MtpExtKey(WPD_PROPERTY_MTP_EXT_TRANSFER_NUM_BYTES_TO_READ);
                // Each read asks for one optimal-size chunk and also supplies a buffer of that
                // size under the data key.
                readValues.SetUnsignedIntegerValue(ref readKey, bufSize);
                var dataBlobKey = MtpExtKey(WPD_PROPERTY_MTP_EXT_TRANSFER_DATA);
                byte[] readBuf = new byte[bufSize];
                readValues.SetBufferValue(ref dataBlobKey, ref readBuf[0], bufSize);

                IPortableDeviceValues readResults;
                // A read that throws still ends the transfer, so the device leaves its data phase.
                try { _device.SendCommand(0, readValues, out readResults); }
                catch { try { _device.SendCommand(0, endValues, out _); } catch { } throw; }

                // Reset so a result without a byte count reads as 0 and ends the loop.
                read = 0;
                var bytesReadKey = MtpExtKey(WPD_PROPERTY_MTP_EXT_TRANSFER_NUM_BYTES_READ);
                try { readResults.GetUnsignedIntegerValue(ref bytesReadKey, out read); } catch { }
                if (read == 0) break;

                uint blobSize = 0;
                nint blobPtr = IntPtr.Zero;
                var resultDataKey = MtpExtKey(WPD_PROPERTY_MTP_EXT_TRANSFER_DATA);
                try
                {
                    // Only the first read bytes are copied from the returned blob; the blob memory
                    // is then released with FreeCoTaskMem.
                    readResults.GetBufferValue(ref resultDataKey, out blobPtr, out blobSize);
                    var chunk = new byte[read];
                    System.Runtime.InteropServices.Marshal.Copy(blobPtr, chunk, 0, (int)read);
                    outStream.Write(chunk, 0, (int)read);
                    System.Runtime.InteropServices.Marshal.FreeCoTaskMem(blobPtr);
                }
                catch { break; }

                // Loop ends on the cap or on a short read; for example, bufSize 262144 and total
                // 600000 gives reads of 262144, 262144 and 75712, stopping at 600000.
                totalRead += read;
            } while (totalRead < maxAllowed && read >= bufSize);

            // A short result is only logged to standard error; the data read so far is still
            // returned.
            if (totalSize > 0 && totalRead < totalSize)
                Console.Error.WriteLine($"[WPD] op=0x{opCode:X4} truncated: read {totalRead} of {totalSize} bytes");

            // The end command runs after every normal loop exit, and its result, not the init
            // result, holds the response code.
            _device.SendCommand(0, endValues, out var endResults);

            var respKey = MtpExtKey(WPD_PROPERTY_MTP_EXT_RESPONSE_CODE);
            try
            {
                endResults.GetUnsignedIntegerValue(ref respKey, out var responseCode);
                // dataLength is the byte count before base64 encoding; ToArray copies the bytes
                // before the finally block disposes the stream.
                return new { responseCode, responseHex = $"0x{responseCode:X4}", dataBase64 = Convert.ToBase64String(outStream.ToArray()), dataLength = (int)outStream.Length };
            }
            catch (Exception rex)
            {
                throw new Exception($"WPD data-read 0x{opCode:X4} returned no response code: {rex.Message}");
            }
        }
        finally
        {
            outStream.Dispose();
        }
    }

    /// <summary>Execute a vendor command with host-to-device data phase.
    /// WPD_PROPERTY_COMMAND_CATEGORY = WPD_CATEGORY_MTP_EXT_VENDOR_OPERATIONS,
    /// command ID 14.
    ///
    /// Data phase: command-init (TRANSFER_TOTAL_DATA_SIZE = total blob size;
    /// returns the transfer context and the optimal buffer size), send data in
    /// OPTIMAL_TRANSFER_BUFFER_SIZE chunks (command 16 each), then the
    /// end-data-transfer command (cmd 17). The response code is read from
    /// property 1003.</summary>
    private object SendCommandWithDataToWrite(JsonElement? parameters)
    {
        // The same guards as the other handlers apply; data must also be a base64 string, and
        // FromBase64String throws on malformed input.
        if (_device == null) throw new Exception("No device is open");

        var opCode = parameters?.GetProperty("opCode").GetUInt32()
            ?? throw new Exception("opCode is required");
        var cmdParams = GetUintArray(parameters, "params");
        var dataBase64 = parameters?.GetProperty("data").GetString()
            ?? throw new Exception("data (base64) is required");
        var dataBytes = Convert.FromBase64String(dataBase64);

        var values = (IPortableDeviceValues)new PortableDeviceValues();
        var commandCategory = WPD_CATEGORY_MTP_EXT_VENDOR_OPERATIONS;
        values.SetGuidValue(ref WPD_PROPERTY_COMMAND_CATEGORY, ref commandCategory);
        values.SetUnsignedIntegerValue(ref WPD_PROPERTY_COMMAND_ID, COMMAND_ID_WITH_DATA_TO_WRITE);
        // Write VendorOperationCode (PID 1001) via the VENDOR_OPERATIONS fmtid.
        var opCodeKey = MtpExtKey(WPD_PROPERTY_MTP_EXT_OPERATION_CODE);
        values.SetUnsignedIntegerValue(ref opCodeKey, opCode);
        var totalSizeKey = MtpExtKey(WPD_PROPERTY_MTP_EXT_TRANSFER_TOTAL_DATA_SIZE);
        // The full payload size is declared at init, so the device knows in advance how many bytes
        // the write commands will deliver.
        values.SetUnsignedIntegerValue(ref totalSizeKey, (uint)dataBytes.Length);
        SetOperationParams(values, cmdParams);

        _device.SendCommand(0, values, out var initResults);

        // Get transfer context (a string) and the optimal buffer size.
        var ctxKey = MtpExtKey(WPD_PROPERTY_MTP_EXT_TRANSFER_CONTEXT);
        // Context and buffer size are both required here; a missing value throws before any data
        // is sent.
        initResults.GetStringValue(ref ctxKey, out var context);
        var bufSizeKey = MtpExtKey(WPD_PROPERTY_MTP_EXT_OPTIMAL_TRANSFER_BUFFER_SIZE);
        initResults.GetUnsignedIntegerValue(ref bufSizeKey, out var bufSize);

        // End data transfer
        var endValues = (IPortableDeviceValues)new PortableDeviceValues();
        // Built before the loop so a failing chunk can still end the transfer with the same
        // context.
        var mtpExtEnd = WPD_CATEGORY_MTP_EXT_VENDOR_OPERATIONS;
        endValues.SetGuidValue(ref WPD_PROPERTY_COMMAND_CATEGORY, ref mtpExtEnd);
        endValues.SetUnsignedIntegerValue(ref WPD_PROPERTY_COMMAND_ID, COMMAND_ID_END_DATA_TRANSFER);
        var endCtxKey = MtpExtKey(WPD_PROPERTY_MTP_EXT_TRANSFER_CONTEXT);
        endValues.SetStringValue(ref endCtxKey, context);

        // Send data in OPTIMAL_TRANSFER_BUFFER_SIZE chunks; each chunk is
        // passed as a blob.
        int offset = 0;
        while (offset < dataBytes.Length)
        {
            // Example: 10000 bytes with bufSize 4096 are sent as chunks of 4096, 4096 and 1808.
            // Empty data skips the loop and goes straight to the end command.
            int chunkSize = (int)Math.Min(bufSize, dataBytes.Length - offset);
            var writeChunks = (IPortableDeviceValues)new PortableDeviceValues();
            var mtpExtWriteChunks = WPD_CATEGORY_MTP_EXT_VENDOR_OPERATIONS;
            writeChunks.SetGuidValue(ref WPD_PROPERTY_COMMAND_CATEGORY, ref mtpExtWriteChunks);
            writeChunks.SetUnsignedIntegerValue(ref WPD_PROPERTY_COMMAND_ID, COMMAND_ID_WRITE_DATA);
            var ctxKeyChunks = MtpExtKey(WPD_PROPERTY_MTP_EXT_TRANSFER_CONTEXT);
            writeChunks.SetStringValue(ref ctxKeyChunks, context);
            var chunk = new byte[chunkSize];
            Array.Copy(dataBytes, offset, chunk, 0, chunkSize);
            var dataBlobKey = MtpExtKey(WPD_PROPERTY_MTP_EXT_TRANSFER_DATA);
            // Each chunk is copied into its own array, and its length is sent both as the blob
            // size and as the bytes-to-write value.
            writeChunks.SetBufferValue(ref dataBlobKey, ref chunk[0], (uint)chunkSize);
            var numBytesKey = MtpExtKey(WPD_PROPERTY_MTP_EXT_TRANSFER_NUM_BYTES_TO_WRITE);
            writeChunks.SetUnsignedIntegerValue(ref numBytesKey, (uint)chunkSize);

            // A chunk that throws still ends the transfer, so the device leaves its data phase.
            try { _device.SendCommand(0, writeChunks, out _); }
            catch { try { _device.SendCommand(0, endValues, out _); } catch { } throw; }
            offset += chunkSize;
        }

        // Results from the individual write commands are discarded; only the end command's result
        // is examined.
        _device.SendCommand(0, endValues, out var endResults);

        var respKey = MtpExtKey(WPD_PROPERTY_MTP_EXT_RESPONSE_CODE);
        try
        {
            endResults.GetUnsignedIntegerValue(ref respKey, out var responseCode);
            // Like the other handlers, a missing response code is raised as an error rather than
            // returned as success.
            return new { responseCode, responseHex = $"0x{responseCode:X4}" };
        }
        catch (Exception wex)
        {
            throw new Exception($"WPD data-write 0x{opCode:X4} returned no response code: {wex.Message}");
        }
    }

    /// <summary>Test what the device driver supports.</summary>
    private object Diagnostics()
    {
        // Runs fixed probes in order and reports the raw counts and HRESULTs. A SendCommand that
        // throws is not caught, so it aborts the whole diag call.
        if (_device == null) throw new Exception("No device is open");

        // Test 1: Try GetSupportedCommands
        var supportedParams = (IPortableDeviceValues)new PortableDeviceValues();
        var catCmds = new Guid("0cabec78-6b74-41c6-9216-2639d1fce356");
        supportedParams.SetGuidValue(ref WPD_PROPERTY_COMMAND_CATEGORY, ref catCmds);
        // Command id 2 in the given category, with no further parameters.
        supportedParams.SetUnsignedIntegerValue(ref WPD_PROPERTY_COMMAND_ID, 2); // GetSupportedCommands

        _device.SendCommand(0, supportedParams, out var supportedResults);

        // Check what's in the results
        uint supPropCount = 0;
        try { supportedResults.GetCount(out supPropCount); } catch { }
        // ReadCommonHresult returns 0 when the key is absent, so an hr of 0x00000000 may mean
        // either success or no HRESULT.
        var supHrRaw = ReadCommonHresult(supportedResults);

        // Test 2: Try vendor command via VENDOR_OPERATIONS property category
        var vendorParams = (IPortableDeviceValues)new PortableDeviceValues();
        var mtpExtVendorOps = WPD_CATEGORY_MTP_EXT_VENDOR_OPERATIONS;
        vendorParams.SetGuidValue(ref WPD_PROPERTY_COMMAND_CATEGORY, ref mtpExtVendorOps);
        vendorParams.SetUnsignedIntegerValue(ref WPD_PROPERTY_COMMAND_ID, COMMAND_ID_NO_DATA);
        var opCodeKey = MtpExtKey(WPD_PROPERTY_MTP_EXT_OPERATION_CODE);
        // Unlike SendCommand, this probe sets no operation-parameters collection.
        vendorParams.SetUnsignedIntegerValue(ref opCodeKey, 0x1001); // GetDeviceInfo

        uint cmdPropCount = 0;
        // Count and category are read back from the request collection, before sending, to check
        // what was actually stored in it.
        try { vendorParams.GetCount(out cmdPropCount); } catch { }
        var catGuid = Guid.Empty;
        try { vendorParams.GetGuidValue(ref WPD_PROPERTY_COMMAND_CATEGORY, out catGuid); } catch { }

        // In the reply, vendorCommand.propCount is the request count and capsPropCount is this
        // result's count.
        _device.SendCommand(0, vendorParams, out var vendorResults);

        uint vendorPropCount = 0;
        try { vendorResults.GetCount(out vendorPropCount); } catch { }
        var vendorHrRaw = ReadCommonHresult(vendorResults);

        // Read response code
        var respKey = MtpExtKey(WPD_PROPERTY_MTP_EXT_RESPONSE_CODE);
        uint responseCode = 0;
        try { vendorResults.GetUnsignedIntegerValue(ref respKey, out responseCode); } catch { }

        // Test 3: Count properties on an empty collection
        var emptyValues = (IPortableDeviceValues)new PortableDeviceValues();
        // Seeded with 999 so a GetCount that leaves the value untouched stands out in the reply.
        uint emptyCount = 999;
        emptyValues.GetCount(out emptyCount);

        // Test 4: Repeat GetSupportedCommands with the same parameters
        _device.SendCommand(0, supportedParams, out var repeatResults);

        // The request collection from the first probe is sent again unchanged, so the two results
        // can be compared side by side.
        uint repeatPropCount = 0;
        try { repeatResults.GetCount(out repeatPropCount); } catch { }
        var repeatHrRaw = ReadCommonHresult(repeatResults);

        // Test 5: Probe the device's capabilities object
        string capsCheck = "not tried";
        try
        {
            // Any exception is captured into the text instead of aborting the other results.
            _device.Capabilities(out var capsObj);
            capsCheck = capsObj != null ? "got capabilities object: " + capsObj.GetType().Name : "null";
        }
        catch (Exception cex) { capsCheck = "error: " + cex.Message; }

        // All values are formatted as strings or counts; HRESULTs are shown as eight hex digits.
        return new
        {
            emptyValuesCount = emptyCount,
            repeatSupportedCommands = new { propCount = repeatPropCount, hr = $"0x{repeatHrRaw:X8}" },
            getSupportedCommands = new { propCount = supPropCount, hr = $"0x{supHrRaw:X8}" },
            vendorCommand = new { propCount = cmdPropCount, category = catGuid.ToString(), capsPropCount = vendorPropCount, hr = $"0x{vendorHrRaw:X8}", responseCode = $"0x{responseCode:X4}" },
            capabilitiesProbe = capsCheck
        };
    }

    private object Quit()
    {
        // Closing first releases the device before the process ends.
        Close();
        // Environment.Exit ends the process with exit code 0, so no reply is returned from this
        // call.
        Environment.Exit(0);
        // Unreachable after Exit; it only satisfies the object return type.
        return null!;
    }

    /// <summary>Read the common HRESULT (fmtid F0422A9C-5DC8-4440-B5BD-5DF28835658A,
    /// pid 1003) from a command result; 0 when it is absent.</summary>
    private static int ReadCommonHresult(IPortableDeviceValues results)
    {
        // Built locally because the shared static keys cover only pids 1001 and 1002 under this
        // fmtid.
        var hrKey = new _tagpropertykey
        {
            fmtid = new Guid("f0422a9c-5dc8-4440-b5bd-5df28835658a"),
            pid = WPD_PROPERTY_COMMON_HRESULT
        };
        try
        {
            // GetErrorValue yields the stored HRESULT as a signed int; callers treat any nonzero
            // value as failure.
            results.GetErrorValue(ref hrKey, out int hr);
            return hr;
        }
        catch
        {
            // Any failure to read, including a missing key, is reported as 0, the same as success.
            return 0;
        }
    }

    /// <summary>Write the operation parameters (PID 1002) via the
    /// VENDOR_OPERATIONS fmtid as a collection of uint32 values.</summary>
    private static void SetOperationParams(IPortableDeviceValues values, uint[] cmdParams)
    {
        // Written on every call, even for an empty list, so each vendor request carries a
        // parameters collection.
        var paramsCollection = (IPortableDevicePropVariantCollection)
            new PortableDevicePropVariantCollection();
        // Parameters keep their input order, and each becomes one unsigned 32-bit variant.
        foreach (var p in cmdParams)
        {
            // VT_UI4 (19)
            var pv = new tag_inner_PROPVARIANT { vt = 19, uintVal = p };
            paramsCollection.Add(ref pv);
        }
        var operationParamsKey = MtpExtKey(WPD_PROPERTY_MTP_EXT_OPERATION_PARAMS);
        // Keyed by pid 1002 under the vendor-operations fmtid.
        values.SetIPortableDevicePropVariantCollectionValue(ref operationParamsKey, paramsCollection);
    }

    /// <summary>Build a _tagpropertykey in the WPD_CATEGORY_MTP_EXT_VENDOR_OPERATIONS
    /// fmtid for the given MTP extension PID.</summary>
    private static _tagpropertykey MtpExtKey(uint pid) => new()
    {
        fmtid = WPD_CATEGORY_MTP_EXT_VENDOR_OPERATIONS,
        pid = pid
    };

    private static uint[] GetUintArray(JsonElement? element, string propertyName)
    {
        // Null input, a missing property or a non-array value all give an empty array rather than
        // an error.
        if (element == null || !element.Value.TryGetProperty(propertyName, out var arr) ||
            arr.ValueKind != JsonValueKind.Array)
            return Array.Empty<uint>();

        // Each element must be an unsigned 32-bit number, or GetUInt32 throws; for example [1, 2]
        // becomes {1, 2}.
        return arr.EnumerateArray().Select(e => e.GetUInt32()).ToArray();
    }
}
