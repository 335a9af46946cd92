namespace Pridavio.Contracts;

/// <summary>
/// Bridge-agnostic structural description of one UI control -- everything the
/// risk tables need, nothing platform-specific. A native accessibility bridge
/// and a browser automation layer can both fill it, and a single struct and a
/// single match function back both, so they cannot drift. The booleans
/// default to false.
/// </summary>
public sealed record RiskControlHint(
    string? ControlType = null,
    string? LocalizedControlType = null,
    string? Subrole = null,
    string? AriaRole = null,
    string? HtmlTag = null,
    string? HtmlType = null,
    bool FormHasPassword = false,
    bool FormHasPaymentHint = false,
    bool IsDefaultButton = false,
    bool InAlertDialog = false,
    bool IsCancelButton = false);
