using System.Collections.Generic;
using System.Linq;

namespace Pridavio.Contracts;

/// <summary>
/// Human-in-the-loop gate for MCP tools. When enabled (the HTTP gateway sets this), a tool call
/// that carries risk fields is held instead of executed: the caller gets an opaque, short-lived
/// confirmation id, and the action only runs after a human approves it locally. This is what makes
/// an autonomous agent unable to fire a destructive/remote action on its own.
/// A disabled gate (plain stdio MCP) leaves developer tools frictionless.
/// </summary>
public static class SafetyGate
{
    public static bool IsEnabled { get { lock (Gate) return _enabled; } }

    public static bool IsApproved(string confirmationId)
    {
        if (string.IsNullOrWhiteSpace(confirmationId)) return false;
        lock (Gate)
            return _enabled
                && Pending.TryGetValue(confirmationId.Trim(), out var p)
                && p.Status == ConfirmationStatus.Approved
                && p.ExpiresAt > _utcNow();
    }

    public static readonly TimeSpan DefaultTtl = TimeSpan.FromMinutes(10);
    private const int PreviewLength = 160;

    private static readonly object Gate = new();
    private static readonly Dictionary<string, PendingConfirmation> Pending = new(StringComparer.Ordinal);
    private static readonly AsyncLocal<ReservedAttempt?> CurrentAttempt = new();
    private static readonly AsyncLocal<ApprovalTargetEvidence?> LastApprovalTargetEvidence = new();
    private static bool _enabled;
    private static Func<DateTimeOffset> _utcNow = static () => DateTimeOffset.UtcNow;

    public static Func<DateTimeOffset> UtcNow
    {
        get { lock (Gate) return _utcNow; }
        set
        {
            ArgumentNullException.ThrowIfNull(value);
            lock (Gate)
                _utcNow = value;
        }
    }

    /// <summary>Optional: PNG of the screen shown to an approver. Injected by the gateway (runs in-user).</summary>
    public static Func<string?>? CaptureScreenshot { get; set; }
    /// <summary>Optional: focused window/control captured before the approver opens their control.</summary>
    public static Func<ExecutionTargetSnapshot?>? CaptureExecutionTarget { get; set; }
    /// <summary>Optional: focus the captured target immediately before first authorized execution.
    /// Returns false when the original target is gone or cannot be focused.</summary>
    public static Func<ExecutionTargetSnapshot, bool>? RestoreExecutionTarget { get; set; }
    /// <summary>Optional: surface a pending action locally so the user can approve/deny on the host.</summary>
    public static Action<ConfirmationView>? LocalPrompt { get; set; }
    /// <summary>Optional: fired when a confirmation resolves (approved / denied / used).</summary>
    public static Action<ConfirmationView>? Resolved { get; set; }

    public static void Configure(bool enabled)
    {
        lock (Gate) { _enabled = enabled; Pending.Clear(); _utcNow = static () => DateTimeOffset.UtcNow; }
        CurrentAttempt.Value = null;
        LastApprovalTargetEvidence.Value = null;
    }

    public static ApprovalTargetEvidence? TakeApprovalTargetEvidence()
    {
        var result = LastApprovalTargetEvidence.Value;
        LastApprovalTargetEvidence.Value = null;
        return result;
    }

    /// <summary>
    /// Must run at the top of a gated tool, before any input is sent. When disabled it returns
    /// immediately. `fields` are the risk/selector fields the host must approve; `target`/`detail`
    /// are human-readable previews. A confirmation is valid only for the original tool and field set.
    /// </summary>
    public static void Guard(string tool, string? confirmationId, string summary, string? target, string? detail, params string?[] fields)
        => Guard(tool, confirmationId, summary, target, detail, control: null, fields);

    /// <summary>Control-aware gate: character/control hints can turn an otherwise benign field into
    /// a control-risk confirmation (for example, pressing a control-character Enter).</summary>
    public static void Guard(string tool, string? confirmationId, string summary, string? target, string? detail,
        RiskControlHint? control, params string?[] fields)
    {
        if (!IsEnabled) return; // frictionless mode (plain stdio MCP)
        var fingerprint = Fingerprint(tool, fields);
        if (!string.IsNullOrWhiteSpace(confirmationId))
        {
            var reservedId = confirmationId.Trim();
            Reserve(reservedId, fingerprint);
            EnsureExecutionTarget(reservedId);
            return;
        }
        // Non-risky actions do not send private content to the local prompt. Control-risk hints are
        // still non-content metadata and may be required at the dialog even without a risky selector.
        if (!RiskMatcher.IsRisky(control, fields)) return;
        var view = Hold(tool, summary, target, detail, fingerprint);
        AuditLog.RecordConfirmation("created", view.ConfirmationId, view.Caller, view.Tool);
        try { LocalPrompt?.Invoke(view); } catch { } // never let the local UI break the request flow
        throw new SafetyGateException(view);
    }

    /// <summary>Reports the authoritative outcome from the single process allowed to execute. Actions
    /// with observable side effects consume the one-use reservation; provable no-effect retries keep
    /// it bound until its original expiry time.</summary>
    public static void ReportEffect(ConfirmationEffect effect, string? reason = null)
    {
        var attempt = CurrentAttempt.Value;
        if (attempt is null || attempt.Reported) return;
        attempt.Reported = true;
        var id = attempt.Id;
        CurrentAttempt.Value = null;

        ConfirmationView? view = null; string? approver = null;
        string auditEvent;
        string? outcome = null; string? noEffectReason = null;
        bool notify = false;
        lock (Gate)
        {
            if (!Pending.TryGetValue(id, out var stored) || stored.Status != ConfirmationStatus.InProgress)
                return; // race/abort already resolved it; never disturb another action
            approver = stored.ApproverId;
            if (effect == ConfirmationEffect.NoEffect)
            {
                auditEvent = "attempt_failed";
                noEffectReason = NormalizeReason(reason);
                if (stored.ExpiresAt <= _utcNow())
                {
                    stored.Status = ConfirmationStatus.Expired;
                    notify = true;
                }
                else stored.Status = ConfirmationStatus.Approved;
                view = stored.ToView();
            }
            else
            {
                stored.Status = ConfirmationStatus.Used;
                view = stored.ToView();
                auditEvent = "executed";
                outcome = effect == ConfirmationEffect.Partial ? "partial" : "success";
                notify = true;
            }
        }
        if (view is null)
        {
            return;
        }
        if (!notify)
        {
            AuditLog.RecordConfirmation(auditEvent, view.ConfirmationId, view.Caller, view.Tool, approver, SourceOf(approver), null, noEffectReason);
            return;
        }
        Notify(view, auditEvent, approver, outcome, noEffectReason);
    }

    // --- resolution paths (used by the local approval UI and by tests) ---------------------------

    /// <summary>Local, trusted path: a human at the host approves/denies. Also updates the audit log
    /// and fires <see cref="Resolved"/>.</summary>
    public static ConfirmationView Approve(string confirmationId, string approverId)
        => Decide(confirmationId, approverId, approved: true);

    public static ConfirmationView Deny(string confirmationId, string approverId)
        => Decide(confirmationId, approverId, approved: false);

    /// <summary>Cancels a pending confirmation. Only the client that requested it, or a trusted
    /// local prompt/admin path, may cancel; this path never approves and never consumes the action.</summary>
    public static ConfirmationView Cancel(string confirmationId, string cancellerId)
    {
        if (string.IsNullOrWhiteSpace(confirmationId)) throw new SafetyApprovalException("confirmation id is required.");
        if (string.IsNullOrWhiteSpace(cancellerId)) throw new SafetyApprovalException("canceller is required.");

        ConfirmationView view;
        var expiredDuringCancel = false;
        lock (Gate)
        {
            if (!Pending.TryGetValue(confirmationId.Trim(), out var stored))
                throw new SafetyApprovalException("Unknown confirmation.");
            if ((stored.Status is ConfirmationStatus.Pending or ConfirmationStatus.Approved)
                && stored.ExpiresAt <= _utcNow())
            {
                stored.Status = ConfirmationStatus.Expired;
                view = stored.ToView();
                expiredDuringCancel = true;
            }
            else
            {
                if (stored.Status is not (ConfirmationStatus.Pending or ConfirmationStatus.Approved))
                    throw new SafetyApprovalException("Confirmation is already " + StatusName(stored.Status) + ".");
                if (!CanCancel(stored.CallerId, cancellerId))
                    throw new SafetyApprovalException("Only the requesting client, the local prompt, or an admin can cancel this confirmation.");
                stored.Status = ConfirmationStatus.Cancelled;
                view = stored.ToView();
            }
        }
        if (expiredDuringCancel)
        {
            Notify(view, "expired", cancellerId);
            throw new SafetyApprovalException("Confirmation expired.");
        }
        Notify(view, "cancelled", cancellerId);
        return view;
    }

    /// <summary>Local compatibility path for an already-open/current dialog. New UI uses
    /// <see cref="ConfirmationDialogTracker"/> so close/requery/refocus never clicks Yes/No by guess.</summary>
    public static bool TryLocalDecision(string confirmationId, bool approve)
    {
        try { Decide(confirmationId, SafetyCaller.LocalPromptName, approve); return true; }
        catch (SafetyApprovalException) { return false; }
    }

    public static IReadOnlyList<ConfirmationView> ListPending(string? callerId = null)
    {
        List<ConfirmationView> expired;
        ConfirmationView[] pending;
        lock (Gate)
        {
            expired = ExpireLocked();
            pending = Pending.Values
                .Where(item => item.Status == ConfirmationStatus.Pending)
                .Where(item => callerId is null || string.Equals(item.CallerId, callerId, StringComparison.Ordinal))
                .OrderBy(item => item.ExpiresAt)
                .Select(item => item.ToView())
                .ToArray();
        }
        foreach (var view in expired) Notify(view, "expired", "timeout");
        return pending;
    }

    // --- internals -------------------------------------------------------------------------------

    private enum ConfirmationStatus { Pending, Approved, Denied, InProgress, Used, Expired, Cancelled }

    private sealed class ReservedAttempt
    {
        public required string Id { get; init; }
        public bool Reported { get; set; }
    }

    private sealed class PendingConfirmation
    {
        public required string Id { get; init; }
        public required string Tool { get; init; }
        public required string Summary { get; init; }
        public string? Target { get; init; }
        public string? Detail { get; init; }
        public string? ScreenshotPath { get; init; }
        public ExecutionTargetSnapshot? ExecutionTarget { get; init; }
        public required string CallerId { get; init; }
        public string? RequestedBy { get; init; } // display label, NEVER the self-approval identity
        public required string Fingerprint { get; init; }
        public ConfirmationStatus Status { get; set; }
        public string? ApproverId { get; set; }
        public DateTimeOffset ExpiresAt { get; init; }

        public ConfirmationView ToView() => new()
        {
            ConfirmationId = Id, Tool = Tool, Summary = Summary, Target = Target, Detail = Detail,
            ScreenshotPath = ScreenshotPath, Caller = CallerId, RequestedBy = RequestedBy ?? CallerId,
            Status = StatusName(Status), ExpiresAt = ExpiresAt,
        };
    }

    private static void Reserve(string confirmationId, string fingerprint)
    {
        ConfirmationView? expiredView = null;
        ConfirmationView? usedView = null; string? usedBy = null;
        lock (Gate)
        {
            if (!Pending.TryGetValue(confirmationId, out var stored))
                throw new SafetyGateException("Unknown confirmation. Request the action again to get a new id.");
            if (stored.Status == ConfirmationStatus.Pending && stored.ExpiresAt <= _utcNow())
            {
                stored.Status = ConfirmationStatus.Expired;
                expiredView = stored.ToView();
            }
            else if (!string.Equals(stored.CallerId, SafetyCaller.Current, StringComparison.Ordinal))
                throw new SafetyGateException("This confirmation belongs to a different client.");
            else if (!string.Equals(stored.Fingerprint, fingerprint, StringComparison.Ordinal))
                throw new SafetyGateException("Confirmation does not match this tool call. Retry the same arguments.");
            else switch (stored.Status)
            {
                case ConfirmationStatus.Approved:
                    if (stored.ExpiresAt <= _utcNow())
                    {
                        stored.Status = ConfirmationStatus.Expired;
                        expiredView = stored.ToView();
                        break;
                    }
                    stored.Status = ConfirmationStatus.InProgress;
                    CurrentAttempt.Value = new ReservedAttempt { Id = stored.Id };
                    break;
                case ConfirmationStatus.InProgress:
                    // A concurrent/stale retry must not bypass focus, approval, or audit ordering.
                    stored.Status = ConfirmationStatus.Used;
                    usedView = stored.ToView(); usedBy = stored.ApproverId;
                    break;
                case ConfirmationStatus.Pending:
                    throw new SafetyGateException(stored.ToView(), "Still waiting for human approval.");
                case ConfirmationStatus.Denied:
                    throw new SafetyGateException("Confirmation was denied.");
                case ConfirmationStatus.Used:
                    throw new SafetyGateException("Confirmation was already used.");
                case ConfirmationStatus.Cancelled:
                    throw new SafetyGateException("Confirmation was cancelled.");
                default:
                    throw new SafetyGateException("Confirmation expired. Request the action again.");
            }
        }
        if (expiredView is not null)
        {
            Notify(expiredView, "expired", "timeout");
            throw new SafetyGateException("Confirmation expired. Request the action again.");
        }
        if (usedView is not null)
        {
            Notify(usedView, "executed", usedBy, "partial");
            throw new SafetyGateException("Confirmation was already used.");
        }
    }

    private static void EnsureExecutionTarget(string confirmationId)
    {
        ExecutionTargetSnapshot? expected;
        lock (Gate)
        {
            if (!Pending.TryGetValue(confirmationId, out var stored)) return;
            expected = stored.ExecutionTarget;
        }
        if (expected is null) return;

        ExecutionTargetSnapshot? before = null;
        var capture = CaptureExecutionTarget;
        if (capture is not null)
        {
            try { before = capture(); } catch { before = null; }
        }
        // Unknown when the current target could not be captured; otherwise whether focus had to move back.
        bool? restoreRequired = before is null ? null : !SameExecutionTarget(before, expected);

        bool restored;
        var restore = RestoreExecutionTarget;
        if (restore is null)
        {
            LastApprovalTargetEvidence.Value = new ApprovalTargetEvidence(false, before?.Pid, before?.Title);
            return;
        }
        try { restored = restore(expected); } catch { restored = false; }
        if (restored)
        {
            LastApprovalTargetEvidence.Value = new ApprovalTargetEvidence(restoreRequired, before?.Pid, before?.Title);
            return;
        }
        LastApprovalTargetEvidence.Value = new ApprovalTargetEvidence(false, before?.Pid, before?.Title);
        ReportEffect(ConfirmationEffect.NoEffect, "target_changed");
        throw new NoEffectException(
            "target_changed",
            "The original target window or focus could not be restored; the action was not run.",
            null,
            new
            {
                expectedPid = expected.Pid,
                expectedHandle = expected.Handle,
                expectedTitle = expected.Title,
                expectedFocus = expected.FocusName,
                targetRestored = false,
                foregroundAtApprove = before is null ? null : new { pid = before.Pid, title = before.Title },
            },
            null);
    }

    private static bool SameExecutionTarget(ExecutionTargetSnapshot current, ExecutionTargetSnapshot expected)
    {
        if (expected.Pid > 0 && current.Pid != expected.Pid) return false;
        if (expected.Handle != 0 && current.Handle != 0 && current.Handle != expected.Handle) return false;
        if (!string.IsNullOrWhiteSpace(expected.Title))
        {
            // Titles may change as the application content changes, so only compare when the
            // current window is still identifiable and does not obviously name a different target.
            var currentTitle = current.Title ?? "";
            var expectedTitle = expected.Title;
            if (!string.IsNullOrWhiteSpace(currentTitle)
                && !currentTitle.Contains(expectedTitle, StringComparison.OrdinalIgnoreCase)
                && !expectedTitle.Contains(currentTitle, StringComparison.OrdinalIgnoreCase))
                return false;
        }
        return true;
    }

    private static ConfirmationView Hold(string tool, string summary, string? target, string? detail, string fingerprint)
    {
        string? screenshot = null;
        var capture = CaptureScreenshot;
        if (capture is not null) { try { screenshot = capture(); } catch { screenshot = null; } }
        ExecutionTargetSnapshot? executionTarget = null;
        var captureExecutionTarget = CaptureExecutionTarget;
        if (captureExecutionTarget is not null) { try { executionTarget = captureExecutionTarget(); } catch { executionTarget = null; } }

        if (string.IsNullOrWhiteSpace(target) && executionTarget is not null)
        {
            var focus = string.IsNullOrWhiteSpace(executionTarget.FocusName) ? null : executionTarget.FocusName;
            target = string.IsNullOrWhiteSpace(executionTarget.Title)
                ? focus
                : focus is null ? executionTarget.Title : executionTarget.Title + " / " + focus;
        }

        var now = UtcNow();
        var pending = new PendingConfirmation
        {
            Id = Guid.NewGuid().ToString("N"),
            Tool = tool,
            Summary = summary,
            Target = Preview(target),
            Detail = Preview(detail),
            ScreenshotPath = screenshot,
            ExecutionTarget = executionTarget,
            CallerId = SafetyCaller.Current, // stable identity, used for the self-approval check
            RequestedBy = SafetyCaller.Requester, // display label
            Fingerprint = fingerprint,
            Status = ConfirmationStatus.Pending,
            ExpiresAt = now.Add(DefaultTtl),
        };
        List<ConfirmationView> expired;
        lock (Gate)
        {
            expired = ExpireLocked();
            Pending[pending.Id] = pending;
        }
        foreach (var view in expired) Notify(view, "expired", "timeout");
        return pending.ToView();
    }

    private static ConfirmationView Decide(string confirmationId, string approverId, bool approved)
    {
        if (string.IsNullOrWhiteSpace(confirmationId)) throw new SafetyApprovalException("confirmation id is required.");
        if (string.IsNullOrWhiteSpace(approverId)) throw new SafetyApprovalException("approver is required.");

        ConfirmationView view;
        string auditEvent, approver;
        bool throwExpired = false;
        lock (Gate)
        {
            if (!Pending.TryGetValue(confirmationId.Trim(), out var stored))
                throw new SafetyApprovalException("Unknown confirmation.");
            if (stored.Status == ConfirmationStatus.Pending && stored.ExpiresAt <= _utcNow())
            {
                stored.Status = ConfirmationStatus.Expired;
                view = stored.ToView(); auditEvent = "expired"; approver = approverId; throwExpired = true;
            }
            else if (stored.Status != ConfirmationStatus.Pending)
                throw new SafetyApprovalException("Confirmation is already " + StatusName(stored.Status) + ".");
            else if (string.Equals(stored.CallerId, approverId, StringComparison.Ordinal))
                throw new SafetyApprovalException("The client that requested this action cannot approve or deny it.");
            else
            {
                stored.Status = approved ? ConfirmationStatus.Approved : ConfirmationStatus.Denied;
                stored.ApproverId = approverId;
                view = stored.ToView(); auditEvent = approved ? "approved" : "denied"; approver = approverId;
            }
        }
        Notify(view, auditEvent, approver);
        if (throwExpired) throw new SafetyApprovalException("Confirmation expired.");
        return view;
    }

    private static void Notify(ConfirmationView view, string auditEvent, string? approver, string? outcome = null, string? reason = null)
    {
        AuditLog.RecordConfirmation(auditEvent, view.ConfirmationId, view.Caller, view.Tool, approver, SourceOf(approver), outcome, reason);
        ConfirmationDialogTracker.RequestClose(view.ConfirmationId);
        try { Resolved?.Invoke(view); } catch { }
    }

    private static List<ConfirmationView> ExpireLocked()
    {
        var now = _utcNow();
        var expired = new List<ConfirmationView>();
        foreach (var item in Pending.Values)
            if (item.Status == ConfirmationStatus.Pending && item.ExpiresAt <= now)
            {
                item.Status = ConfirmationStatus.Expired;
                expired.Add(item.ToView());
            }
        return expired;
    }

    /// <summary>Requester can cancel its own request; the local prompt and admin can cancel any request.</summary>
    private static bool CanCancel(string callerId, string cancellerId)
        => string.Equals(callerId, cancellerId, StringComparison.Ordinal)
           || string.Equals(cancellerId, SafetyCaller.AdminName, StringComparison.Ordinal)
           || string.Equals(cancellerId, SafetyCaller.LocalPromptName, StringComparison.Ordinal);

    // Who resolved the confirmation: the local prompt, a remote approver, or nobody (timeout).
    private static string? SourceOf(string? approver)
    {
        if (string.Equals(approver, SafetyCaller.LocalPromptName, StringComparison.Ordinal)) return "local";
        if (string.IsNullOrWhiteSpace(approver) || string.Equals(approver, "timeout", StringComparison.Ordinal)) return null;
        return "remote";
    }

    private static string NormalizeReason(string? reason)
    {
        if (string.IsNullOrWhiteSpace(reason)) return "no_effect";
        var trimmed = reason.Trim();
        return trimmed.Length <= 40 ? trimmed : trimmed[..40];
    }

    private static string StatusName(ConfirmationStatus status) =>
        status == ConfirmationStatus.InProgress ? "in progress" : status.ToString().ToLowerInvariant();

    private static string Fingerprint(string tool, string?[] fields)
    {
        // Each field is kept as given and prefixed with its length, so whitespace, newlines and where a field
        // ends all count: an approval holds only for the exact fields it was given.
        var normalized = string.Join('\n', fields.Select(static field => (field ?? "").Length + ":" + field));
        return tool + "\n" + normalized;
    }

    private static string? Preview(string? value)
    {
        if (string.IsNullOrEmpty(value)) return value;
        var trimmed = value.Trim();
        return trimmed.Length <= PreviewLength ? trimmed : trimmed[..PreviewLength] + "…";
    }
}

/// <summary>The gated action's status. Returned to the caller in place of approving alone.</summary>
public sealed class ConfirmationView
{
    public required string ConfirmationId { get; init; }
    public required string Tool { get; init; }
    public required string Summary { get; init; }
    public string? Target { get; init; }
    public string? Detail { get; init; }
    public string? ScreenshotPath { get; init; }
    public required string Caller { get; init; }          // requester identity
    public string RequestedBy { get; init; } = "";        // friendly requester name
    public required string Status { get; init; }
    public DateTimeOffset ExpiresAt { get; init; }
}

/// <summary>Thrown by a gated tool to signal "held for approval" — transports map it to MCP content.</summary>
public sealed class SafetyGateException : Exception
{
    public SafetyGateException(ConfirmationView pending, string? message = null)
        : base(message ?? PendingMessage(pending))
    {
        ConfirmationId = pending.ConfirmationId;
        Payload = PridavioJson.Serialize(new
        {
            ok = false, requiresConfirmation = true,
            confirmationId = pending.ConfirmationId, expiresAt = pending.ExpiresAt,
            tool = pending.Tool, summary = pending.Summary, target = pending.Target, detail = pending.Detail,
            caller = pending.Caller, requestedBy = pending.RequestedBy, message = Message,
        });
    }

    public SafetyGateException(string message) : base(message)
    {
        Payload = PridavioJson.Serialize(new { ok = false, requiresConfirmation = false, message });
    }

    public string? ConfirmationId { get; }
    public string Payload { get; }

    private static string PendingMessage(ConfirmationView pending) =>
        $"Action '{pending.Tool}' is held until a human approves confirmation {pending.ConfirmationId}. " +
        "Retry the same tool with confirmationId after approval. The client that requested it cannot approve itself. " +
        pending.Summary;
}

public sealed class SafetyApprovalException : Exception
{
    public SafetyApprovalException(string message) : base(message) { }
}
