/*
 * Runs the built agent as a child process with HOME set to a throwaway folder, and hosts the hub
 * and MCP web apps inside the test process. EnrollAsync links them: it runs the agent's enroll
 * command against the hub, then rewrites hub.json so LocalMcp points at the MCP endpoint.
 * AgentProcess buffers both output streams while the agent runs, and Until polls for conditions
 * such as files the agent writes.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Pridavio.StandIns;

// The library's static state (SafetyGate, AuditLog, RiskMatcher, ReadyGate) is shared by its tests.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Pridavio.Tests;

/// <summary>A fresh home folder, and the built agent run as a process with HOME pointing at it.</summary>
internal sealed class AgentHome : IDisposable
{
    /// <summary>
    /// Each instance gets its own unique temp folder, and Dispose deletes it along with everything
    /// the agent wrote there.
    /// </summary>
    public string Folder { get; } = Directory.CreateTempSubdirectory("pridavio-home-").FullName;
    public string ConfigPath => Path.Combine(Folder, ".pridavio", "hub.json");
    public string WakeFile => Path.Combine(Folder, ".pridavio", "agent-thread-wake.json");

    public AgentProcess Start(params string[] args) => Start(new Dictionary<string, string?>(), args);

    public AgentProcess Start(Dictionary<string, string?> environment, params string[] args)
    {
        // Uses the host named in DOTNET_HOST_PATH when that variable is set, otherwise plain
        // dotnet; the agent dll is expected beside the test assembly.
        var info = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8,
        };
        info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Pridavio.Agent.dll"));
        foreach (var arg in args) info.ArgumentList.Add(arg);
        // The start info inherits this process's variables, so PRIDAVIO_ settings from the test
        // runner are stripped; ToList snapshots the keys because removing while enumerating would
        // throw.
        foreach (var name in info.Environment.Keys.Where(name => name.StartsWith("PRIDAVIO_")).ToList()) info.Environment.Remove(name);
        info.Environment["HOME"] = Folder;
        // Caller values go in last, so they override HOME and can put back PRIDAVIO_ names such as
        // the HTTP token.
        foreach (var (name, value) in environment) info.Environment[name] = value;
        return new AgentProcess(info);
    }

    public AgentProcess Run(params string[] args) => Start(args).WaitForExit();

    public JsonObject Config() => JsonNode.Parse(File.ReadAllText(ConfigPath))!.AsObject();

    public void WriteConfig(object config)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath)!);
        File.WriteAllText(ConfigPath, JsonSerializer.Serialize(config));
    }

    public void Dispose() => Directory.Delete(Folder, recursive: true);

    /// <summary>
    /// Polls every 100 ms and counts only the delays, so it gives up after 300 polls; an exception
    /// from condition counts as not yet true.
    /// </summary>
    public static async Task Until(Func<bool> condition)
    {
        for (var waited = 0; waited < 30_000; waited += 100)
        {
            try { if (condition()) return; } catch (Exception) { } // a file may be half written
            await Task.Delay(100);
        }
        Assert.Fail("timed out");
    }
}

internal sealed class AgentProcess : IDisposable
{
    private readonly Process _process;
    private readonly StringBuilder _output = new();
    private readonly StringBuilder _error = new();

    public AgentProcess(ProcessStartInfo info)
    {
        _process = Process.Start(info)!;
        // Lines arrive on pool threads while a test may read Output or Error, so each buffer is
        // locked; a null Data marks the end of the stream.
        _process.OutputDataReceived += (_, e) => { if (e.Data is not null) lock (_output) _output.AppendLine(e.Data); };
        _process.ErrorDataReceived += (_, e) => { if (e.Data is not null) lock (_error) _error.AppendLine(e.Data); };
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();
    }

    public string Output { get { lock (_output) return _output.ToString(); } }
    public string Error { get { lock (_error) return _error.ToString(); } }
    public int ExitCode => _process.ExitCode;

    public AgentProcess WaitForExit()
    {
        Assert.True(_process.WaitForExit(60_000), "the agent did not exit");
        // The timed wait doesn't ensure the async readers have drained; the untimed call does, so
        // Output and Error are complete afterwards.
        _process.WaitForExit();
        return this;
    }

    public void Dispose()
    {
        // An agent started with Start and never waited on is killed here, so it doesn't outlive
        // the test.
        if (!_process.HasExited)
        {
            _process.Kill();
            _process.WaitForExit();
        }
        _process.Dispose();
    }
}

/// <summary>The hub and local MCP stand-ins, started in this process on free loopback ports.</summary>
internal sealed class StandInServers : IAsyncDisposable
{
    public const string ClientToken = "client-token";
    public const string AdminToken = "admin-token";
    public static readonly Dictionary<string, string?> ClientTokenOnly = new() { ["PRIDAVIO_HTTP_TOKEN"] = ClientToken };

    /// <summary>
    /// Both apps are built with port 0 and started in StartAsync; HubUrl and McpUrl read the
    /// running apps' Urls, and Single throws unless exactly one is listed.
    /// </summary>
    private readonly WebApplication _hub = HubStandIn.Create(0);
    private readonly WebApplication _mcp = McpStandIn.Create(0, ClientToken, AdminToken);

    public HttpClient Http { get; } = new() { Timeout = TimeSpan.FromSeconds(40) };
    public string HubUrl => _hub.Urls.Single();
    public string McpUrl => _mcp.Urls.Single() + "/mcp";

    public static async Task<StandInServers> StartAsync()
    {
        var servers = new StandInServers();
        await servers._hub.StartAsync();
        await servers._mcp.StartAsync();
        return servers;
    }

    public async Task<string> CreateCodeAsync()
    {
        var response = await Http.PostAsync(HubUrl + "/operator/codes", null);
        return JsonNode.Parse(await response.Content.ReadAsStringAsync())!["code"]!.GetValue<string>();
    }

    /// <summary>Enrolls the home's agent with a fresh code and points it at the local stand-in; returns the device id.</summary>
    public async Task<string> EnrollAsync(AgentHome home)
    {
        // Enrollment must exit with 0; hub.json is then rewritten with LocalMcp added, keeping the
        // fields the agent wrote, and DeviceId is read from it.
        Assert.Equal(0, home.Run("enroll", "--code", await CreateCodeAsync(), "--hub", HubUrl).ExitCode);
        var config = home.Config();
        config["LocalMcp"] = McpUrl;
        File.WriteAllText(home.ConfigPath, config.ToJsonString());
        return config["DeviceId"]!.GetValue<string>();
    }

    /// <summary>An operator's request; headers are given as "Name: value".</summary>
    public Task<HttpResponseMessage> SendAsync(HttpMethod method, string url, string? json, params string[] headers)
    {
        var request = new HttpRequestMessage(method, url);
        if (json is not null) request.Content = new StringContent(json, Encoding.UTF8, "application/json");
        // Splitting at the first ": " keeps later colons in the value, e.g. "X-Id: a: b" gives
        // X-Id and "a: b"; a header without ": " throws at header[1].
        foreach (var header in headers.Select(header => header.Split(": ", 2)))
        {
            request.Headers.TryAddWithoutValidation(header[0], header[1]);
        }
        // ResponseHeadersRead returns once headers arrive, so a streamed body can be read as it
        // comes; the caller disposes the response.
        return Http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
    }

    public async ValueTask DisposeAsync()
    {
        Http.Dispose();
        await _hub.DisposeAsync();
        await _mcp.DisposeAsync();
    }
}
