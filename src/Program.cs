using System;
using System.Text.Json;

namespace WpdPtpHelper;

/// <summary>Reads one JSON-RPC request a line from standard input and writes one answer a line to
/// standard output, until the input ends or "quit" ends the process.</summary>
public static class Program
{
    public static void Main()
    {
        var handler = new WpdHandler();
        string? line;
        while ((line = Console.ReadLine()) != null)
        {
            JsonRpcRequest? request = null;
            try { request = JsonSerializer.Deserialize<JsonRpcRequest>(line); } catch (JsonException) { }

            object answer;
            if (request == null)
            {
                answer = new { jsonrpc = "2.0", id = (object?)null, error = new { code = -32700, message = "Parse error" } };
            }
            else
            {
                try
                {
                    answer = new { jsonrpc = "2.0", id = request.Id, result = handler.HandleRequest(request) };
                }
                catch (Exception ex)
                {
                    answer = new { jsonrpc = "2.0", id = request.Id, error = new { code = -32000, message = ex.Message } };
                }
            }
            Console.WriteLine(JsonSerializer.Serialize(answer));
            Console.Out.Flush();
        }
    }
}
