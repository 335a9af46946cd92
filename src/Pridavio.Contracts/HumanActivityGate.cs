namespace Pridavio.Contracts;

/// <summary>
/// Whether a person is using the physical keyboard or mouse right now. The platform layer
/// knows when the last physical input happened and hands it in through <see cref="LastInputProvider"/>.
/// </summary>
public static class HumanActivityGate
{
    /// <summary>Input younger than this counts as a person being active.</summary>
    public static readonly TimeSpan RecentInputWindow = TimeSpan.FromSeconds(5);

    /// <summary>When null, or when it returns null, no human input is known.</summary>
    public static Func<DateTimeOffset?>? LastInputProvider { get; set; }

    public static object Snapshot()
    {
        var lastInput = LastInputProvider?.Invoke();
        if (lastInput is null)
        {
            return new { humanActive = false, lastHumanInputAgoMs = (long?)null };
        }

        var ago = DateTimeOffset.UtcNow - lastInput.Value;
        return new { humanActive = ago < RecentInputWindow, lastHumanInputAgoMs = (long)ago.TotalMilliseconds };
    }
}
