/*
 * Blocks tools while the platform reports it is not ready, except for a short allow-list.
 * Readiness comes from a pluggable StatusProvider, and its result is cached for two seconds under
 * a lock. InvalidateCache or forceRefresh makes the next read query the provider again. With no
 * provider installed, every check passes.
 */
namespace Pridavio.Contracts;

/// <summary>
/// Central gate: when <see cref="PermissionStatus.Ready"/> is false, only the tools
/// listed in <see cref="AvailableWithoutReady"/> are permitted.
/// </summary>
public static class ReadyGate
{
    /// <summary>
    /// CacheLock guards _cached and _cachedAtUtc, which are always written together.
    /// </summary>
    private static readonly object CacheLock = new();
    private static PermissionStatus? _cached;
    private static DateTime _cachedAtUtc = DateTime.MinValue;
    private static readonly TimeSpan CacheTtl = TimeSpan.FromSeconds(2);

    /// <summary>When null, no readiness check is applied.</summary>
    public static Func<PermissionStatus>? StatusProvider { get; set; }

    /// <summary>
    /// Tools that may run while ready=false — every other tool stays blocked until Ready=true.
    /// </summary>
    public static readonly string[] AvailableWithoutReady =
    [
        // Observe
        "platform_info",
        "platform_capabilities",
        "platform_permissions",
        "display_list",
        "window_list",
        "window_focus",
        "window_get_info",
        "window_list_children",
        "overlay_dismiss",
        // Act
        "mouse_click",
        "mouse_move",
        "mouse_get_position",
        "keyboard_hotkey",
        "keyboard_press",
        "keyboard_paste",
        "keyboard_key_down",
        "keyboard_key_up",
        "app_launch",
        // Other
        "app_find",
        "app_list",
        "safety_pending",
        "safety_cancel"
    ];

    /// <summary>
    /// Lookups ignore case and surrounding whitespace, so " Mouse_Click " is allowed.
    /// </summary>
    private static readonly HashSet<string> AllowedSet = new(AvailableWithoutReady, StringComparer.OrdinalIgnoreCase);

    public static bool IsAllowedWithoutReady(string tool)
    {
        return !string.IsNullOrWhiteSpace(tool) && AllowedSet.Contains(tool.Trim());
    }

    public static PermissionStatus? CurrentStatus(bool forceRefresh = false)
    {
        // The provider is read once into a local, so a concurrent reassignment cannot swap it
        // partway through the call.
        var provider = StatusProvider;
        if (provider is null)
        {
            return null;
        }

        // The provider runs inside the lock, so concurrent callers wait for a single query. If the
        // provider throws, the old cache entry and its timestamp stay unchanged and the exception
        // propagates. A null result is never served from the cache.
        lock (CacheLock)
        {
            if (!forceRefresh && _cached is not null && (DateTime.UtcNow - _cachedAtUtc) < CacheTtl)
            {
                return _cached;
            }

            _cached = provider();
            _cachedAtUtc = DateTime.UtcNow;
            return _cached;
        }
    }

    /// <summary>
    /// Resetting both fields makes the next CurrentStatus call query the provider, even within the
    /// two seconds.
    /// </summary>
    public static void InvalidateCache()
    {
        lock (CacheLock)
        {
            _cached = null;
            _cachedAtUtc = DateTime.MinValue;
        }
    }

    /// <summary>
    /// Returns quietly when there is no status, when the status is ready, or when the tool is
    /// allow-listed. Otherwise it throws with the missing grants and the recovery steps.
    /// </summary>
    public static void EnsureAllowed(string tool)
    {
        var status = CurrentStatus();
        if (status is null || status.Ready)
        {
            return;
        }

        if (IsAllowedWithoutReady(tool))
        {
            return;
        }

        var missing = DescribeMissing(status);
        throw new PermissionRequiredException(
            "ready",
            $"Ready=false ({missing}). Tool '{tool}' is blocked until Accessibility and Screen Recording are granted for com.pridavio.app.",
            "Call platform_permissions with request=true (LaunchServices grant). Click Allow sheets with window_list/mouse_click (recovery toolkit). Touch ID/password only when the sheet requires it. Then retry device_health until ready=true — do not run vision/uia or blind-click. Do not hunt Privacy toggles.");
    }

    /// <summary>
    /// Lists each false grant in a fixed order. For example, accessibility and Chrome automation
    /// both false give "AX=false, ChromeAutomation=false". If every grant is true but Ready is
    /// false, the text is "ready flag false".
    /// </summary>
    public static string DescribeMissing(PermissionStatus status)
    {
        var parts = new List<string>(3);
        if (!status.AccessibilityTrusted)
        {
            parts.Add("AX=false");
        }

        if (!status.ScreenRecordingGranted)
        {
            parts.Add("SR=false");
        }

        if (!status.AutomationChromeGranted)
        {
            parts.Add("ChromeAutomation=false");
        }

        return parts.Count > 0 ? string.Join(", ", parts) : "ready flag false";
    }
}
