namespace Pridavio.Contracts;

/// <summary>
/// The platform's permission state as reported by <see cref="ReadyGate.StatusProvider"/>.
/// </summary>
public sealed record PermissionStatus(
    bool Ready,
    bool AccessibilityTrusted,
    bool ScreenRecordingGranted,
    bool AutomationChromeGranted);

/// <summary>
/// Thrown when a tool needs a permission that the user has to grant first.
/// </summary>
public sealed class PermissionRequiredException : Exception
{
    public PermissionRequiredException(string permission, string message, string howToFix)
        : base(message)
    {
        Payload = PridavioJson.Serialize(new
        {
            ok = false,
            permission,
            howToFix,
            message,
        });
    }

    public string Payload { get; }
}
