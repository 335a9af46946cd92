namespace Pridavio.Contracts;

/// <summary>
/// Choose how a string reaches the target. Korean (and other non-ASCII Hangul) do not run through
/// the active IME reliably on every target: <c>keys</c> often yields jamo instead of assembled
/// syllables, so callers writing Korean must use clipboard paste or direct editable text
/// (set_value) instead.
/// </summary>
public static class TextEntryPolicy
{
    public static bool ContainsHangul(string text)
    {
        foreach (var ch in text)
        {
            // Hangul Jamo, Compatibility Jamo and Hangul Syllables — characters an IME must compose.
            if (ch is >= '\u1100' and <= '\u11FF'   // Hangul Jamo
                or >= '\u3130' and <= '\u318F'   // Hangul Compatibility Jamo
                or >= '\uAC00' and <= '\uD7A3')  // Hangul Syllables
                return true;
        }
        return false;
    }

    public static readonly string[] KeystrokeProcesses = ["chrome", "msedge", "firefox", "brave", "opera", "code", "cursor", "notepad", "devenv"];

    public static bool IsBrowserOrEditor(string? processName)
    {
        if (string.IsNullOrWhiteSpace(processName)) return false;
        var name = processName.Trim();
        return KeystrokeProcesses.Any(process =>
            name.Equals(process, StringComparison.OrdinalIgnoreCase));
    }

    // --- MCP keyboard_type normalization ---
    // A focused element's own enabled ValuePattern is the most robust text channel, but set_value
    // always value-replaces, so it is only safe when it replaces a field that is empty anyway or when
    // the caller asked to replace. Auto therefore uses set_value only where that holds and the target
    // is not a browser/editor, and falls back to keys → clipboard.

    public static void RequireMethod(string? requested)
    {
        var method = string.IsNullOrWhiteSpace(requested) ? "auto" : requested.Trim().ToLowerInvariant();
        if (method is not ("auto" or "set_value" or "keys" or "paste"))
            throw new InvalidArgumentException(
                "keyboard_type method must be auto, set_value, keys, or paste.",
                new[] { "auto", "set_value", "keys", "paste" });
    }

    /// <summary>True when a targeted delivery primitive failed to match — the only case a caller
    /// may silently retry on a less targeted channel without risking a double entry.</summary>
    public static bool ShouldFallback(bool matched, bool delivered) => !matched && !delivered;

    /// <summary>The channel for one delivery, before any fallback.</summary>
    public static string Choose(string? requested,
        bool writable, bool browserOrEditor, bool korean,
        bool fieldEmpty = false, bool replace = false)
    {
        var method = string.IsNullOrWhiteSpace(requested) ? "auto" : requested.Trim().ToLowerInvariant();
        if (method is "set_value" or "keys" or "paste") return method;
        if (method != "auto")
            throw new InvalidArgumentException(
                "keyboard_type method must be auto, set_value, keys, or paste.",
                new[] { "auto", "set_value", "keys", "paste" });

        var surgical = replace || fieldEmpty;             // set_value overwrites only a field we may replace
        if (korean)
            return writable && surgical ? "set_value" : "paste"; // value set replaces, so only when safe; else paste
        if (browserOrEditor) return "keys";               // web apps/editors expose ValuePattern but drop it or mirror targeted input
        return writable && surgical ? "set_value" : "keys"; // non-browser native surgical edit; keys is the fallback
    }

    /// <summary>The single fallback in auto mode: clipboard paste after set_value or keys.</summary>
    public static string? Fallback(string? requested, string used)
    {
        var method = string.IsNullOrWhiteSpace(requested) ? "auto" : requested.Trim().ToLowerInvariant();
        return method == "auto" && used is "set_value" or "keys" ? "paste" : null;
    }

    /// <summary>The bounded, ordered delivery plan. Korean never goes keys→set_value→paste and
    /// never duplicates. Explicit methods run alone.</summary>
    public static IReadOnlyList<string> Attempts(string? requested, string chosen, bool korean)
    {
        var method = string.IsNullOrWhiteSpace(requested) ? "auto" : requested.Trim().ToLowerInvariant();
        if (method != "auto") return new[] { chosen };
        return chosen switch
        {
            "paste" => new[] { "paste" },
            "set_value" => korean ? new[] { "set_value", "paste" } : new[] { "set_value", "keys", "paste" },
            _ => new[] { "keys", "paste" },
        };
    }
}
