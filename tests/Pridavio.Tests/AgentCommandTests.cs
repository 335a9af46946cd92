namespace Pridavio.Tests;

public sealed class AgentCommandTests
{
    /// <summary>
    /// With no command the agent exits with 1 but still prints the usage, while --help and -h print
    /// it and exit with 0.
    /// </summary>
    [Fact]
    public void HelpPrintsTheUsage()
    {
        using var home = new AgentHome();
        var bare = home.Run();
        Assert.Equal(1, bare.ExitCode);
        Assert.Contains("enroll --code CODE [--hub URL] [--name NAME]", bare.Output);
        foreach (var flag in new[] { "--help", "-h" })
        {
            var help = home.Run(flag);
            Assert.Equal(0, help.ExitCode);
            Assert.Contains("uninstall", help.Output);
        }
    }

    [Fact]
    public void UnknownCommandIsRefused()
    {
        using var home = new AgentHome();
        // start is not an agent command, so the refusal must go to the error stream with exit code
        // 1.
        var unknown = home.Run("start");
        Assert.Equal(1, unknown.ExitCode);
        Assert.Contains("알 수 없는 명령입니다.", unknown.Error);
    }

    [Fact]
    public void StatusShowsTheSavedConfig()
    {
        using var home = new AgentHome();
        // StartsWith, because only the first four lines are fixed while nothing has been saved:
        // hub and deviceId show (none) and notifyAfterId shows 0.
        Assert.StartsWith("hub=(none)\ndeviceId=(none)\nenrolled=False\nnotifyAfterId=0\n", home.Run("status").Output);

        home.WriteConfig(new { Hub = "http://hub.test", DeviceId = "dev-1", DeviceToken = "token", NotifyAfterId = 7 });
        var status = home.Run("status");
        Assert.Equal(0, status.ExitCode);
        // wakePending is False here because no wake file was written after this home was created.
        Assert.Equal(
            $"hub=http://hub.test\ndeviceId=dev-1\nenrolled=True\nnotifyAfterId=7\nwakeFile={home.WakeFile}\nwakePending=False\n",
            status.Output);
    }

    [Fact]
    public void RunNeedsAnEnrollmentAndALocalToken()
    {
        using var home = new AgentHome();
        // With no config at all, run reports the missing enrollment rather than the missing local
        // token.
        var unenrolled = home.Run("run");
        Assert.Equal(1, unenrolled.ExitCode);
        Assert.Contains("먼저 enroll", unenrolled.Error);

        // Hub and DeviceToken alone pass the enrollment check even without a DeviceId, so the next
        // refusal is about the local token.
        home.WriteConfig(new { Hub = "http://hub.test", DeviceToken = "token" });
        var tokenless = home.Run("run");
        Assert.Equal(1, tokenless.ExitCode);
        Assert.Contains("PRIDAVIO_HTTP_TOKEN_FILE", tokenless.Error);
    }

    [Fact]
    public void UninstallClearsTheDeviceTokenAndTheWakeFile()
    {
        using var home = new AgentHome();
        home.WriteConfig(new { Hub = "http://hub.test", DeviceId = "dev-1", DeviceToken = "token" });
        File.WriteAllText(home.WakeFile, "{}");

        var uninstall = home.Run("uninstall");
        Assert.Equal(0, uninstall.ExitCode);
        Assert.Contains("상주 Agent 등록을 해제했습니다.", uninstall.Output);
        // Uninstall removes only the device token; the hub address and device id stay in the
        // config.
        var config = home.Config();
        Assert.Null(config["DeviceToken"]);
        Assert.Equal("dev-1", config["DeviceId"]!.GetValue<string>());
        Assert.Equal("http://hub.test", config["Hub"]!.GetValue<string>());
        Assert.False(File.Exists(home.WakeFile));
    }
}
