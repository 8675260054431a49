/*
 * Drives WpdHandler in process through the stub WPD classes, whose attached devices come from
 * WPD_STUB_DEVICES. The constructor sets that variable for every test. Call builds a request line,
 * deserializes it into a JsonRpcRequest the way input from standard input would be, and turns the
 * handler's result into a JsonElement for assertions. Fails returns the message of whatever
 * exception a call throws.
 */
using System;
using System.Text.Json;
using Xunit;

namespace WpdPtpHelper.Tests;

/// <summary>These tests set WPD_STUB_DEVICES, so they stay in one class, which xunit runs in turn.</summary>
public class WpdHandlerTests
{
    private const string Camera = @"\\?\usb#vid_04a9&pid_32b4#cam1#{6ac27878-a6fa-4155-ba85-f98f491d4f33}";
    private readonly WpdHandler _handler = new();

    /// <summary>
    /// The field initializer runs before this body, so _handler already exists when the variable is
    /// set. The third entry has only an ID and a friendly name, so the stub throws its not-found
    /// error when asked for that device's manufacturer or description.
    /// </summary>
    public WpdHandlerTests() => Environment.SetEnvironmentVariable("WPD_STUB_DEVICES",
        $"{Camera}|Camera One|Maker One|First camera;sim-serial|Camera Two|Maker Two|Second camera;sim-mute|Mute Camera");

    private JsonElement Call(string method, object? parameters = null)
    {
        var line = JsonSerializer.Serialize(new { id = 1, method, @params = parameters });
        return JsonSerializer.SerializeToElement(_handler.HandleRequest(JsonSerializer.Deserialize<JsonRpcRequest>(line)!));
    }

    private string Fails(string method, object? parameters = null) =>
        Assert.ThrowsAny<Exception>(() => Call(method, parameters)).Message;

    [Fact]
    public void EnumerateListsEachDeviceWithVidPidAndUnknownWhenALookupFails()
    {
        var devices = Call("enumerate").GetProperty("devices");

        Assert.Equal(3, devices.GetArrayLength());
        Assert.Equal(Camera, devices[0].GetProperty("deviceId").GetString());
        Assert.Equal("Camera One", devices[0].GetProperty("friendlyName").GetString());
        Assert.Equal("Maker One", devices[0].GetProperty("manufacturer").GetString());
        Assert.Equal("First camera", devices[0].GetProperty("description").GetString());
        // The first ID contains vid_04a9 and pid_32b4, so the expected values are those hex
        // digits: 0x04a9 and 0x32b4.
        Assert.Equal(0x04a9, devices[0].GetProperty("vendorId").GetInt32());
        Assert.Equal(0x32b4, devices[0].GetProperty("productId").GetInt32());
        // The second ID has no vid_ or pid_ part, yet it still reports 0 for both. The third
        // device has no vendorId at all.
        Assert.Equal(0, devices[1].GetProperty("vendorId").GetInt32());
        Assert.Equal(0, devices[1].GetProperty("productId").GetInt32());
        Assert.Equal("Unknown Device", devices[2].GetProperty("friendlyName").GetString());
        Assert.False(devices[2].TryGetProperty("vendorId", out _));
    }

    [Fact]
    public void FailedOpenBlocksNoLaterOpenAndASecondOpenWaitsForClose()
    {
        // The stub throws for an ID that is not in the list. The next line checks that this
        // failure does not stop a later open.
        Fails("open", new { deviceId = "no-such-device" });
        Assert.True(Call("open", new { deviceId = Camera }).GetProperty("success").GetBoolean());
        Assert.Contains("already open", Fails("open", new { deviceId = Camera }));
        Call("close");
        Assert.Equal(Camera, Call("open", new { deviceId = Camera }).GetProperty("deviceId").GetString());
    }

    [Fact]
    public void SendCommandAnswersTheDeviceResponseCodeAndNeedsAnOpenDevice()
    {
        Assert.Equal("No device is open", Fails("sendCommand", new { opCode = 0x1001 }));
        Call("open", new { deviceId = Camera });

        // The stub answers 0x2001 for any opcode whose top four bits are 0x1 or 0x9.
        Assert.Equal("0x2001", Call("sendCommand", new { opCode = 0x1001 }).GetProperty("responseHex").GetString());
        // Here 0x5001 >> 12 is 5, which is neither 0x1 nor 0x9, so the stub answers 0x2005.
        Assert.Equal(0x2005, Call("sendCommand", new { opCode = 0x5001, @params = new[] { 1 } }).GetProperty("responseCode").GetInt32());
    }

    [Fact]
    public void DataWrittenInSeveralChunksIsReadBackWhole()
    {
        Call("open", new { deviceId = Camera });
        var data = new byte[5000];
        // A fixed seed gives the same 5000 bytes on every run. That is more than the stub's
        // optimal transfer size of 4096.
        new Random(1).NextBytes(data);

        // Nothing has been written under slot 7 yet, so the stub hands back an empty stream.
        var empty = Call("sendCommandWithDataToRead", new { opCode = 0x9002, @params = new[] { 7 } });
        Assert.Equal(0, empty.GetProperty("dataLength").GetInt32());
        var written = Call("sendCommandWithDataToWrite", new { opCode = 0x9001, @params = new[] { 7 }, data = Convert.ToBase64String(data) });
        Assert.Equal("0x2001", written.GetProperty("responseHex").GetString());
        // The stub keeps written data under the first parameter, here 7, until the device is
        // closed. That is why this read returns what the write stored.
        var read = Call("sendCommandWithDataToRead", new { opCode = 0x9002, @params = new[] { 7 } });

        Assert.Equal("0x2001", read.GetProperty("responseHex").GetString());
        Assert.Equal(5000, read.GetProperty("dataLength").GetInt32());
        Assert.Equal(data, Convert.FromBase64String(read.GetProperty("dataBase64").GetString()!));
    }

    [Fact]
    public void RequestsWithoutTheirRequiredParamsAreRefused()
    {
        Assert.Equal("deviceId is required", Fails("open"));
        Call("open", new { deviceId = Camera });
        Assert.Equal("opCode is required", Fails("sendCommand"));
        // The explicit null is serialized as "data":null, so the property is present but has no
        // value.
        Assert.Equal("data (base64) is required", Fails("sendCommandWithDataToWrite", new { opCode = 0x9001, data = (string?)null }));
    }

    [Fact]
    public void DiagReportsTheDriverAnswers()
    {
        Call("open", new { deviceId = Camera });

        var diag = Call("diag");

        // The stub answers its capabilities command with HRESULT 0 and no other results.
        Assert.Equal("0x00000000", diag.GetProperty("getSupportedCommands").GetProperty("hr").GetString());
        // The answer is 0x2001, which the stub gives to any opcode in the 0x9xxx range.
        Assert.Equal("0x2001", diag.GetProperty("vendorCommand").GetProperty("responseCode").GetString());
        Assert.Equal("got capabilities object: PortableDeviceCapabilities", diag.GetProperty("capabilitiesProbe").GetString());
    }
}
