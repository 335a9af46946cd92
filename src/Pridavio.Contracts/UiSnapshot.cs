namespace Pridavio.Contracts;

/// <summary>
/// One observation of the foreground window: who it is, what its focused
/// element is, and cheap hashes of its tree, sibling windows and pixels.
///
/// <see cref="PixelHash"/> and <see cref="PageHash"/> are evidence when their
/// tools supply them; their absence means "not observed", not "nothing
/// changed" — see ActionVerification.Compare.
/// </summary>
public sealed record UiSnapshot(
    int Pid,
    string Title,
    string FocusedName,
    string FocusedType,
    string Value,
    string TreeHash,
    string? TargetTreeHash = null,
    string? PixelHash = null,
    string? PageHash = null,
    string? WindowListHash = null,
    string? FocusedSubrole = null,
    bool IsDefaultButton = false,
    bool InAlertDialog = false,
    string? AncestryRoles = null,
    bool IsModal = false,
    bool IsCancelButton = false);
