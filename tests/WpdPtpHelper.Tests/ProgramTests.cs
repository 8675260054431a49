/*
 * Runs the built helper as a child process through dotnet and talks to it over redirected standard
 * input and output, one request line and one answer line at a time. It checks a successful call,
 * an unknown method and an unparseable line, then that quit ends the process with exit code 0.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using Xunit;

namespace WpdPtpHelper.Tests;

public class ProgramTests
{
    [Fact]
    public void HelperAnswersOneLinePerRequestAndQuitEndsItWithExitCodeZero()
    {
        var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "WpdPtpHelper.dll"));
        using var helper = Process.Start(start)!;
        // The Flush matters because the helper reads line by line; without it the request can sit
        // in the buffer while ReadLine waits for an answer.
        JsonElement Ask(string line)
        {
            helper.StandardInput.WriteLine(line);
            helper.StandardInput.Flush();
            return JsonDocument.Parse(helper.StandardOutput.ReadLine()!).RootElement;
        }

        var ping = Ask("""{"id":1,"method":"ping"}""");
        // Comparing raw text pins the exact property order and compact form that Program writes.
        Assert.Equal("""{"jsonrpc":"2.0","id":1,"result":{"ok":true}}""", ping.GetRawText());

        var unknown = Ask("""{"id":"two","method":"nope"}""");
        Assert.Equal("two", unknown.GetProperty("id").GetString());
        Assert.Equal(-32000, unknown.GetProperty("error").GetProperty("code").GetInt32());
        Assert.Equal("Unknown method: nope", unknown.GetProperty("error").GetProperty("message").GetString());

        var notJson = Ask("not json");
        // No request could be parsed, so there is no id to echo and it comes back as null.
        Assert.Equal(JsonValueKind.Null, notJson.GetProperty("id").ValueKind);
        Assert.Equal(-32700, notJson.GetProperty("error").GetProperty("code").GetInt32());

        helper.StandardInput.WriteLine("""{"id":3,"method":"quit"}""");
        helper.StandardInput.Flush();
        Assert.True(helper.WaitForExit(30_000));
        Assert.Equal(0, helper.ExitCode);
        // Quit leaves no answer line, so nothing remains on standard output once the process has
        // exited.
        Assert.Equal("", helper.StandardOutput.ReadToEnd());
    }
}
