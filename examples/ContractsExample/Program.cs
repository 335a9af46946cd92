// A desktop server's use of Pridavio.Contracts: a risky click asked for by one client is held
// until another approves it, then runs once, and every step lands in the audit log.
using Pridavio.Contracts;

var auditPath = Path.Combine(Path.GetTempPath(), $"pridavio-example-{Guid.NewGuid():N}.jsonl");
AuditLog.Configure(auditPath);
SafetyGate.Configure(true);

void Click(string? confirmationId)
{
    using var client = SafetyCaller.Use("mcp-client");
    SafetyGate.Guard("mouse_click", confirmationId, "Click the Place Order button", "Shop", null, "Place Order");
    Console.WriteLine("clicked Place Order");
    SafetyGate.ReportEffect(ConfirmationEffect.Success);
}

string confirmationId;
try
{
    Click(null);
    return 1;
}
catch (SafetyGateException held)
{
    Console.WriteLine("held: " + held.Payload);
    confirmationId = held.ConfirmationId!;
}

SafetyGate.Approve(confirmationId, "reviewer");
Click(confirmationId);

foreach (var line in File.ReadLines(auditPath))
{
    Console.WriteLine("audit: " + line);
}
File.Delete(auditPath);
return 0;
