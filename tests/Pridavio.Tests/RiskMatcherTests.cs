/*
 * Tests the static RiskMatcher's word and control-hint checks and how its lexicon is loaded. The
 * installed lexicon is process-wide, so the constructor and Dispose both reinstall the default
 * one.
 */
using Pridavio.Contracts;

namespace Pridavio.Tests;

public sealed class RiskMatcherTests : IDisposable
{
    public RiskMatcherTests() => InstallDefault();

    public void Dispose() => InstallDefault();

    private static void InstallDefault() =>
        RiskMatcher.Install(RiskLexicon.FromTerms(RiskMatcher.DefaultSource, RiskMatcher.DefaultTerms));

    [Fact]
    public void BuiltInWordsMatchWholeWordsAndScriptPhrases()
    {
        // IsRisky is true if any label matches; submit-order matches across its hyphen, a
        // zero-width space inside Delete is ignored, and a Hangul phrase matches without spaces,
        // but payday and ordering don't.
        Assert.True(RiskMatcher.IsRisky("Cancel", "Place Order"));
        Assert.True(RiskMatcher.ContainsRisk("submit-order"));
        Assert.True(RiskMatcher.ContainsRisk("지금결제하기"));
        Assert.True(RiskMatcher.ContainsRisk("De\u200Blete"));
        Assert.False(RiskMatcher.IsRisky("payday", "ordering", " "));
    }

    [Fact]
    public void ControlStructureIsRiskyWhateverItsWords()
    {
        // Structure alone can make a control risky: a destructive subrole, an alert's default
        // button, or a submitting button in a form with a password or payment hint; a cancel
        // button, type=button or a null hint leave only the words.
        Assert.True(RiskMatcher.IsRisky(new RiskControlHint(Subrole: "AXDestructiveButton"), "OK"));
        Assert.True(RiskMatcher.IsRisky(new RiskControlHint(ControlType: "button", InAlertDialog: true, IsDefaultButton: true), "Continue"));
        Assert.False(RiskMatcher.IsRisky(new RiskControlHint(ControlType: "button", InAlertDialog: true), "Help"));
        Assert.False(RiskMatcher.IsRisky(new RiskControlHint(ControlType: "button", InAlertDialog: true, IsCancelButton: true), "Continue"));
        Assert.True(RiskMatcher.IsRisky(new RiskControlHint(HtmlTag: "button", FormHasPassword: true), "Continue"));
        Assert.True(RiskMatcher.IsRisky(new RiskControlHint(HtmlTag: "input", HtmlType: "submit", FormHasPaymentHint: true), "Continue"));
        Assert.False(RiskMatcher.IsRisky(new RiskControlHint(HtmlTag: "button", HtmlType: "button", FormHasPassword: true), "Continue"));
        Assert.False(RiskMatcher.IsRisky((RiskControlHint?)null, "Continue"));
    }

    [Fact]
    public void WordsLoadFromFileVariableOrProfileAndFallBackToTheDefault()
    {
        var log = new StringWriter();
        // Load takes a variable lookup, a log writer and a file reader, so each source is tried
        // without the real environment or disk.
        RiskLexicon Load(string name, string value, Func<string, string>? read = null) =>
            RiskMatcher.Load(variable => variable == name ? value : null, log, read);

        // The file loses its BOM, # comments, blank lines and a repeat differing only in case and
        // spacing; matching crosses a hyphen but not an extra word.
        var file = Load(RiskMatcher.WordsFileEnvironmentVariable, "words.txt",
            _ => "\uFEFFwire transfer # bank\r\nWire  Transfer\n\n# note\nrefund\n");
        Assert.Equal("file", file.Source);
        Assert.Equal(["wire transfer", "refund"], file.Terms);
        Assert.True(file.ContainsRisk("Wire-Transfer now"));
        Assert.False(file.ContainsRisk("wire the transfer"));
        Assert.Equal("default", Load(RiskMatcher.WordsFileEnvironmentVariable, "empty.txt", _ => "# none\n").Source);
        Assert.Equal("default", Load(RiskMatcher.WordsFileEnvironmentVariable, "gone.txt", _ => throw new IOException()).Source);

        // List items are trimmed, empty ones dropped and case-insensitive duplicates removed; the
        // profile name is trimmed and lowercased, and unusable input falls back to default.
        var csv = Load(RiskMatcher.WordsEnvironmentVariable, " wire, refund,,WIRE ");
        Assert.Equal("env", csv.Source);
        Assert.Equal(["wire", "refund"], csv.Terms);
        Assert.Equal("default", Load(RiskMatcher.WordsEnvironmentVariable, " , ").Source);
        Assert.Equal("profile:payment", Load(RiskMatcher.ProfileEnvironmentVariable, " Payment ").Source);
        Assert.Equal("default", Load(RiskMatcher.ProfileEnvironmentVariable, "shopping").Source);
        // Each fallback logs one warning line whose text between the first ": " and ";" names the
        // variable and the cause.
        Assert.Equal(
            ["PRIDAVIO_RISK_WORDS_FILE is empty", "PRIDAVIO_RISK_WORDS_FILE could not be read", "PRIDAVIO_RISK_WORDS is empty", "PRIDAVIO_RISK_PROFILE is not recognized"],
            log.ToString().Split('\n').Where(line => line.Contains("warning")).Select(line => line.Split(": ")[1].Split(';')[0]));

        Environment.SetEnvironmentVariable(RiskMatcher.WordsEnvironmentVariable, "wire transfer");
        try
        {
            // ConfigureFromEnvironment reads the real variable and replaces the default lexicon,
            // so Delete stops matching until Dispose reinstalls it.
            RiskMatcher.ConfigureFromEnvironment();
            Assert.True(RiskMatcher.IsRisky("Wire transfer"));
            Assert.False(RiskMatcher.IsRisky("Delete"));
        }
        finally
        {
            Environment.SetEnvironmentVariable(RiskMatcher.WordsEnvironmentVariable, null);
        }
    }
}
