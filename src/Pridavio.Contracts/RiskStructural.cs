using System;

namespace Pridavio.Contracts;

/// <summary>
/// Structural destructive-intent signal. Returns true when the structural
/// shape of a control alone reads as a user-initiated destructive action.
/// </summary>
public static class RiskStructural
{
    public static bool Matches(RiskControlHint? hint)
    {
        if (hint == null)
        {
            return false;
        }

        // Unambiguous platform / semantic markers.
        if (Has(hint.Subrole, "destructive") ||
            Has(hint.Subrole, "AXDestructive") ||
            Has(hint.AriaRole, "destructive"))
        {
            return true;
        }

        // Window-close / discard chrome.
        if (Has(hint.Subrole, "AXCloseButton") || Has(hint.Subrole, "AXDeleteButton"))
        {
            return true;
        }

        if (hint.InAlertDialog && IsButton(hint) && hint.IsDefaultButton && !hint.IsCancelButton)
        {
            return true;
        }

        // The platform default ("accepting") button in an alert dialog is
        // almost always the proceed-after alert action.
        if (hint.IsDefaultButton && hint.InAlertDialog)
        {
            return true;
        }

        // A submit while the enclosing form collects credentials or payment --
        // account deletion / wallet revoke-confirm shapes.
        if (IsSubmitControl(hint) && (hint.FormHasPassword || hint.FormHasPaymentHint))
        {
            return true;
        }

        return false;
    }

    private static bool IsButton(RiskControlHint hint)
    {
        if (Has(hint.ControlType, "button") || Has(hint.ControlType, "AXButton"))
        {
            return true;
        }

        if (Has(hint.LocalizedControlType, "button"))
        {
            return true;
        }

        if (Has(hint.AriaRole, "button"))
        {
            return true;
        }

        if (Has(hint.HtmlTag, "button"))
        {
            return true;
        }

        return false;
    }

    private static bool IsSubmitControl(RiskControlHint hint)
    {
        // An explicit submit type counts.
        if (Has(hint.HtmlType, "submit"))
        {
            return true;
        }

        // So does a <button> with no type given.
        if (Has(hint.HtmlTag, "button") && string.IsNullOrWhiteSpace(hint.HtmlType))
        {
            return true;
        }

        return Has(hint.AriaRole, "button") &&
               hint.FormHasPassword &&
               (Has(hint.HtmlType, "submit") || hint.FormHasPaymentHint);
    }

    private static bool Has(string? value, string token)
    {
        return !string.IsNullOrWhiteSpace(value) &&
               value.Contains(token, StringComparison.OrdinalIgnoreCase);
    }
}
