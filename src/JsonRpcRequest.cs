using System.Text.Json;
using System.Text.Json.Serialization;

namespace WpdPtpHelper;

/// <summary>One request line, e.g. {"id":1,"method":"open","params":{"deviceId":"..."}}; "params"
/// may be absent. The answer echoes the id.</summary>
public class JsonRpcRequest
{
    [JsonPropertyName("id")]
    public JsonElement? Id { get; set; }

    [JsonPropertyName("method")]
    public string Method { get; set; } = "";

    [JsonPropertyName("params")]
    public JsonElement? Params { get; set; }
}
