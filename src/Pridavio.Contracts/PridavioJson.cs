using System.Text.Encodings.Web;
using System.Text.Json;

namespace Pridavio.Contracts;

/// <summary>
/// The one JSON shape for payloads handed back to MCP clients: compact (so
/// <see cref="AuditLog.Classify"/> sees <c>"ok":false</c>), camelCase, and with
/// non-ASCII text left readable.
/// </summary>
public static class PridavioJson
{
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    public static string Serialize(object value) => JsonSerializer.Serialize(value, value.GetType(), Options);
}
