namespace Pridavio.Contracts;

/// <summary>The focused window and control that a held action was aimed at.</summary>
public sealed record ExecutionTargetSnapshot(int Pid, long Handle, string? Title, string? FocusName);

/// <summary>What happened to the waiting target when an approved action ran: whether it had to be
/// (and could be) restored, and which window had the foreground at that moment.</summary>
public sealed record ApprovalTargetEvidence(bool? TargetRestored, int? ForegroundPidAtApprove, string? ForegroundTitleAtApprove);

/// <summary>The outcome an approved action reports through <see cref="SafetyGate.ReportEffect"/>.</summary>
public enum ConfirmationEffect { Success, Partial, NoEffect }

/// <summary>
/// Thrown when an action was provably not run, so an approved confirmation stays usable.
/// </summary>
public sealed class NoEffectException : Exception
{
    public NoEffectException(string reason, string message, string? howToFix, object? details, Exception? inner)
        : base(message, inner)
    {
        Reason = reason;
        Payload = PridavioJson.Serialize(new
        {
            ok = false,
            reason,
            message,
            howToFix,
            details,
        });
    }

    public string Reason { get; }
    public string Payload { get; }
}

/// <summary>
/// The approval dialog belongs to the host's UI. When a confirmation resolves, the gate asks the
/// host to close the dialog it shows for that id instead of clicking anything in it.
/// </summary>
public static class ConfirmationDialogTracker
{
    /// <summary>Set by the host UI; called with the confirmation id whose dialog should close.</summary>
    public static Action<string>? CloseRequested { get; set; }

    public static void RequestClose(string confirmationId)
    {
        try { CloseRequested?.Invoke(confirmationId); } catch { }
    }
}
