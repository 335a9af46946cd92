namespace Pridavio.Contracts;

/// <summary>
/// Pure policy decisions that every transport shares. Keeping this tiny and AOT-friendly lets the app,
/// MCP, CLI, and HTTP services use the same environment interpretation.
/// </summary>
public static class SafetyPolicy
{
    public static bool IsEnabled(bool httpMode, string? requireConfirm)
    {
        if (IsFalse(requireConfirm)) return false;
        if (IsTrue(requireConfirm)) return true;
        return httpMode;
    }

    public static bool IsTrue(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return false;
        var trimmed = value.Trim();
        return trimmed == "1"
               || trimmed.Equals("true", StringComparison.OrdinalIgnoreCase)
               || trimmed.Equals("yes", StringComparison.OrdinalIgnoreCase)
               || trimmed.Equals("on", StringComparison.OrdinalIgnoreCase);
    }

    public static bool IsFalse(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return false;
        var trimmed = value.Trim();
        return trimmed == "0"
               || trimmed.Equals("false", StringComparison.OrdinalIgnoreCase)
               || trimmed.Equals("no", StringComparison.OrdinalIgnoreCase)
               || trimmed.Equals("off", StringComparison.OrdinalIgnoreCase);
    }
}

/// <summary>
/// Thrown when an action needs a setting that the user has to enable first.
/// </summary>
public sealed class SettingRequiredException : Exception
{
    public SettingRequiredException(string setting, string message, string howToFix)
        : base(message)
    {
        Setting = setting;
        HowToFix = howToFix;
        Payload = PridavioJson.Serialize(new
        {
            ok = false,
            needsSetting = true,
            stop = true,
            setting,
            howToFix,
            message,
            error = new
            {
                type = "SettingRequiredException",
                setting,
                message,
                howToFix,
            },
        });
    }

    public string Setting { get; }
    public string HowToFix { get; }
    public string Payload { get; }
}
