using System.Text.Json;

namespace Pridavio.Contracts;

/// <summary>
/// Row-per-tool-result audit trail, disabled until a path is Configure()d.
/// Callers differ on where it lives, so the path is not hardwired.
/// Writes are serialized under a lock.
/// </summary>
public static class AuditLog
{
    private static readonly object Gate = new();

    private static string? _path;

    /// <summary>The OS temp directory, for callers without a better home.</summary>
    public static string DefaultPath
        => Path.Combine(Path.GetTempPath(), "pridavio-audit.jsonl");

    public static void Configure(string? path)
        => _path = string.IsNullOrWhiteSpace(path) ? null : path;

    public static void Record(string client, string tool, string status, string? confirmationId = null)
    {
        var fields = new Dictionary<string, object?>
        {
            ["time"] = DateTimeOffset.UtcNow,
            ["client"] = client,
            ["tool"] = tool,
            ["status"] = status
        };
        if (!string.IsNullOrWhiteSpace(confirmationId))
        {
            fields["confirmationId"] = confirmationId.Trim();
        }

        Write(fields);
    }

    public static void RecordConfirmation(
        string eventName,
        string confirmationId,
        string client,
        string tool,
        string? approver = null,
        string? source = null,
        string? outcome = null,
        string? reason = null)
    {
        var fields = new Dictionary<string, object?>
        {
            ["time"] = DateTimeOffset.UtcNow,
            ["event"] = eventName,
            ["confirmationId"] = confirmationId,
            ["client"] = client,
            ["tool"] = tool
        };
        if (!string.IsNullOrWhiteSpace(approver))
        {
            fields["approver"] = approver;
        }

        if (!string.IsNullOrWhiteSpace(source))
        {
            fields["source"] = source;
        }

        if (!string.IsNullOrWhiteSpace(outcome))
        {
            fields["outcome"] = outcome;
        }

        if (!string.IsNullOrWhiteSpace(reason))
        {
            fields["reason"] = reason;
        }

        Write(fields);
    }

    private static void Write(Dictionary<string, object?> fields)
    {
        var path = _path;
        if (path is null)
        {
            return;
        }

        var line = JsonSerializer.Serialize(fields);

        lock (Gate)
        {
            var folder = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(folder))
            {
                Directory.CreateDirectory(folder);
            }

            File.AppendAllText(path, line + Environment.NewLine);
        }
    }

    /// <summary>
    /// Classify a tool result's text payload. MCP only flags isError on exceptions,
    /// so the ok / error / pending outcome lives in the result text.
    /// requiresConfirmation is checked before ok:false because a
    /// pending result uses ok:false as well.
    /// </summary>
    public static string Classify(string? toolResultText, bool mcpIsError)
    {
        if (mcpIsError)
        {
            return "error";
        }

        if (string.IsNullOrEmpty(toolResultText))
        {
            return "ok";
        }

        if (toolResultText.Contains("\"requiresConfirmation\":true", StringComparison.Ordinal)
            || toolResultText.Contains("\"requiresConfirmation\": true", StringComparison.Ordinal))
        {
            return "pending";
        }

        if (toolResultText.Contains("\"ok\":false", StringComparison.Ordinal)
            || toolResultText.Contains("\"ok\": false", StringComparison.Ordinal))
        {
            return "error";
        }

        return "ok";
    }
}
