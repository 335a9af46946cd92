/*
 * Command-line agent that enrolls this machine with a hub, then relays HTTP requests the hub hands
 * it to a local MCP server and posts the answers back. `enroll` gets a one-time code from the
 * arguments or from a loopback browser form, trades it for a device token, and saves the token
 * with the hub address in .pridavio/hub.json, which `status` prints and `uninstall` clears the
 * token from. `run` long-polls the hub and starts one HandleCallAsync task per request. Each task
 * is tracked by id in a shared map so that a later cancel message can stop it, and each task sends
 * its result back through PostEventAsync. Alongside, a second loop long-polls thread
 * notifications, writes a wake marker file and a desktop notification per event, and saves its
 * cursor in the same config file. Ctrl+C cancels one shared token that ends both loops.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

// Flags are matched exactly and case-sensitively here, so -H or --HELP fall through to the command
// checks below and end as an unknown command.
if (args.Length == 0
    || string.Equals(args[0], "-h", StringComparison.Ordinal)
    || string.Equals(args[0], "--help", StringComparison.Ordinal))
{
    Console.WriteLine("Pridavio agent\r\n"
        + "  enroll --code CODE [--hub URL] [--name NAME]\r\n"
        + "  enroll --gui [--hub URL] [--name NAME]\r\n"
        + "  enroll --hub URL   (prompts for code)\r\n"
        + "  run\r\n"
        + "  status\r\n"
        + "  uninstall");
    // No arguments is treated as a usage error (exit 1); an explicit -h or --help succeeds (exit
    // 0).
    return args.Length == 0 ? 1 : 0;
}

// The config lives under the user's profile at .pridavio/hub.json; the wake marker and the default
// token files share that folder.
var configPath = Path.Combine(
    Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".pridavio", "hub.json");
// Loaded once before any command runs, so enroll keeps earlier fields such as LocalMcp or
// NotifyAfterId when it rewrites the file.
var config = LoadConfig(configPath);

// Usage: agent enroll --hub URL --code CODE [--name NAME]
if (args[0] == "enroll")
{
    var hub = (GetArg(args, "--hub") ?? config.Hub ?? "https://pridavio-hub.example").TrimEnd('/');
    // --name only labels the device; the hostname is always sent separately from it.
    var name = GetArg(args, "--name") ?? Environment.MachineName;
    var enrollCode = GetArg(args, "--code");
    // The browser form is used when --gui is given or no usable --code was passed; a --code given
    // together with --gui only pre-fills the form.
    if (HasArg(args, "--gui") || string.IsNullOrWhiteSpace(enrollCode))
    {
        enrollCode = await AcquireEnrollCodeAsync(hub, enrollCode);
        if (string.IsNullOrWhiteSpace(enrollCode))
        {
            // A null code means the form wait ended without a code, so enrolment stops before
            // contacting the hub.
            return 1;
        }
    }

    using var http = new HttpClient();
    // The os value is derived from the running platform, and anything that is neither Windows nor
    // macOS is reported as linux.
    var reg = JsonSerializer.Serialize(new
    {
        code = enrollCode,
        hostname = Environment.MachineName,
        os = OperatingSystem.IsWindows() ? "windows" : OperatingSystem.IsMacOS() ? "macos" : "linux",
        name
    });
    var response = await http.PostAsync(
        hub + "/api/devices/enroll",
        new StringContent(reg, Encoding.UTF8, "application/json"));
    var body = await response.Content.ReadAsStringAsync();
    // A rejected enrolment leaves the saved config untouched; the message asks the user to recheck
    // the code and its ten-minute validity.
    if (!response.IsSuccessStatusCode)
    {
        Console.Error.WriteLine("등록에 실패했습니다. 코드가 맞는지, 10분이 지나지 않았는지 확인하세요.");
        return 1;
    }
    // GetProperty requires both deviceToken and deviceId in a success reply; the token is written
    // only to the config file and is not printed.
    using var json = JsonDocument.Parse(body);
    config.Hub = hub;
    config.DeviceToken = json.RootElement.GetProperty("deviceToken").GetString();
    config.DeviceId = json.RootElement.GetProperty("deviceId").GetString();
    SaveConfig(configPath, config);
    Console.WriteLine($"등록했습니다. 기기 {config.DeviceId}. 토큰은 {configPath} 에만 저장했습니다.");
    return 0;
}

// status only reads local state: an unset cursor prints as 0, and wakePending reports whether a
// notification marker file is present.
if (args[0] == "status")
{
    Console.WriteLine($"hub={config.Hub ?? "(none)"}");
    Console.WriteLine($"deviceId={config.DeviceId ?? "(none)"}");
    Console.WriteLine($"enrolled={!string.IsNullOrWhiteSpace(config.DeviceToken)}");
    Console.WriteLine($"notifyAfterId={config.NotifyAfterId ?? 0}");
    Console.WriteLine($"wakeFile={GetWakeFile()}");
    Console.WriteLine($"wakePending={File.Exists(GetWakeFile())}");
    return 0;
}

if (args[0] == "uninstall")
{
    // Uninstall receives the config loaded above, so clearing the token keeps the other saved
    // fields.
    return Uninstall(configPath, config);
}

// Any command other than enroll, status, uninstall or run ends here with exit code 1.
if (args[0] != "run")
{
    Console.Error.WriteLine("알 수 없는 명령입니다.");
    return 1;
}

// run needs both a hub and a device token from a previous enroll.
if (string.IsNullOrWhiteSpace(config.Hub) || string.IsNullOrWhiteSpace(config.DeviceToken))
{
    Console.Error.WriteLine("먼저 enroll 로 이 기기를 등록하세요.");
    return 1;
}

// Without LocalMcp in the config the default loopback address is used; only its scheme, host and
// port matter, since each relayed request supplies its own path.
var localMcp = config.LocalMcp ?? "http://127.0.0.1:8756/mcp";
// The client token is required to start; the admin token is optional and is checked per request,
// only for /pridavio paths.
var localToken = ReadLocalToken(config);
if (string.IsNullOrWhiteSpace(localToken))
{
    Console.Error.WriteLine("로컬 Pridavio 토큰을 찾지 못했습니다. PRIDAVIO_HTTP_TOKEN_FILE 을 지정하세요.");
    return 1;
}
var adminToken = ReadAdminToken(config);

// Local calls have no client timeout because a relayed GET can hold an event stream open
// indefinitely; each call is ended through its own cancellation source instead.
using var localHttp = new HttpClient
{
    Timeout = Timeout.InfiniteTimeSpan
};
// The 60-second limit covers both the long-poll and every reply post; a poll that times out
// surfaces as an exception and is retried by the loop below.
using var hubHttp = new HttpClient
{
    Timeout = TimeSpan.FromSeconds(60)
};
hubHttp.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", config.DeviceToken);
// Maps a relayed request id to the source that can cancel it; the poll loop adds entries and
// removes them on cancel messages, and each HandleCallAsync removes its own entry when it ends.
var calls = new ConcurrentDictionary<string, CancellationTokenSource>();
var hubBase = config.Hub.TrimEnd('/');
using var runCts = new CancellationTokenSource();
// Setting e.Cancel keeps Ctrl+C from killing the process, so both loops can see runCts and exit,
// and the notify task is awaited before returning.
Console.CancelKeyPress += (_, e) =>
{
    e.Cancel = true;
    runCts.Cancel();
};

Console.WriteLine("중계 서버에 연결했습니다. agent_thread 알림 구독을 시작합니다.");
// The notification subscription runs concurrently with the relay loop below and is stopped by the
// same runCts.
var notifyTask = Task.Run(() => SubscribeAgentThreadNotifyAsync(hubBase, configPath, config, runCts.Token));
while (!runCts.IsCancellationRequested)
{
    try
    {
        // Every poll re-sends a hello with this machine's hostname, OS and agent version.
        var hello = JsonSerializer.Serialize(new
        {
            t = "hello",
            hostname = Environment.MachineName,
            os = OperatingSystem.IsWindows() ? "windows" : OperatingSystem.IsMacOS() ? "macos" : "linux",
            version = "0.1.0"
        });
        // Each POST yields either one message, parsed as a single JSON object, or a 204 when there
        // is nothing to do.
        using var response = await hubHttp.PostAsync(
            hubBase + "/api/devices/poll",
            new StringContent(hello, Encoding.UTF8, "application/json"),
            runCts.Token);

        // A 401 ends the whole run with exit 1 and returns straight away without cancelling the
        // notify task; the user must enroll again.
        if (response.StatusCode == HttpStatusCode.Unauthorized)
        {
            Console.Error.WriteLine("기기 토큰이 거부되었습니다. 등록 코드로 다시 enroll 하세요.");
            return 1;
        }
        // 204 means nothing was pending, so the next poll starts at once with no delay.
        if (response.StatusCode == HttpStatusCode.NoContent)
        {
            continue;
        }
        // Other error statuses back off 3 seconds; the delay ends early if the run is cancelled,
        // and the first catch below turns that into a clean exit.
        if (!response.IsSuccessStatusCode)
        {
            Console.Error.WriteLine($"중계 응답 {(int)response.StatusCode}. 다시 시도합니다.");
            await Task.Delay(TimeSpan.FromSeconds(3), runCts.Token);
            continue;
        }

        using var message = JsonDocument.Parse(await response.Content.ReadAsStringAsync(runCts.Token));
        // Both t and id are optional; a message missing either is ignored below rather than
        // failing the loop.
        var type = message.RootElement.TryGetProperty("t", out var tProp) ? tProp.GetString() : null;
        var id = message.RootElement.TryGetProperty("id", out var idProp) ? idProp.GetString() : null;

        // A cancel for an id that is no longer in calls, because the call already finished or was
        // never seen, is silently ignored. Because the entry is removed here, the handler's
        // finally will not dispose this source.
        if (type == "cancel" && id is not null && calls.TryRemove(id, out var canceled))
        {
            canceled.Cancel();
            continue;
        }
        if (type != "req" || id is null)
        {
            continue;
        }

        // method and path must exist on a req, or GetProperty throws and the generic catch below
        // logs it and retries after 3 seconds; a JSON null falls back to POST and /mcp.
        var method = message.RootElement.GetProperty("method").GetString() ?? "POST";
        var path = message.RootElement.GetProperty("path").GetString() ?? "/mcp";
        // The body, when present, is base64 text that HandleCallAsync decodes.
        var body = message.RootElement.TryGetProperty("body", out var bodyProp) ? bodyProp.GetString() : null;
        // Header names are stored case-insensitively, so later lookups such as Content-Type match
        // any casing; a null value becomes an empty string.
        var copiedHeaders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (message.RootElement.TryGetProperty("headers", out var headerProp)
            && headerProp.ValueKind == JsonValueKind.Object)
        {
            foreach (var header in headerProp.EnumerateObject())
            {
                copiedHeaders[header.Name] = header.Value.GetString() ?? "";
            }
        }

        // The source is stored in calls before the handler starts, so a cancel message read on the
        // very next poll already finds it; a repeated id overwrites the earlier entry.
        var cts = new CancellationTokenSource();
        calls[id] = cts;
        // Handlers are not awaited, so several relayed requests can be in flight at once while
        // polling continues.
        _ = Task.Run(() => HandleCallAsync(hubHttp, hubBase, localHttp, localMcp, localToken, adminToken, id, method, path,
            copiedHeaders, body, cts, calls));
    }
    catch (OperationCanceledException) when (runCts.IsCancellationRequested)
    {
        // Only cancellation of the whole run exits; an HttpClient timeout is also an
        // OperationCanceledException, but it falls to the next catch and is retried.
        break;
    }
    catch (Exception error)
    {
        // Network and parsing failures are logged by exception type only, then polling resumes
        // after 3 seconds.
        Console.Error.WriteLine("연결이 끊겼습니다. 다시 시도합니다. (" + error.GetType().Name + ")");
        try
        {
            await Task.Delay(TimeSpan.FromSeconds(3), runCts.Token);
        }
        catch (OperationCanceledException)
        {
            break;
        }
    }
}

// Cancelling again is harmless and ensures the notify loop is asked to stop before it is awaited;
// any exception it ends with is discarded.
runCts.Cancel();
try
{
    await notifyTask;
}
catch
{
}
return 0;

// Forwards one relayed request to the local server and reports the result to the hub as events
// keyed by id: a single res, or res-start, any number of res-chunk and res-end for a stream, or
// res-error on failure. Any OperationCanceledException, from cts or from a hub post timing out,
// ends it without an event.
static async Task HandleCallAsync(HttpClient hubHttp, string hubBase, HttpClient localHttp, string localMcp, string localToken,
    string? adminToken, string id, string method, string path, Dictionary<string, string> headers, string? body,
    CancellationTokenSource cts, ConcurrentDictionary<string, CancellationTokenSource> calls)
{
    try
    {
        // The path is joined to the local server's authority, so it must begin with a slash to stay on that host.
        path = path.StartsWith('/') ? path : "/" + path;
        var uri = new Uri(localMcp);
        var url = uri.GetLeftPart(UriPartial.Authority) + path;
        using var request = new HttpRequestMessage(new HttpMethod(method), url);
        // Paths starting with /pridavio, matched case-insensitively, are sent with the admin token
        // and everything else uses the client token; "/Pridavio/confirm", for example, takes the
        // admin token.
        var usePridavioActor = path.StartsWith("/pridavio", StringComparison.OrdinalIgnoreCase);
        var bearer = usePridavioActor ? adminToken : localToken;
        if (usePridavioActor)
        {
            // An admin path is refused with 503 if no admin token is set or if it equals the
            // client token, so such a request is never sent with client rights.
            if (string.IsNullOrWhiteSpace(bearer) || string.Equals(bearer, localToken, StringComparison.Ordinal))
            {
                await PostEventAsync(hubHttp, hubBase, new
                {
                    t = "res",
                    id,
                    status = 503,
                    headers = new Dictionary<string, string> { ["Content-Type"] = "application/json" },
                    body = Convert.ToBase64String(Encoding.UTF8.GetBytes(
                        "{\"ok\":false,\"error\":\"admin_token_missing\",\"userMessage\":\"지금은 확인할 일이 없습니다.\","
                        + "\"message\":\"Set a distinct PRIDAVIO_ADMIN_TOKEN or admin-token.txt (must differ from the client HTTP token) for hub confirmations.\"}"))
                });
                return;
            }
        }
        // A missing token for a client path is likewise answered with 503 without calling the
        // local server.
        if (string.IsNullOrWhiteSpace(bearer))
        {
            await PostEventAsync(hubHttp, hubBase, new
            {
                t = "res",
                id,
                status = 503,
                headers = new Dictionary<string, string> { ["Content-Type"] = "application/json" },
                body = Convert.ToBase64String(Encoding.UTF8.GetBytes(
                    "{\"ok\":false,\"error\":\"client_token_missing\",\"message\":\"Local Pridavio HTTP client token was not found.\"}"))
            });
            return;
        }
        // The hub's own Authorization header, if any, is never copied; this line sets the only
        // credential on the request.
        request.Headers.TryAddWithoutValidation("Authorization", "Bearer " + bearer);
        // Forward only client protocol headers; identity always comes from the agent's own bearer token.
        foreach (var header in headers)
        {
            if (header.Key.Equals("Accept", StringComparison.OrdinalIgnoreCase)
                || header.Key.Equals("Mcp-Session-Id", StringComparison.OrdinalIgnoreCase)
                || header.Key.Equals("Mcp-Protocol-Version", StringComparison.OrdinalIgnoreCase)
                || header.Key.Equals("X-Pridavio-Requester", StringComparison.OrdinalIgnoreCase))
            {
                request.Headers.TryAddWithoutValidation(header.Key, header.Value);
            }
            else if (header.Key.Equals("Content-Type", StringComparison.OrdinalIgnoreCase))
            {
                // Content headers are applied to request.Content below.
            }
        }

        if (!string.IsNullOrEmpty(body))
        {
            // The body arrives as base64 from the hub; malformed base64 throws FormatException,
            // which is reported as res-error.
            var content = new ByteArrayContent(Convert.FromBase64String(body));
            // Content-Type goes on the content because HttpClient keeps content headers off
            // request.Headers; without a body it is dropped.
            if (headers.TryGetValue("Content-Type", out var contentType))
            {
                content.Headers.TryAddWithoutValidation("Content-Type", contentType);
            }
            request.Content = content;
        }

        // ResponseHeadersRead returns as soon as headers arrive, which lets an open event stream
        // be relayed before it ends; cts.Token lets a hub cancel abort the send or any later read.
        using var response = await localHttp.SendAsync(
            request, HttpCompletionOption.ResponseHeadersRead, cts.Token);
        // A response without Content-Type is reported as application/octet-stream.
        var contentTypeValue = response.Content.Headers.ContentType?.ToString()
            ?? "application/octet-stream";
        var responseHeaders = new Dictionary<string, string>
        {
            ["Content-Type"] = contentTypeValue
        };
        // Only the first value of each MCP header is relayed; every other response header is
        // dropped.
        if (response.Headers.TryGetValues("Mcp-Session-Id", out var sessionValues))
        {
            responseHeaders["Mcp-Session-Id"] = sessionValues.First();
        }
        if (response.Headers.TryGetValues("Mcp-Protocol-Version", out var protocolValues))
        {
            responseHeaders["Mcp-Protocol-Version"] = protocolValues.First();
        }

        if (contentTypeValue.Contains("text/event-stream", StringComparison.OrdinalIgnoreCase))
        {
            // A GET opens the server's own event stream, which stays open: it is relayed as it arrives.
            // Any other request's stream ends with its reply, so it is read whole and a single JSON payload unwrapped.
            var live = string.Equals(method, "GET", StringComparison.OrdinalIgnoreCase);
            // For a GET nothing is buffered: the empty array makes ExtractJsonPayload return null,
            // so the stream path below is taken.
            var sseBytes = live ? [] : await response.Content.ReadAsByteArrayAsync(cts.Token);
            var jsonPayload = ExtractJsonPayload(sseBytes);
            // A buffered stream that holds one JSON payload is sent as a plain JSON res, with
            // Content-Type rewritten to match.
            if (jsonPayload is not null)
            {
                responseHeaders["Content-Type"] = "application/json; charset=utf-8";
                await PostEventAsync(hubHttp, hubBase, new
                {
                    t = "res",
                    id,
                    status = (int)response.StatusCode,
                    headers = responseHeaders,
                    body = Convert.ToBase64String(jsonPayload)
                });
                return;
            }

            // Otherwise the reply is streamed: res-start carries the status and headers, chunks
            // follow in order, and res-end closes it.
            await PostEventAsync(hubHttp, hubBase, new
            {
                t = "res-start",
                id,
                status = (int)response.StatusCode,
                headers = responseHeaders
            });
            // Chunks are read up to 8192 bytes, and each is posted before the next read so order
            // is kept; a buffered 20000-byte stream goes as 8192, 8192 and 3616 bytes.
            const int chunkSize = 8192;
            await using var sse = live ? await response.Content.ReadAsStreamAsync(cts.Token) : new MemoryStream(sseBytes);
            var slice = new byte[chunkSize];
            for (int len; (len = await sse.ReadAsync(slice, cts.Token)) > 0;)
            {
                await PostEventAsync(hubHttp, hubBase, new
                {
                    t = "res-chunk",
                    id,
                    body = Convert.ToBase64String(slice, 0, len)
                });
            }

            // res-end is sent only after the source stream reports end of data; a failed chunk
            // post leads to res-error instead.
            await PostEventAsync(hubHttp, hubBase, new
            {
                t = "res-end",
                id
            });
            return;
        }

        // Non-stream responses are buffered whole and sent in one res whatever their status code,
        // so local 4xx and 5xx answers reach the hub unchanged.
        var bytes = await response.Content.ReadAsByteArrayAsync(cts.Token);
        await PostEventAsync(hubHttp, hubBase, new
        {
            t = "res",
            id,
            status = (int)response.StatusCode,
            headers = responseHeaders,
            body = bytes.Length == 0 ? "" : Convert.ToBase64String(bytes)
        });
    }
    catch (Exception error) when (error is not OperationCanceledException)
    {
        // Only the exception type name is sent to the hub; if even this post fails, the error is
        // dropped.
        try
        {
            await PostEventAsync(hubHttp, hubBase, new
            {
                t = "res-error",
                id,
                message = error.GetType().Name
            });
        }
        catch
        {
        }
    }
    finally
    {
        // A cancel that took the source out of calls may still be cancelling it; only the one who removes it disposes it.
        if (calls.TryRemove(id, out _))
        {
            cts.Dispose();
        }
    }
}

// Posts one event to the hub's reply endpoint with the device token on hubHttp; a non-success
// status throws, so the caller's error handling also covers a rejected reply. It takes no
// cancellation token, so each post is bounded only by the 60-second client timeout.
static async Task PostEventAsync(HttpClient hubHttp, string hubBase, object payload)
{
    var body = JsonSerializer.Serialize(payload);
    using var response = await hubHttp.PostAsync(
        hubBase + "/api/devices/reply",
        new StringContent(body, Encoding.UTF8, "application/json"));
    response.EnsureSuccessStatusCode();
}

// Long-polls the hub for thread notifications until cancelled and turns each event into a wake
// marker, a console line and a desktop notification. After every successful response it saves the
// hub's cursor to the config file, so a restart resumes from there. A 401 ends only this loop; the
// relay keeps running.
static async Task SubscribeAgentThreadNotifyAsync(string hubBase, string configPath, AgentConfig cfg, CancellationToken cancellationToken)
{
    // A separate client whose 45-second timeout is longer than the 20-second wait sent to the hub,
    // so a normal empty long-poll completes before it times out.
    using var notifyHttp = new HttpClient
    {
        Timeout = TimeSpan.FromSeconds(45)
    };

    notifyHttp.DefaultRequestHeaders.Authorization =
        new AuthenticationHeaderValue("Bearer", cfg.DeviceToken);

    // The cursor starts from the saved value, or 0 when none was ever saved.
    var afterId = cfg.NotifyAfterId ?? 0;

    while (!cancellationToken.IsCancellationRequested)
    {
        try
        {
            // The cursor, a 20000 ms wait and a limit of 50 are passed as query parameters on each
            // request.
            var url = $"{hubBase}/api/devices/agent-thread-notify?afterId={afterId}&waitMs=20000&limit=50";
            using var response = await notifyHttp.GetAsync(url, cancellationToken);
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                Console.Error.WriteLine("agent_thread 알림: 기기 토큰이 거부되었습니다.");
                return;
            }

            // Other error statuses wait 3 seconds and leave the cursor unchanged.
            if (!response.IsSuccessStatusCode)
            {
                await Task.Delay(TimeSpan.FromSeconds(3), cancellationToken);
                continue;
            }

            await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
            using var payload = await JsonDocument.ParseAsync(stream, cancellationToken: cancellationToken);

            // The next cursor comes only from the reply's afterId field; when it is missing or not
            // an integer, the same cursor is reused.
            if (payload.RootElement.TryGetProperty("afterId", out var nextProp) && nextProp.TryGetInt64(out var nextAfter))
            {
                afterId = nextAfter;
            }

            // An empty or missing events array still saves the cursor, so an advanced afterId is
            // persisted even without events.
            if (!payload.RootElement.TryGetProperty("events", out var eventsProp) || eventsProp.ValueKind != JsonValueKind.Array || eventsProp.GetArrayLength() == 0)
            {
                cfg.NotifyAfterId = afterId;
                SaveConfig(configPath, cfg);
                continue;
            }

            foreach (var ev in eventsProp.EnumerateArray())
            {
                // Missing fields become null for threadId, empty strings for the text fields and 0
                // for messageSeq.
                var threadId = ev.TryGetProperty("threadId", out var threadProp) ? threadProp.GetString() : null;
                var topic = ev.TryGetProperty("topic", out var topicProp) ? topicProp.GetString() : "";
                var kind = ev.TryGetProperty("kind", out var kindProp) ? kindProp.GetString() : "";
                var preview = ev.TryGetProperty("preview", out var previewProp) ? previewProp.GetString() : "";
                var seq = ev.TryGetProperty("messageSeq", out var seqProp) && seqProp.TryGetInt64(out var seqVal) ? seqVal : 0L;

                // Each event overwrites the same marker file, so after a batch only the last event
                // is left in it.
                WriteWakeMarker(threadId, topic, kind, preview, seq);
                Console.WriteLine($"[agent_thread] {kind} thread={threadId} topic={topic}");
                ShowDesktopNotification("Pridavio thread: " + topic, kind + ": " + preview);
            }

            // The cursor is saved only after every event in the batch has been handled.
            cfg.NotifyAfterId = afterId;
            SaveConfig(configPath, cfg);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Cancellation of the run ends the loop quietly; a notifyHttp timeout is not matched
            // here and is retried like any other error.
            return;
        }
        catch (Exception error)
        {
            // Errors, including a JSON parse or file write failure, are logged by type and retried
            // after 3 seconds.
            Console.Error.WriteLine("agent_thread 알림 구독 오류: " + error.GetType().Name);
            try
            {
                await Task.Delay(TimeSpan.FromSeconds(3), cancellationToken);
            }
            catch (OperationCanceledException)
            {
                return;
            }
        }
    }
}

// The marker sits next to hub.json in the .pridavio folder under the user profile; status and
// uninstall use the same path.
static string GetWakeFile()
{
    var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".pridavio");
    return Path.Combine(dir, "agent-thread-wake.json");
}

// Writes the latest event as indented JSON with a UTC timestamp in round-trip "O" format, creating
// the folder first and replacing any earlier marker.
static void WriteWakeMarker(string? threadId, string? topic, string? kind, string? preview, long messageSeq)
{
    Directory.CreateDirectory(Path.GetDirectoryName(GetWakeFile())!);
    var marker = JsonSerializer.Serialize(new
    {
        threadId,
        topic,
        kind,
        preview,
        messageSeq,
        at = DateTimeOffset.UtcNow.ToString("O")
    }, new JsonSerializerOptions { WriteIndented = true });
    File.WriteAllText(GetWakeFile(), marker);
}

// Shows a best-effort desktop notification on macOS and Windows and does nothing on other
// platforms; the helper process is started but not waited for.
static void ShowDesktopNotification(string title, string body)
{
    try
    {
        if (OperatingSystem.IsMacOS())
        {
            // Backslashes are doubled and double quotes turned into single quotes so the text
            // cannot close the AppleScript string: Say "hi" becomes Say 'hi'.
            var safeTitle = title.Replace("\\", "\\\\").Replace("\"", "'");
            var safeBody = body.Replace("\\", "\\\\").Replace("\"", "'");
            var script = $"display notification \"{safeBody}\" with title \"{safeTitle}\"";
            var startInfo = new System.Diagnostics.ProcessStartInfo
            {
                FileName = "/usr/bin/osascript",
                UseShellExecute = false,
                CreateNoWindow = true
            };
            startInfo.ArgumentList.Add("-e");
            startInfo.ArgumentList.Add(script);
            System.Diagnostics.Process.Start(startInfo)?.Dispose();
        }
        else if (OperatingSystem.IsWindows())
        {
            // The title and body reach PowerShell through environment variables rather than being
            // spliced into the script, so their content needs no escaping.
            var script =
                "[Windows.UI.Notifications.ToastNotificationManager, Windows.UI.Notifications, ContentType = WindowsRuntime] > $null; " +
                "$template = [Windows.UI.Notifications.ToastNotificationManager]::GetTemplateContent([Windows.UI.Notifications.ToastTemplateType]::ToastText02); " +
                "$text = $template.GetElementsByTagName('text'); $text.Item(0).AppendChild($template.CreateTextNode($env:PRIDAVIO_NOTIFY_TITLE)); " +
                "$text.Item(1).AppendChild($template.CreateTextNode($env:PRIDAVIO_NOTIFY_BODY)); " +
                "$toast = [Windows.UI.Notifications.ToastNotification]::new($template); " +
                "[Windows.UI.Notifications.ToastNotificationManager]::CreateToastNotifier('Pridavio.Agent').Show($toast)";
            var startInfo = new System.Diagnostics.ProcessStartInfo
            {
                FileName = "powershell",
                UseShellExecute = false,
                CreateNoWindow = true
            };
            startInfo.Environment["PRIDAVIO_NOTIFY_TITLE"] = title;
            startInfo.Environment["PRIDAVIO_NOTIFY_BODY"] = body;
            startInfo.ArgumentList.Add("-NoProfile");
            startInfo.ArgumentList.Add("-Command");
            startInfo.ArgumentList.Add(script);
            System.Diagnostics.Process.Start(startInfo)?.Dispose();
        }
    }
    catch
    {
        // Optional desktop notification failure does not block the wake marker.
    }
}

// Removes the agent's background registration (two scheduled tasks on Windows, two launch agents
// on macOS), then deletes the wake marker and clears the device token while keeping the rest of
// the config. Any exception, such as a missing tool, reports failure with exit 1.
static int Uninstall(string path, AgentConfig cfg)
{
    try
    {
        if (OperatingSystem.IsWindows())
        {
            var deleteAgent = new System.Diagnostics.ProcessStartInfo
            {
                FileName = "schtasks",
                UseShellExecute = false,
                CreateNoWindow = true
            };
            deleteAgent.ArgumentList.Add("/Delete");
            deleteAgent.ArgumentList.Add("/TN");
            deleteAgent.ArgumentList.Add("PridavioHubAgent");
            deleteAgent.ArgumentList.Add("/F");
            // Each deletion waits up to 15 seconds and /F forces it; the exit code is never read,
            // so a task that does not exist does not fail the uninstall.
            System.Diagnostics.Process.Start(deleteAgent)?.WaitForExit(15000);

            var deleteMcp = new System.Diagnostics.ProcessStartInfo
            {
                FileName = "schtasks",
                UseShellExecute = false,
                CreateNoWindow = true
            };
            deleteMcp.ArgumentList.Add("/Delete");
            deleteMcp.ArgumentList.Add("/TN");
            deleteMcp.ArgumentList.Add("PridavioMcpHttp");
            deleteMcp.ArgumentList.Add("/F");
            System.Diagnostics.Process.Start(deleteMcp)?.WaitForExit(15000);
        }
        else if (OperatingSystem.IsMacOS())
        {
            var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            // The launchd domain is gui/<uid>, so the numeric user id is looked up first.
            var uid = GetMacUserId();
            foreach (var label in new[] { "com.pridavio.agent", "com.pridavio.mcp" })
            {
                var plist = Path.Combine(home, "Library", "LaunchAgents", label + ".plist");
                var bootout = new System.Diagnostics.ProcessStartInfo
                {
                    FileName = "/bin/launchctl",
                    UseShellExecute = false,
                    CreateNoWindow = true
                };
                bootout.ArgumentList.Add("bootout");
                bootout.ArgumentList.Add($"gui/{uid}");
                bootout.ArgumentList.Add(plist);
                System.Diagnostics.Process.Start(bootout)?.WaitForExit(15000);

                // The plist is deleted after bootout, and only if it exists.
                if (File.Exists(plist))
                {
                    File.Delete(plist);
                }
            }
        }

        if (File.Exists(GetWakeFile()))
        {
            File.Delete(GetWakeFile());
        }

        // The token is cleared only when a config file exists, so uninstall never creates one.
        // Hub, DeviceId and the cursor stay, and run refuses to start until enroll is repeated.
        if (File.Exists(path))
        {
            cfg.DeviceToken = null;
            SaveConfig(path, cfg);
        }

        Console.WriteLine("상주 Agent 등록을 해제했습니다. 앱 바이너리는 수동으로 지울 수 있습니다.");
        return 0;
    }
    catch (Exception error)
    {
        Console.Error.WriteLine("uninstall 실패: " + error.Message);
        return 1;
    }
}

// Returns the current user's numeric id from id -u, falling back to 501 when the command fails or
// prints something that is not a number.
static int GetMacUserId()
{
    try
    {
        var startInfo = new System.Diagnostics.ProcessStartInfo
        {
            FileName = "/usr/bin/id",
            RedirectStandardOutput = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        startInfo.ArgumentList.Add("-u");
        using var process = System.Diagnostics.Process.Start(startInfo);
        // Standard output is read to the end before waiting, so the child cannot block on a full
        // output pipe.
        var output = process?.StandardOutput.ReadToEnd()?.Trim() ?? "";
        process?.WaitForExit(5000);
        return int.TryParse(output, out var uid) ? uid : 501;
    }
    catch
    {
        return 501;
    }
}

// Serves a one-page form on a random loopback port, opens it in the browser and waits up to ten
// minutes for a submitted code, returning null on timeout or listener failure. The background
// accept loop and this method share tcs; the first non-empty code completes it and later
// submissions are ignored.
static async Task<string?> AcquireEnrollCodeAsync(string hub, string? prefillCode)
{
    // Port 0 lets the system pick a free port, which is read back from LocalEndpoint.
    var listener = new TcpListener(IPAddress.Loopback, 0);
    listener.Start();
    var port = ((IPEndPoint)listener.LocalEndpoint).Port;
    // RunContinuationsAsynchronously keeps a TrySetResult call in a connection handler from
    // running the rest of this method inline on that handler's thread.
    var tcs = new TaskCompletionSource<string?>(TaskCreationOptions.RunContinuationsAsynchronously);
    // The prefilled code is HTML-encoded because it lands inside the input's value attribute.
    var prefill = WebUtility.HtmlEncode((prefillCode ?? "").Trim());
    // The $$ raw string treats single braces in the CSS as text and uses {{...}} for
    // interpolation.
    var html = $$"""
<!DOCTYPE html>
<html lang="ko"><head>
<meta charset="utf-8"/>
<meta name="viewport" content="width=device-width, initial-scale=1"/>
<title>Pridavio 기기 등록</title>
<style>
  body{font:16px/1.5 system-ui,sans-serif;max-width:28rem;margin:2rem auto;padding:0 1rem;color:#1c1915;background:#f4f1ea}
  label{display:block;margin:0.75rem 0 0.25rem}
  input{width:100%;font:inherit;padding:0.5rem;box-sizing:border-box}
  button{margin-top:1rem;font:inherit;padding:0.55rem 1rem;background:#1c1915;color:#fff;border:0;border-radius:8px;cursor:pointer}
  .hint{color:#6b645b;font-size:0.9rem}
</style></head><body>
<h1>Pridavio 기기 등록</h1>
<p class="hint">허브에서 만든 등록 코드를 확인한 뒤 등록을 누르세요. 이 창은 이 PC에서만 열립니다.</p>
<form method="GET" action="/enroll">
  <label for="code">등록 코드</label>
  <input id="code" name="code" required autofocus autocomplete="one-time-code" spellcheck="false" value="{{prefill}}"/>
  <button type="submit">등록</button>
</form>
<p class="hint">허브: {{hub}}</p>
</body></html>
""";
    _ = Task.Run(async () =>
    {
        try
        {
            // IsCompleted is checked only between accepts; the loop actually ends when
            // listener.Stop makes the pending accept throw, which lands in the catch below.
            while (!tcs.Task.IsCompleted)
            {
                var client = await listener.AcceptTcpClientAsync();
                _ = Task.Run(async () =>
                {
                    try
                    {
                        await using var stream = client.GetStream();
                        // leaveOpen leaves closing the network stream to its own using
                        // declaration.
                        using var reader = new StreamReader(stream, Encoding.UTF8, leaveOpen: true);
                        string? requestLine = null;
                        // Header lines are read up to the blank line that ends them, and only the
                        // first one, the request line, is kept, e.g. "GET /enroll?code=AB12
                        // HTTP/1.1".
                        for (string? line; (line = await reader.ReadLineAsync()) is not null;)
                        {
                            requestLine ??= line;
                            if (string.IsNullOrEmpty(line))
                            {
                                break;
                            }
                        }
                        var request = requestLine ?? "";
                        string responseHtml;
                        // Only a GET to /enroll with a query string is treated as a submission;
                        // every other request, including a plain /enroll, gets the form page.
                        if (request.StartsWith("GET /enroll?", StringComparison.Ordinal))
                        {
                            // The target is the second space-separated token of the request line,
                            // e.g. "/enroll?code=AB12".
                            var target = request.Split(' ')[1];
                            var q = target.IndexOf('?', StringComparison.Ordinal);
                            string? code = null;
                            if (q >= 0)
                            {
                                foreach (var pair in target[(q + 1)..].Split('&'))
                                {
                                    // Splitting at the first '=' keeps later '=' characters in the
                                    // value, and if code appears twice the last one wins.
                                    // UnescapeDataString decodes %XX but leaves '+' as it is, so
                                    // "AB%2012" gives "AB 12" while "AB+12" stays "AB+12".
                                    var kv = pair.Split('=', 2);
                                    if (kv.Length == 2 && kv[0] == "code")
                                    {
                                        code = Uri.UnescapeDataString(kv[1]).Trim();
                                    }
                                }
                            }
                            if (!string.IsNullOrWhiteSpace(code))
                            {
                                // Only the first code completes the task; a later submission still
                                // gets the success page but changes nothing.
                                tcs.TrySetResult(code);
                                responseHtml = HttpResponse(200, "<!DOCTYPE html><html lang=\"ko\"><meta charset=\"utf-8\"/><body style=\"font-family:system-ui;padding:2rem\"><p>등록 코드를 받았습니다. 이 창을 닫고 에이전트로 돌아가세요.</p></body></html>");
                            }
                            else
                            {
                                // An empty code gets a 400 page, and the loop keeps waiting.
                                responseHtml = HttpResponse(400, "<!DOCTYPE html><html lang=\"ko\"><meta charset=\"utf-8\"/><body style=\"font-family:system-ui;padding:2rem\"><p>코드가 비었습니다. 다시 입력해 주세요.</p></body></html>");
                            }
                        }
                        else
                        {
                            responseHtml = HttpResponse(200, html);
                        }

                        // The whole response is written in one piece and the connection is then
                        // closed, matching the Connection: close header.
                        await stream.WriteAsync(Encoding.UTF8.GetBytes(responseHtml));
                        client.Close();
                    }
                    catch
                    {
                        client.Close();
                    }
                });
            }
        }
        catch
        {
            // An accept failure, including the one caused by Stop, resolves the wait with null
            // unless a code was already set.
            tcs.TrySetResult(null);
        }
        finally
        {
            listener.Stop();
        }
    });

    var pageUrl = $"http://127.0.0.1:{port}/";
    Console.WriteLine("브라우저에서 등록 코드를 입력하세요: " + pageUrl);
    try
    {
        // Shell execution hands the URL to the default browser; if that fails, the printed URL is
        // the fallback.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
        {
            FileName = pageUrl,
            UseShellExecute = true
        });
    }
    catch
    {
        // User can open the URL manually.
    }

    // After ten minutes the registration completes tcs with null; TrySetResult makes this a no-op
    // if a code came first.
    using var timeout = new CancellationTokenSource(TimeSpan.FromMinutes(10));
    timeout.Token.Register(() => tcs.TrySetResult(null));
    var code = await tcs.Task;
    // Stopping here ends the accept loop without waiting for its background task.
    listener.Stop();
    if (code is null)
    {
        Console.Error.WriteLine("등록 시간(10분)이 지났거나 취소되었습니다.");
    }

    return code;
}

// Builds a complete HTTP/1.1 response. The reason phrase is always "OK", even for 400, and
// Content-Length counts UTF-8 bytes rather than characters, since each Hangul syllable in these
// pages takes 3 bytes.
static string HttpResponse(int status, string body)
{
    var bytes = Encoding.UTF8.GetByteCount(body);
    return $"HTTP/1.1 {status} OK\r\nContent-Type: text/html; charset=utf-8\r\nContent-Length: {bytes}\r\nConnection: close\r\n\r\n{body}";
}

// Pridavio MCP streamable HTTP may return text/event-stream; a single JSON payload is unwrapped from its data lines.
static byte[]? ExtractJsonPayload(byte[] sseBytes)
{
    // An empty input, which is how a live GET stream arrives here, yields null so the caller
    // streams instead.
    if (sseBytes.Length == 0)
    {
        return null;
    }

    var text = Encoding.UTF8.GetString(sseBytes);
    // A body that already starts with [ or { is taken as JSON and returned unchanged, without
    // validation.
    if (text.Length > 0 && (text[0] == '[' || text[0] == '{'))
    {
        return sseBytes;
    }

    var dataLines = new List<string>();
    using var reader = new StringReader(text);
    for (string? line; (line = reader.ReadLine()) is not null;)
    {
        // Both "data: x" and "data:x" give "x"; event:, id: and comment lines are ignored.
        if (line.StartsWith("data:", StringComparison.Ordinal))
        {
            dataLines.Add(line.Length > 5 && line[5] == ' ' ? line[6..] : line[5..]);
        }
    }
    if (dataLines.Count == 0)
    {
        return null;
    }

    // All data lines of the whole stream are joined with newlines. One event split over two lines
    // parses as one JSON value, while two separate events such as {"a":1} and {"b":2} fail to
    // parse and lead to null.
    var joined = string.Join('\n', dataLines).Trim();
    if (joined.Length == 0 || (joined[0] != '[' && joined[0] != '{'))
    {
        return null;
    }

    try
    {
        // The parse only validates; the returned bytes are the joined text re-encoded as UTF-8.
        using var document = JsonDocument.Parse(joined);
        return Encoding.UTF8.GetBytes(joined);
    }
    catch (JsonException)
    {
        return null;
    }
}

// Looks for the client token in this order: PRIDAVIO_HTTP_TOKEN, the file named by
// PRIDAVIO_HTTP_TOKEN_FILE, the config's LocalTokenFile, then .pridavio/http-token.txt under the
// profile. The value is trimmed, and null means none was found.
static string? ReadLocalToken(AgentConfig config)
{
    var inline = Environment.GetEnvironmentVariable("PRIDAVIO_HTTP_TOKEN");
    if (!string.IsNullOrWhiteSpace(inline))
    {
        return inline.Trim();
    }
    var file = Environment.GetEnvironmentVariable("PRIDAVIO_HTTP_TOKEN_FILE");
    if (string.IsNullOrWhiteSpace(file))
    {
        file = config.LocalTokenFile;
    }
    // The default file is tried only when no file was named; a named file that does not exist
    // returns null without falling back.
    if (string.IsNullOrWhiteSpace(file))
    {
        var defaultFile = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            ".pridavio",
            "http-token.txt");
        if (File.Exists(defaultFile))
        {
            file = defaultFile;
        }
    }
    if (string.IsNullOrWhiteSpace(file) || !File.Exists(file))
    {
        return null;
    }
    return File.ReadAllText(file).Trim();
}

// Same lookup as ReadLocalToken with the admin variables, AdminTokenFile in place of
// LocalTokenFile and admin-token.txt as the default; null is allowed and only blocks /pridavio
// requests.
static string? ReadAdminToken(AgentConfig config)
{
    var inline = Environment.GetEnvironmentVariable("PRIDAVIO_ADMIN_TOKEN");
    if (!string.IsNullOrWhiteSpace(inline))
    {
        return inline.Trim();
    }

    var file = Environment.GetEnvironmentVariable("PRIDAVIO_ADMIN_TOKEN_FILE");
    if (string.IsNullOrWhiteSpace(file))
    {
        file = config.AdminTokenFile;
    }

    if (string.IsNullOrWhiteSpace(file))
    {
        var defaultFile = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            ".pridavio",
            "admin-token.txt");
        if (File.Exists(defaultFile))
        {
            file = defaultFile;
        }
    }

    if (string.IsNullOrWhiteSpace(file) || !File.Exists(file))
    {
        return null;
    }

    return File.ReadAllText(file).Trim();
}

// A missing file or a JSON null gives an empty config; malformed JSON throws and stops the program
// before any command runs.
static AgentConfig LoadConfig(string path)
{
    if (!File.Exists(path))
    {
        return new AgentConfig();
    }
    var json = File.ReadAllText(path);
    // Property names are matched as SaveConfig writes them, in the default case-sensitive
    // PascalCase form.
    return JsonSerializer.Deserialize<AgentConfig>(json) ?? new AgentConfig();
}

// Rewrites the whole file from the in-memory object, creating the .pridavio folder if needed;
// enroll, uninstall and the notify loop all save through here.
static void SaveConfig(string path, AgentConfig config)
{
    Directory.CreateDirectory(Path.GetDirectoryName(path)!);
    File.WriteAllText(path, JsonSerializer.Serialize(config, new JsonSerializerOptions { WriteIndented = true }));
}

// Returns the value after the first exact, case-sensitive match of name; the last argument is
// never treated as a flag, so "enroll --code" with nothing after it yields null.
static string? GetArg(string[] args, string name)
{
    for (var index = 0; index < args.Length - 1; index++)
    {
        if (args[index] == name)
        {
            return args[index + 1];
        }
    }
    return null;
}

// Unlike GetArg, the flag is matched case-insensitively, so --GUI also counts.
static bool HasArg(string[] args, string name) =>
    args.Any(arg => string.Equals(arg, name, StringComparison.OrdinalIgnoreCase));
