/*
 * Calls the static policy helpers directly, without starting the agent: whether confirmation is
 * on, who the caller and requester are, which text-entry channel is tried, how an action's effect
 * is judged, when tools wait for readiness, what platform info reports and which tools are
 * read-only. Tests that swap a static provider or environment variable restore it in a finally
 * block, because that state outlives the test.
 */
using System.Text.Json.Nodes;
using Pridavio.Contracts;

namespace Pridavio.Tests;

public sealed class PolicyTests
{
    [Fact]
    public void SafetyPolicyFollowsHttpModeUnlessTurnedOnOrOff()
    {
        // With no setting the result follows httpMode; Yes enables it whatever its case, a padded
        // off disables it even in HTTP mode, and an unrecognized value like maybe still yields
        // enabled in HTTP mode.
        Assert.True(SafetyPolicy.IsEnabled(httpMode: true, null));
        Assert.False(SafetyPolicy.IsEnabled(httpMode: false, " "));
        Assert.True(SafetyPolicy.IsEnabled(httpMode: false, "Yes"));
        Assert.False(SafetyPolicy.IsEnabled(httpMode: true, " off "));
        Assert.True(SafetyPolicy.IsEnabled(httpMode: true, "maybe"));

        var setting = new SettingRequiredException("PRIDAVIO_REQUIRE_CONFIRM", "확인 설정이 필요합니다", "Set it to 1");
        var payload = JsonNode.Parse(setting.Payload)!;
        Assert.False(payload["ok"]!.GetValue<bool>());
        Assert.Equal("PRIDAVIO_REQUIRE_CONFIRM", payload["error"]!["setting"]!.GetValue<string>());
        Assert.Contains("\"message\":\"확인 설정이 필요합니다\"", setting.Payload);
    }

    [Fact]
    public void SafetyCallerScopesNestRestoreAndFallBack()
    {
        Assert.Equal(SafetyCaller.StdioName, SafetyCaller.Current);
        // Current resolves the innermost Use scope first, then RequestCaller, then the stdio name;
        // disposing a scope restores the one around it.
        SafetyCaller.RequestCaller = () => "http-client";
        try
        {
            using (SafetyCaller.Use("outer"))
            {
                using (SafetyCaller.Use("inner"))
                {
                    Assert.Equal("inner", SafetyCaller.Current);
                }
                Assert.Equal("outer", SafetyCaller.Current);
            }
            Assert.Equal("http-client", SafetyCaller.Current);
        }
        finally
        {
            SafetyCaller.RequestCaller = null;
        }

        // Requester is sanitized on entry: the newline, right-to-left override and tab go, spaces
        // collapse and the ends are trimmed.
        using (SafetyCaller.UseRequester(" Planner\n\u202E Tool\t"))
        {
            Assert.Equal("Planner Tool", SafetyCaller.Requester);
        }
        Assert.Null(SafetyCaller.Requester);
        // Longer names are cut to MaxRequesterLength, and one made only of invisible characters,
        // here a zero-width space and a newline, becomes null.
        Assert.Equal(SafetyCaller.MaxRequesterLength, SafetyCaller.SanitizeRequester(new string('x', 100))!.Length);
        Assert.Null(SafetyCaller.SanitizeRequester("\u200B\n"));
    }

    [Fact]
    public void TextEntryPolicyChoosesAChannelAndItsFallbacks()
    {
        // Korean text into a writable non-browser field gets set_value when the field is empty and
        // paste without fieldEmpty; replace picks keys in a browser or editor and set_value
        // elsewhere; an explicit method is trimmed, case-insensitive and kept even for an
        // unwritable field.
        Assert.Equal("set_value", TextEntryPolicy.Choose(null, writable: true, browserOrEditor: false, korean: true, fieldEmpty: true));
        Assert.Equal("paste", TextEntryPolicy.Choose("auto", writable: true, browserOrEditor: false, korean: true));
        Assert.Equal("keys", TextEntryPolicy.Choose(null, writable: true, browserOrEditor: true, korean: false, replace: true));
        Assert.Equal("set_value", TextEntryPolicy.Choose(null, writable: true, browserOrEditor: false, korean: false, replace: true));
        Assert.Equal("keys", TextEntryPolicy.Choose(null, writable: true, browserOrEditor: false, korean: false));
        Assert.Equal("paste", TextEntryPolicy.Choose(" PASTE ", writable: false, browserOrEditor: false, korean: false));

        // Only an unrequested channel falls back; Attempts lists the chosen channel then its
        // fallbacks, skipping keys for Korean text.
        Assert.Equal("paste", TextEntryPolicy.Fallback(null, "keys"));
        Assert.Null(TextEntryPolicy.Fallback("keys", "keys"));
        Assert.Equal(["set_value", "paste"], TextEntryPolicy.Attempts(null, "set_value", korean: true));
        Assert.Equal(["set_value", "keys", "paste"], TextEntryPolicy.Attempts(null, "set_value", korean: false));
        Assert.Equal(["keys", "paste"], TextEntryPolicy.Attempts(null, "keys", korean: false));
        Assert.Equal(["keys"], TextEntryPolicy.Attempts("keys", "keys", korean: false));

        TextEntryPolicy.RequireMethod(null);
        // An unknown method throws with the allowed names in a fixed order, also written into the
        // payload, and Choose runs the same check.
        var refused = Assert.Throws<InvalidArgumentException>(() => TextEntryPolicy.RequireMethod("type"));
        Assert.Equal(["auto", "set_value", "keys", "paste"], refused.Allowed);
        Assert.Contains("\"allowed\":[\"auto\",\"set_value\",\"keys\",\"paste\"]", refused.Payload);
        Assert.Throws<InvalidArgumentException>(() => TextEntryPolicy.Choose("type", writable: true, browserOrEditor: false, korean: false));
    }

    [Fact]
    public void ActionVerificationTellsChangedNoneAndUnknown()
    {
        var before = new UiSnapshot(10, "Editor", "Body", "Edit", "a", "tree", PixelHash: "p1");
        // Identical snapshots give effect none with nothing observable, reported as
        // no_observable_effect; without a pixel hash on before, the same comparison becomes
        // unknown.
        var none = ActionVerification.Compare(before, before);
        Assert.Equal(("none", false), (none.Effect, none.Observable));
        Assert.Equal("no_observable_effect", none.Block()["warning"]);
        Assert.Equal("unknown", ActionVerification.Compare(before with { PixelHash = null }, before).Effect);

        var typed = ActionVerification.Compare(before, before with { Value = "ab" });
        Assert.Equal(("changed", true), (typed.Effect, typed.ValueChanged));
        Assert.Null(typed.Block(new ApprovalTargetEvidence(null, null, null))["foregroundAtApprove"]);

        // A new Pid and Title mean the foreground moved: the block flags it, names the new window
        // in the warning, copies the evidence's restored flag and reports the approve-time pid 10.
        var moved = ActionVerification.Compare(before, before with { Pid = 20, Title = "Mail" })
            .Block(new ApprovalTargetEvidence(true, 10, "Editor"));
        Assert.Equal(true, moved["foregroundChanged"]);
        Assert.StartsWith("foreground_changed: keyboard input now goes to pid=20 \"Mail\"", (string)moved["warning"]!);
        Assert.Equal(true, moved["targetRestored"]);
        Assert.Contains("pid = 10", moved["foregroundAtApprove"]!.ToString());
    }

    [Fact]
    public void ReadyGateBlocksToolsUntilReady()
    {
        // checks counts provider calls: the blocked tool and the trimmed, case-insensitive
        // mouse_click, which passes while not ready, cost one call, and only after InvalidateCache
        // does CurrentStatus call again.
        var checks = 0;
        ReadyGate.StatusProvider = () => { checks++; return new PermissionStatus(false, true, false, false); };
        ReadyGate.InvalidateCache();
        try
        {
            var blocked = Assert.Throws<PermissionRequiredException>(() => ReadyGate.EnsureAllowed("vision_capture"));
            Assert.Contains("Ready=false (SR=false, ChromeAutomation=false)", blocked.Message);
            Assert.Equal("ready", JsonNode.Parse(blocked.Payload)!["permission"]!.GetValue<string>());
            ReadyGate.EnsureAllowed(" Mouse_Click ");
            Assert.Equal(1, checks);
            ReadyGate.InvalidateCache();
            ReadyGate.CurrentStatus();
            Assert.Equal(2, checks);

            // With the provider cleared, vision_capture passes though no InvalidateCache came
            // after the not-ready status.
            ReadyGate.StatusProvider = null;
            ReadyGate.EnsureAllowed("vision_capture");
        }
        finally
        {
            ReadyGate.StatusProvider = null;
            ReadyGate.InvalidateCache();
        }
    }

    [Fact]
    public void PlatformInfoReportsOsDefaultsHumanActivityAndTheLastUpdateCheck()
    {
        var data = Directory.CreateTempSubdirectory("pridavio-data-").FullName;
        var logs = Directory.CreateDirectory(Path.Combine(data, "Pridavio", "logs")).FullName;
        // The last update check is read from Pridavio/logs under XDG_DATA_HOME, so the variable is
        // pointed at a temp folder; its error object passes through as JSON.
        File.WriteAllText(Path.Combine(logs, "last-update-check.json"), """{"at":"2026-12-01T00:00:00Z","result":"up_to_date","error":{"code":1}}""");
        var previous = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
        static JsonNode Info(string os) => JsonNode.Parse(PridavioJson.Serialize(PlatformIdentity.CreateInfo(os, 0, PlatformIdentity.MacToolFamilies)))!;
        try
        {
            // Input one second ago counts as human activity, with its age checked between 1000 and
            // 4000 ms for slow runs; input a minute ago does not count.
            HumanActivityGate.LastInputProvider = () => DateTimeOffset.UtcNow.AddSeconds(-1);
            var mac = Info("macos");
            Assert.Equal("macos Cmd AX 1", $"{mac["os"]} {mac["modifierKey"]} {mac["accessibilityApi"]} {mac["displayScale"]}");
            Assert.Equal(PlatformIdentity.Version, mac["version"]!.GetValue<string>());
            Assert.True(mac["humanActivity"]!["humanActive"]!.GetValue<bool>());
            Assert.InRange(mac["humanActivity"]!["lastHumanInputAgoMs"]!.GetValue<long>(), 1000, 4000);
            Assert.Equal("2026-12-01T00:00:00Z up_to_date {\"code\":1}",
                $"{mac["lastUpdateCheck"]!["at"]} {mac["lastUpdateCheck"]!["result"]} {mac["lastUpdateCheck"]!["error"]}");

            HumanActivityGate.LastInputProvider = () => DateTimeOffset.UtcNow.AddMinutes(-1);
            var windows = Info("windows");
            Assert.Equal("Ctrl UIA", $"{windows["modifierKey"]} {windows["accessibilityApi"]}");
            Assert.False(windows["humanActivity"]!["humanActive"]!.GetValue<bool>());

            // With no input provider the age is null, and with the file deleted lastUpdateCheck is
            // null.
            HumanActivityGate.LastInputProvider = null;
            File.Delete(Path.Combine(logs, "last-update-check.json"));
            var unknown = Info("windows");
            Assert.Null(unknown["humanActivity"]!["lastHumanInputAgoMs"]);
            Assert.Null(unknown["lastUpdateCheck"]);
        }
        finally
        {
            HumanActivityGate.LastInputProvider = null;
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", previous);
        }
    }

    [Fact]
    public void ReadOnlyToolsAndBrowserIdentity()
    {
        // Names are trimmed before lookup, and an empty name isn't listed.
        Assert.True(ReadOnlyDesktopTools.Contains(" window_list "));
        Assert.False(ReadOnlyDesktopTools.Contains("mouse_click"));
        Assert.False(ReadOnlyDesktopTools.Contains(""));
        // Identity is the first argument when nonzero, else the negated third argument when given,
        // e.g. 9222 gives -9222, else 0.
        Assert.Equal(1234, new BrowserCandidate(1234, "Docs", 9222, null).Identity);
        Assert.Equal(-9222, new BrowserCandidate(0, "Docs", 9222, null).Identity);
        Assert.Equal(0, new BrowserCandidate(0, "Docs", null, null).Identity);
    }
}
