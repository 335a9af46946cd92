/*
 * Holds the fixed identity text for the Windows and macOS servers and builds the platform info
 * payload. CreateInfo combines the caller's OS, scale and tool families with the version (resolved
 * once from assembly attributes), the host name, a last-update record read from a JSON sidecar,
 * and a human-activity snapshot. The sidecar read never throws, so a missing or broken file only
 * leaves that member null.
 */
using System.Reflection;
using System.Text.Json;

namespace Pridavio.Contracts;

public static class PlatformIdentity
{
    /// <summary>
    /// Both server names also appear inside both instruction strings below, so renaming one means
    /// editing that text too.
    /// </summary>
    public const string WindowsServerName = "pridavio-windows";
    public const string MacServerName = "pridavio-macos";

    /// <summary>
    /// These prefixes end in a space so they can be placed directly before a sentence.
    /// </summary>
    public const string WindowsOnly = "[Windows only] ";
    public const string MacOnly = "[macOS only] ";

    /// <summary>Server version.</summary>
    public static string Version { get; } = ResolveVersion();

    public const string WindowsInstructions =
        "This is the Pridavio Windows server (pridavio-windows). It controls the Windows desktop. Common shortcuts use Ctrl (Ctrl+C, Ctrl+T). Tool availability differs from the macOS server (pridavio-macos). On Windows, uia_* tools use Windows UI Automation and dialog_* tools work with native dialogs. platform_info reports the available tool families. platform_info.humanActivity reports recent physical keyboard/mouse activity (humanActive, lastHumanInputAgoMs).";

    public const string MacInstructions =
        "This is the Pridavio macOS server (pridavio-macos). It controls the macOS desktop. Modifier keys use Command (Cmd+C, Cmd+T). Ctrl is the Control key, not Command. Tool availability differs from the Windows server (pridavio-windows). Tools named uia_* on this server are macOS Accessibility (AX), not Windows UI Automation. dialog_* and desktop_* tools are not registered on this server. platform_info (also named platform_capabilities) reports the available tool families. When Ready=false, vision and accessibility tools are unavailable. platform_info.humanActivity reports recent physical keyboard/mouse activity (humanActive, lastHumanInputAgoMs).";

    /// <summary>
    /// CreateInfo never reads these arrays; callers pass the list for their own platform.
    /// </summary>
    public static readonly string[] WindowsToolFamilies =
    [
        "app", "browser", "desktop", "dialog", "display", "download", "hover", "keyboard", "mouse",
        "record", "safety", "uia", "vision", "window"
    ];

    public static readonly string[] MacToolFamilies =
    [
        "app", "accessibility", "browser", "display", "hover", "keyboard", "mouse", "permissions",
        "record", "safety", "vision", "window"
    ];

    public static object CreateInfo(
        string os,
        double displayScale,
        IReadOnlyList<string> toolFamilies,
        string? modifierKey = null,
        string? accessibilityApi = null)
    {
        // A zero or negative scale is reported as 1.0. For example, -2 becomes 1.0, while 1.5 is
        // kept.
        if (displayScale <= 0)
        {
            displayScale = 1.0;
        }

        // Both reads happen on every call, so each payload shows the sidecar file and activity
        // state at that moment.
        var lastUpdateCheck = TryReadLastUpdateCheck();
        var humanActivity = HumanActivityGate.Snapshot();

        // Without an override, only an os of exactly "macos" (case-sensitive) selects Cmd and AX.
        // Any other value, such as "MacOS" or "windows", gets Ctrl and UIA.
        return new
        {
            os,
            version = Version,
            hostname = Environment.MachineName,
            displayScale,
            modifierKey = modifierKey ?? (os == "macos" ? "Cmd" : "Ctrl"),
            accessibilityApi = accessibilityApi ?? (os == "macos" ? "AX" : "UIA"),
            toolFamilies,
            lastUpdateCheck,
            humanActivity
        };
    }

    /// <summary>Last GUI updater outcome (sidecar <c>last-update-check.json</c>), if present.</summary>
    public static object? TryReadLastUpdateCheck()
    {
        // Failures in the folder lookup, the file read or the JSON parse end in the catch below
        // and come back as null.
        try
        {
            var baseDir = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            if (string.IsNullOrWhiteSpace(baseDir))
            {
                return null;
            }

            var path = Path.Combine(baseDir, "Pridavio", "logs", "last-update-check.json");
            if (!File.Exists(path))
            {
                return null;
            }

            // Content is trimmed first, so a file holding only whitespace counts as empty.
            var raw = File.ReadAllText(path).Trim();
            if (raw.Length == 0)
            {
                return null;
            }

            using var doc = JsonDocument.Parse(raw);
            if (doc.RootElement.ValueKind != JsonValueKind.Object)
            {
                return null;
            }

            // at, result and message are kept only when they are JSON strings; any other kind
            // leaves them null.
            string? at = null, result = null, error = null, message = null;
            if (doc.RootElement.TryGetProperty("at", out var atEl) && atEl.ValueKind == JsonValueKind.String)
            {
                at = atEl.GetString();
            }

            if (doc.RootElement.TryGetProperty("result", out var resEl) && resEl.ValueKind == JsonValueKind.String)
            {
                result = resEl.GetString();
            }

            if (doc.RootElement.TryGetProperty("error", out var errEl))
            {
                // error accepts more shapes. A string is kept, JSON null stays null, and anything
                // else becomes its raw JSON text, so an error of {"code": 5} yields the string
                // {"code": 5}.
                error = errEl.ValueKind == JsonValueKind.String
                    ? errEl.GetString()
                    : errEl.ValueKind == JsonValueKind.Null
                        ? null
                        : errEl.GetRawText();
            }

            if (doc.RootElement.TryGetProperty("message", out var msgEl) && msgEl.ValueKind == JsonValueKind.String)
            {
                message = msgEl.GetString();
            }

            // A record with neither at nor result counts as absent, even when error or message is
            // set.
            if (string.IsNullOrWhiteSpace(at) && string.IsNullOrWhiteSpace(result))
            {
                return null;
            }

            return new
            {
                at,
                result,
                error,
                message
            };
        }
        catch
        {
            return null;
        }
    }

    private static string ResolveVersion()
    {
        var informational = typeof(PlatformIdentity).Assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        if (!string.IsNullOrWhiteSpace(informational))
        {
            // SDK may append +<commit> — strip build metadata for the public x.y.z line.
            var plus = informational.IndexOf('+', StringComparison.Ordinal);
            // For example, "1.4.2+abc" becomes "1.4.2". A value of "+abc" leaves nothing, so the
            // assembly version is used instead.
            var semver = (plus >= 0 ? informational[..plus] : informational).Trim();
            if (semver.Length > 0)
            {
                return semver;
            }
        }

        var assemblyVersion = typeof(PlatformIdentity).Assembly.GetName().Version;
        return assemblyVersion?.ToString() ?? "0.0.0";
    }
}
