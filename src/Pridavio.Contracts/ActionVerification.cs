namespace Pridavio.Contracts;

/// <summary>
/// A UI snapshot compared with an action. The action succeeded when
/// <see cref="Observable"/> is true; the effect (value, tree, focus or window
/// identity) is deliberately not the only success path.
/// </summary>
public sealed class ActionCheck
{
    public bool Observable { get; init; }

    public string Effect { get; init; } = "unknown";

    public bool? ValueChanged { get; init; }

    public bool? TreeChanged { get; init; }

    public required UiSnapshot Before { get; init; }

    public required UiSnapshot After { get; init; }

    /// <summary>
    /// Wire block attached to an action result. A foreground change is an
    /// observable effect but a risk in itself: the next keyboard input goes to
    /// the new window, so the caller is told its expectPid pins are stale.
    /// When an <paramref name="approvalTarget"/> is given, the block also
    /// reports whether the waiting target survived an approval on a moving
    /// screen (see ApprovalTargetEvidence).
    /// </summary>
    public Dictionary<string, object?> Block(ApprovalTargetEvidence? approvalTarget = null)
    {
        var block = new Dictionary<string, object?>
        {
            ["foregroundBefore"] = new { pid = Before.Pid, title = Before.Title },
            ["foregroundAfter"] = new { pid = After.Pid, title = After.Title },
            ["focusedAfter"] = new { name = After.FocusedName, type = After.FocusedType },
            ["valueChanged"] = ValueChanged,
            ["treeChanged"] = TreeChanged,
            ["effect"] = Effect
        };
        if (approvalTarget is not null)
        {
            block["targetRestored"] = approvalTarget.TargetRestored;
            block["foregroundAtApprove"] =
                approvalTarget.ForegroundPidAtApprove is null
                && string.IsNullOrEmpty(approvalTarget.ForegroundTitleAtApprove)
                    ? null
                    : new { pid = approvalTarget.ForegroundPidAtApprove, title = approvalTarget.ForegroundTitleAtApprove };
        }

        if (Effect == "none")
        {
            block["warning"] = "no_observable_effect";
        }
        else if (Before.Pid != After.Pid && After.Pid != 0)
        {
            block["foregroundChanged"] = true;
            block["warning"] =
                $"foreground_changed: keyboard input now goes to pid={After.Pid} \"{After.Title}\". " +
                "Pass expectPid/expectTitle on keyboard tools to refuse the wrong window.";
        }
        return block;
    }
}

/// <summary>
/// Honest comparison tools; they do not impose action policy.
/// </summary>
public static class ActionVerification
{
    public static ActionCheck Compare(UiSnapshot before, UiSnapshot after, bool extraChange = false)
    {
        var valueChanged = Differ(before.Value, after.Value);
        var treeChanged = Differ(before.TargetTreeHash, after.TargetTreeHash) ?? Differ(before.TreeHash, after.TreeHash);
        var pixelChanged = Differ(before.PixelHash, after.PixelHash);
        var pageChanged = Differ(before.PageHash, after.PageHash);
        var windowListChanged = Differ(before.WindowListHash, after.WindowListHash);
        var windowChanged = before.Pid != after.Pid
            || !string.Equals(before.Title ?? "", after.Title ?? "", StringComparison.Ordinal);
        var focusChanged = !string.Equals(before.FocusedName, after.FocusedName, StringComparison.Ordinal)
            || !string.Equals(before.FocusedType, after.FocusedType, StringComparison.Ordinal);
        var observable = extraChange || windowChanged || focusChanged
            || valueChanged == true || treeChanged == true || pixelChanged == true || pageChanged == true || windowListChanged == true;
        var hasEvidence = pixelChanged == false || pageChanged == false;
        var effect = observable ? "changed" : hasEvidence ? "none" : "unknown";
        return new ActionCheck
        {
            Observable = effect != "none",
            Effect = effect,
            ValueChanged = extraChange ? true : valueChanged,
            TreeChanged = treeChanged,
            Before = before,
            After = after
        };
    }

    private static bool? Differ(string? before, string? after)
        // A missing observation is not evidence of no effect.
        => before is null || after is null ? null : !string.Equals(before, after, StringComparison.Ordinal);

    public static string Truncate(string text, int max = 180)
        => string.IsNullOrEmpty(text) || text.Length <= max ? text ?? "" : text[..max];
}
