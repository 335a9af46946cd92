using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;

namespace Pridavio.Tests;

public sealed class AgentHubTests
{
    [Fact]
    public async Task EnrollByCodeSavesTheDeviceAndRefusesAWrongOrUsedCode()
    {
        await using var servers = await StandInServers.StartAsync();
        using var home = new AgentHome();
        var code = await servers.CreateCodeAsync();

        var enroll = home.Run("enroll", "--code", code, "--hub", servers.HubUrl, "--name", "desk");
        Assert.Equal(0, enroll.ExitCode);
        Assert.Contains("등록했습니다.", enroll.Output);
        var config = home.Config();
        Assert.Equal(servers.HubUrl, config["Hub"]!.GetValue<string>());
        Assert.False(string.IsNullOrEmpty(config["DeviceToken"]!.GetValue<string>()));
        Assert.Contains(config["DeviceId"]!.GetValue<string>(), enroll.Output);

        foreach (var refusedCode in new[] { code, "WRONG234" })
        {
            // A fresh home for each attempt, so the missing config proves that this refusal wrote
            // nothing.
            using var other = new AgentHome();
            var refused = other.Run("enroll", "--code", refusedCode, "--hub", servers.HubUrl);
            Assert.Equal(1, refused.ExitCode);
            Assert.Contains("등록에 실패했습니다.", refused.Error);
            Assert.False(File.Exists(other.ConfigPath));
        }
    }

    [Fact]
    public async Task EnrollThroughTheLocalPage()
    {
        await using var servers = await StandInServers.StartAsync();
        foreach (var gui in new[] { true, false })
        {
            using var home = new AgentHome();
            // Without --code the agent serves a local page whose address it prints; this happens
            // both with and without --gui, so the regex finds the port in the output.
            using var agent = gui ? home.Start("enroll", "--gui", "--hub", servers.HubUrl) : home.Start("enroll", "--hub", servers.HubUrl);
            await AgentHome.Until(() => agent.Output.Contains("http://127.0.0.1:"));
            var page = Regex.Match(agent.Output, @"http://127\.0\.0\.1:\d+/").Value;

            Assert.Contains("<form method=\"GET\" action=\"/enroll\">", await servers.Http.GetStringAsync(page));
            // An empty code gets 400 and must leave the page running, since the next request goes
            // to the same address.
            Assert.Equal(HttpStatusCode.BadRequest, (await servers.Http.GetAsync(page + "enroll?code=")).StatusCode);
            var sent = await servers.Http.GetAsync(page + "enroll?code=" + await servers.CreateCodeAsync());
            Assert.Equal(HttpStatusCode.OK, sent.StatusCode);
            Assert.Equal(0, agent.WaitForExit().ExitCode);
            Assert.NotNull(home.Config()["DeviceToken"]);
        }
    }

    [Fact]
    public async Task RunRelaysMcpRequestsWithTheAgentsOwnToken()
    {
        await using var servers = await StandInServers.StartAsync();
        using var home = new AgentHome();
        var relay = $"{servers.HubUrl}/operator/devices/{await servers.EnrollAsync(home)}/relay/mcp";
        File.WriteAllText(Path.Combine(home.Folder, ".pridavio", "http-token.txt"), StandInServers.ClientToken + "\n");
        using var agent = home.Start("run");

        var initialize = await servers.SendAsync(HttpMethod.Post, relay,
            """{"jsonrpc":"2.0","id":1,"method":"initialize","params":{"client":"test"}}""",
            "Authorization: Bearer operator-token", "Accept: application/json, text/event-stream",
            "Mcp-Protocol-Version: 2025-06-18", "X-Pridavio-Requester: tester", "X-Unlisted: dropped");
        Assert.Equal(HttpStatusCode.OK, initialize.StatusCode);
        var session = initialize.Headers.GetValues("Mcp-Session-Id").Single();
        var result = JsonNode.Parse(await initialize.Content.ReadAsStringAsync())!["result"]!;
        Assert.Equal("initialize", result["method"]!.GetValue<string>());
        Assert.Equal("test", result["params"]!["client"]!.GetValue<string>());
        var received = result["headers"]!.AsObject();
        Assert.Equal("tester", received["X-Pridavio-Requester"]!.GetValue<string>());
        Assert.Equal("2025-06-18", received["Mcp-Protocol-Version"]!.GetValue<string>());
        Assert.StartsWith("application/json", received["Content-Type"]!.GetValue<string>());
        Assert.Null(received["X-Unlisted"]);

        var streamed = await servers.SendAsync(HttpMethod.Post, relay,
            """{"jsonrpc":"2.0","id":2,"method":"tools/list"}""", "Accept: text/event-stream", "Mcp-Session-Id: " + session);
        Assert.Equal("application/json", streamed.Content.Headers.ContentType!.MediaType);
        result = JsonNode.Parse(await streamed.Content.ReadAsStringAsync())!["result"]!;
        Assert.Equal("tools/list", result["method"]!.GetValue<string>());
        Assert.Equal(session, result["headers"]!["Mcp-Session-Id"]!.GetValue<string>());

        // The server's own event stream stays open; its first event arrives while it does.
        using (var events = await servers.SendAsync(HttpMethod.Get, relay, null, "Accept: text/event-stream", "Mcp-Session-Id: " + session))
        {
            Assert.Equal("text/event-stream", events.Content.Headers.ContentType!.MediaType);
            using var reader = new StreamReader(await events.Content.ReadAsStreamAsync());
            Assert.Equal("event: open", await reader.ReadLineAsync());
            Assert.Equal("data: session " + session, await reader.ReadLineAsync());
        }

        // A path the hub sends without a leading slash still goes to the local server.
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, 0));
        await using var hub = builder.Build();
        var polled = 0;
        var reply = new TaskCompletionSource<JsonNode>();
        var body = Convert.ToBase64String("""{"jsonrpc":"2.0","id":3,"method":"ping"}"""u8.ToArray());
        // Interlocked.Exchange hands the request to the first poll only; every later poll gets
        // 503.
        hub.MapPost("/api/devices/poll", () => Interlocked.Exchange(ref polled, 1) == 0
            ? Results.Text($$"""{"t":"req","id":"r","method":"POST","path":"mcp","headers":{"Content-Type":"application/json"},"body":"{{body}}"}""")
            : Results.StatusCode(503));
        hub.MapPost("/api/devices/reply", async (HttpContext context) => reply.TrySetResult((await JsonNode.ParseAsync(context.Request.Body))!));
        await hub.StartAsync();
        using var other = new AgentHome();
        other.WriteConfig(new { Hub = hub.Urls.Single(), DeviceToken = "device", LocalMcp = servers.McpUrl });
        using var otherAgent = other.Start(StandInServers.ClientTokenOnly, "run");
        // The 30-second limit turns a lost reply into a test failure instead of a hang.
        var answer = await reply.Task.WaitAsync(TimeSpan.FromSeconds(30));
        Assert.Equal("res 200", $"{answer["t"]} {answer["status"]}");
        Assert.Contains("\"method\":\"ping\"", Encoding.UTF8.GetString(Convert.FromBase64String(answer["body"]!.GetValue<string>())));
    }

    [Fact]
    public async Task RunSendsAdminPathsOnlyWithADistinctAdminToken()
    {
        await using var servers = await StandInServers.StartAsync();
        // Three cases: no admin token, an admin token equal to the client token, and a distinct
        // one; only the last may reach /pridavio.
        foreach (var adminToken in new[] { null, StandInServers.ClientToken, StandInServers.AdminToken })
        {
            using var home = new AgentHome();
            var deviceId = await servers.EnrollAsync(home);
            using var agent = home.Start(
                new Dictionary<string, string?> { ["PRIDAVIO_HTTP_TOKEN"] = StandInServers.ClientToken, ["PRIDAVIO_ADMIN_TOKEN"] = adminToken }, "run");

            var response = await servers.SendAsync(HttpMethod.Post,
                $"{servers.HubUrl}/operator/devices/{deviceId}/relay/pridavio/confirmations", """{"approve":true}""");
            var body = await response.Content.ReadAsStringAsync();
            if (adminToken == StandInServers.AdminToken)
            {
                Assert.Equal(HttpStatusCode.OK, response.StatusCode);
                Assert.Contains("\"path\":\"/pridavio/confirmations\"", body);
            }
            else
            {
                Assert.Equal(HttpStatusCode.ServiceUnavailable, response.StatusCode);
                Assert.Contains("\"error\":\"admin_token_missing\"", body);
            }
        }
    }

    [Fact]
    public async Task RunWritesAWakeMarkerForAnAgentThreadEvent()
    {
        await using var servers = await StandInServers.StartAsync();
        using var home = new AgentHome();
        var deviceId = await servers.EnrollAsync(home);
        using var agent = home.Start(StandInServers.ClientTokenOnly, "run");

        var added = await servers.Http.PostAsJsonAsync($"{servers.HubUrl}/operator/devices/{deviceId}/agent-thread",
            new { threadId = "thread-1", topic = "build", kind = "message", preview = "tests pass", messageSeq = 4 });
        var eventId = JsonNode.Parse(await added.Content.ReadAsStringAsync())!["id"]!.GetValue<long>();
        // The wake file is read only after NotifyAfterId matches, so the test relies on the agent
        // writing the marker no later than it saves the id.
        await AgentHome.Until(() => home.Config()["NotifyAfterId"]!.GetValue<long>() == eventId);

        Assert.Contains("[agent_thread] message thread=thread-1 topic=build", agent.Output);
        var marker = JsonNode.Parse(File.ReadAllText(home.WakeFile))!;
        Assert.Equal("thread-1 build message tests pass 4",
            $"{marker["threadId"]} {marker["topic"]} {marker["kind"]} {marker["preview"]} {marker["messageSeq"]}");
        Assert.Contains("wakePending=True", home.Run("status").Output);
    }

    [Fact]
    public async Task RunStopsWhenTheHubRefusesTheDeviceToken()
    {
        await using var servers = await StandInServers.StartAsync();
        using var home = new AgentHome();
        home.WriteConfig(new { Hub = servers.HubUrl, DeviceToken = "unknown-device" });

        var run = home.Start(StandInServers.ClientTokenOnly, "run").WaitForExit();
        Assert.Equal(1, run.ExitCode);
        Assert.Contains("기기 토큰이 거부되었습니다.", run.Error);
    }
}
