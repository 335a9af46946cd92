/*
 * Drives the static SafetyGate through held, approved, denied, cancelled, expired and executed
 * confirmations, and the audit log it writes. Reset runs before and after each test to enable the
 * gate, clear the prompt, target and dialog hooks and turn auditing off. Hold expects a guarded
 * call under a caller scope to be held; Retry repeats it with a confirmation id, and the action
 * text must match the held one exactly.
 */
using System.Text.Json.Nodes;
using Pridavio.Contracts;

namespace Pridavio.Tests;

public sealed class SafetyGateTests : IDisposable
{
    private const string Tool = "mouse_click";

    public SafetyGateTests() => Reset();

    public void Dispose() => Reset();

    private static void Reset()
    {
        SafetyGate.Configure(true);
        SafetyGate.LocalPrompt = null;
        SafetyGate.CaptureExecutionTarget = null;
        SafetyGate.RestoreExecutionTarget = null;
        ConfirmationDialogTracker.CloseRequested = null;
        AuditLog.Configure(null);
    }

    private static SafetyGateException Hold(string caller, string field)
    {
        using var scope = SafetyCaller.Use(caller);
        return Assert.Throws<SafetyGateException>(() => SafetyGate.Guard(Tool, null, "Click it", "Shop", null, field));
    }

    private static void Retry(string caller, string? confirmationId, string field)
    {
        using var scope = SafetyCaller.Use(caller);
        SafetyGate.Guard(Tool, confirmationId, "Click it", "Shop", null, field);
    }

    [Fact]
    public void HeldActionRunsOnceAfterAnotherCallerApproves()
    {
        ConfirmationView? prompted = null;
        SafetyGate.LocalPrompt = view => prompted = view;
        var closed = new List<string>();
        ConfirmationDialogTracker.CloseRequested = closed.Add;
        // Holding shows the prompt and lists the id as pending for the requester; a retry before
        // approval is still waiting, and the requester cannot approve its own request.
        var held = Hold("agent", "Buy now");
        var id = held.ConfirmationId!;
        var payload = JsonNode.Parse(held.Payload)!;
        Assert.True(payload["requiresConfirmation"]!.GetValue<bool>());
        Assert.Equal(id, payload["confirmationId"]!.GetValue<string>());
        Assert.Equal(id, prompted!.ConfirmationId);
        Assert.Equal(id, Assert.Single(SafetyGate.ListPending("agent")).ConfirmationId);
        Assert.Contains("still waiting", Assert.Throws<SafetyGateException>(() => Retry("agent", id, "Buy now")).Message, StringComparison.OrdinalIgnoreCase);
        Assert.Throws<SafetyApprovalException>(() => SafetyGate.Approve(id, "agent"));

        // Another caller's approval closes that id's dialog; then only the same caller with the
        // exact text may run it, and a trailing newline is a mismatch.
        SafetyGate.Approve(id, "reviewer");
        Assert.True(SafetyGate.IsApproved(id));
        Assert.Equal([id], closed);
        Assert.Contains("different client", Assert.Throws<SafetyGateException>(() => Retry("other", id, "Buy now")).Message);
        Assert.Contains("does not match", Assert.Throws<SafetyGateException>(() => Retry("agent", id, "Buy ten")).Message);
        Assert.Contains("does not match", Assert.Throws<SafetyGateException>(() => Retry("agent", id, "Buy now\n")).Message);
        Retry("agent", id, "Buy now");
        // NoEffect keeps the approval for another try, while Success consumes it, so a later retry
        // is refused as already used.
        SafetyGate.ReportEffect(ConfirmationEffect.NoEffect, "missed");
        Assert.True(SafetyGate.IsApproved(id));
        Retry("agent", id, "Buy now");
        SafetyGate.ReportEffect(ConfirmationEffect.Success);
        Assert.False(SafetyGate.IsApproved(id));
        Assert.Contains("already used", Assert.Throws<SafetyGateException>(() => Retry("agent", id, "Buy now")).Message);
    }

    [Fact]
    public void DeniedCancelledAndExpiredConfirmationsNeverRun()
    {
        var denied = Hold("agent", "Delete file").ConfirmationId!;
        SafetyGate.Deny(denied, "reviewer");
        Assert.Contains("denied", Assert.Throws<SafetyGateException>(() => Retry("agent", denied, "Delete file")).Message);

        var cancelled = Hold("agent", "Delete file").ConfirmationId!;
        // Cancelling is allowed only for the requester or the admin name, and only once.
        Assert.Throws<SafetyApprovalException>(() => SafetyGate.Cancel(cancelled, "reviewer"));
        Assert.Equal("cancelled", SafetyGate.Cancel(cancelled, "agent").Status);
        Assert.Equal("cancelled", SafetyGate.Cancel(Hold("agent", "Delete file").ConfirmationId!, SafetyCaller.AdminName).Status);
        Assert.Throws<SafetyApprovalException>(() => SafetyGate.Cancel(cancelled, "agent"));

        var expiring = Hold("agent", "Delete file").ConfirmationId!;
        // Moving the clock forward by the default TTL expires the request, so it leaves the list
        // and a local decision fails; UtcNow stays moved for the rest of the test.
        var later = DateTimeOffset.UtcNow + SafetyGate.DefaultTtl;
        SafetyGate.UtcNow = () => later;
        Assert.Empty(SafetyGate.ListPending());
        Assert.False(SafetyGate.TryLocalDecision(expiring, approve: true));

        var local = Hold("agent", "Delete file").ConfirmationId!;
        Assert.True(SafetyGate.TryLocalDecision(local, approve: true));
        Assert.True(SafetyGate.IsApproved(local));

        // An action with no risky words runs unconfirmed, and with the gate off a risky one does
        // too, while the earlier approval no longer reports as approved.
        Retry("agent", null, "Scroll down");
        SafetyGate.Configure(false);
        Retry("agent", null, "Delete file");
        Assert.False(SafetyGate.IsApproved(local));
    }

    [Fact]
    public void ApprovedActionDoesNotRunWhenItsTargetCannotBeRestored()
    {
        var current = new ExecutionTargetSnapshot(42, 7, "Shop - Browser", "Buy");
        var restores = false;
        // The target is captured before approval, here pid 42, and at run time
        // RestoreExecutionTarget must bring it back.
        SafetyGate.CaptureExecutionTarget = () => current;
        SafetyGate.RestoreExecutionTarget = expected => expected.Pid == 42 && restores;
        var id = Hold("agent", "Buy now").ConfirmationId!;
        SafetyGate.Approve(id, "reviewer");

        current = new ExecutionTargetSnapshot(99, 8, "Mail", null);
        // A failed restore blocks the run with target_changed and the expected pid; the evidence
        // holds the foreground seen at retry and the approval survives.
        var notRun = Assert.Throws<NoEffectException>(() => Retry("agent", id, "Buy now"));
        Assert.Equal("target_changed", notRun.Reason);
        Assert.Equal(42, JsonNode.Parse(notRun.Payload)!["details"]!["expectedPid"]!.GetValue<int>());
        Assert.Equal(new ApprovalTargetEvidence(false, 99, "Mail"), SafetyGate.TakeApprovalTargetEvidence());
        Assert.True(SafetyGate.IsApproved(id));

        restores = true;
        Retry("agent", id, "Buy now");
        Assert.Equal(new ApprovalTargetEvidence(true, 99, "Mail"), SafetyGate.TakeApprovalTargetEvidence());
        SafetyGate.ReportEffect(ConfirmationEffect.Success);
        Assert.False(SafetyGate.IsApproved(id));
    }

    [Fact]
    public void AuditLogRecordsTheGateEventsOnceConfigured()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory("pridavio-audit-").FullName, "logs", "audit.jsonl");
        // Nothing is written before AuditLog.Configure, even for an approval.
        SafetyGate.Approve(Hold("agent", "Buy now").ConfirmationId!, "reviewer");
        Assert.False(File.Exists(path));

        AuditLog.Configure(path);
        var held = Hold("agent", "Buy now");
        SafetyGate.TryLocalDecision(held.ConfirmationId!, approve: true);
        Retry("agent", held.ConfirmationId, "Buy now");
        SafetyGate.ReportEffect(ConfirmationEffect.Partial);
        SafetyGate.Approve(Hold("agent", "Send").ConfirmationId!, "reviewer");
        var events = File.ReadAllLines(path).Select(line => JsonNode.Parse(line)!)
            .Select(entry => $"{entry["event"]}/{entry["source"]}/{entry["outcome"]}");
        // A local decision is logged as local and Approve as remote, and the execution carries its
        // approval's source and the reported effect.
        Assert.Equal(["created//", "approved/local/", "executed/local/partial", "created//", "approved/remote/"], events);

        // A confirmation request classifies as pending, ok false or a failed MCP call as error,
        // and anything else as ok.
        Assert.Equal("pending", AuditLog.Classify(held.Payload, mcpIsError: false));
        Assert.Equal("error", AuditLog.Classify(new SettingRequiredException("s", "m", "h").Payload, mcpIsError: false));
        Assert.Equal("error", AuditLog.Classify("{\"ok\":true}", mcpIsError: true));
        Assert.Equal("ok", AuditLog.Classify("{\"ok\":true}", mcpIsError: false));
    }
}
