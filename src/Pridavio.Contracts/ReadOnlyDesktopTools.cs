namespace Pridavio.Contracts;

/// <summary>
/// Whitelist of tools that never move the mouse, click, type,
/// or otherwise modify the desktop or browser state.
///
/// The order of the names here has no semantic meaning; membership is the only check.
/// </summary>
public static class ReadOnlyDesktopTools
{
    public static bool Contains(string toolName)
    {
        if (string.IsNullOrWhiteSpace(toolName))
        {
            return false;
        }

        return Names.Contains(toolName.Trim());
    }

    /// <summary>
    /// Tool names treated as read-only.
    /// </summary>
    public static readonly IReadOnlySet<string> Names = new HashSet<string>(StringComparer.Ordinal)
    {
        // Desktop / window enumeration — pure reads.
        "desktop_list_icons",
        "desktop_snapshot",
        "display_list",
        "window_get_info",
        "window_list",
        "window_list_children",

        // Pointer query — does not press a button.
        "mouse_beacon_find",
        "mouse_get_position",
        "mouse_under",

        // Keyboard query.
        "keyboard_get_state",

        // Vision / OCR — screen capture only.
        "vision_capture",
        "vision_find_canvas",
        "vision_find_grid",
        "vision_find_regions",
        "vision_find_template",
        "vision_find_text",
        "vision_list_windows",
        "vision_ocr",
        "vision_ocr_region",
        "vision_screen_to_canvas",
        "vision_verify_change",
        "vision_wait_change",
        "vision_wait_text",

        // App discovery.
        "app_find",
        "app_list",

        // Platform / safety probes.
        "platform_capabilities",
        "platform_info",
        "safety_pending",

        // UIA reads.
        "uia_find",
        "uia_get_value",
        "uia_list",
        "uia_wait",

        // Browser reads.
        "browser_get_page_structure",
        "browser_get_state",
        "browser_get_text",
        "browser_list",
        "browser_list_tabs",

        // Dialog monitors / waits — non-destructive.
        "dialog_list",
        "dialog_wait",

        // Downloads.
        "download_wait",

        // Coordinate conversion.
        "window_client_to_screen"
    };
}
