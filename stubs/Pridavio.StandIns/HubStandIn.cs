// Stand-in for the Pridavio hub, which is not in this repository. It keeps everything in memory and
// does the hub's side of the agent's protocol: enrollment codes, the poll/reply relay of requests to a
// device, and agent_thread notifications. The /operator routes are for the person or test driving it.
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Channels;

namespace Pridavio.StandIns;

public static class HubStandIn
{
    private static readonly TimeSpan CodeLifetime = TimeSpan.FromMinutes(10);
    private static readonly TimeSpan PollHold = TimeSpan.FromSeconds(25);

    public static WebApplication Create(int port)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, port));
        builder.Logging.ClearProviders();
        var app = builder.Build();

        var codes = new ConcurrentDictionary<string, DateTimeOffset>();
        var devices = new ConcurrentDictionary<string, Device>();
        var calls = new ConcurrentDictionary<string, Call>();
        long lastEventId = 0;

        Device? Authenticate(HttpContext context)
        {
            var header = context.Request.Headers.Authorization.ToString();
            return header.StartsWith("Bearer ", StringComparison.Ordinal)
                ? devices.Values.FirstOrDefault(device => device.Token == header["Bearer ".Length..].Trim())
                : null;
        }

        // --- operator side ---

        app.MapPost("/operator/codes", () =>
        {
            var code = RandomNumberGenerator.GetString("ABCDEFGHJKLMNPQRSTUVWXYZ23456789", 8);
            codes[code] = DateTimeOffset.UtcNow;
            return Results.Json(new { code });
        });

        // Sends the request (method, path below /relay, headers, body) to the device and answers with its reply.
        app.Map("/operator/devices/{deviceId}/relay/{**path}", async (string deviceId, string? path, HttpContext context) =>
        {
            if (!devices.TryGetValue(deviceId, out var device))
            {
                context.Response.StatusCode = StatusCodes.Status404NotFound;
                return;
            }

            var id = Guid.NewGuid().ToString("N");
            using var body = new MemoryStream();
            await context.Request.Body.CopyToAsync(body);
            var headers = context.Request.Headers
                .Where(header => header.Key is not ("Host" or "Content-Length"))
                .ToDictionary(header => header.Key, header => header.Value.ToString());
            var call = new Call(device);
            calls[id] = call;
            device.Queue.Writer.TryWrite(JsonSerializer.Serialize(new
            {
                t = "req",
                id,
                method = context.Request.Method,
                path = "/" + path + context.Request.QueryString,
                headers,
                body = Convert.ToBase64String(body.ToArray()),
            }));
            try
            {
                var reply = await call.Done.Task.WaitAsync(context.RequestAborted);
                context.Response.StatusCode = reply.Status;
                foreach (var header in reply.Headers)
                {
                    context.Response.Headers[header.Key] = header.Value;
                }
                await context.Response.Body.WriteAsync(reply.Body, context.RequestAborted);
                // A streamed reply is passed on chunk by chunk until the device ends it.
                await foreach (var chunk in call.Chunks.Reader.ReadAllAsync(context.RequestAborted))
                {
                    await context.Response.Body.WriteAsync(chunk, context.RequestAborted);
                    await context.Response.Body.FlushAsync(context.RequestAborted);
                }
            }
            catch (OperationCanceledException)
            {
                device.Queue.Writer.TryWrite(JsonSerializer.Serialize(new { t = "cancel", id }));
            }
            finally
            {
                calls.TryRemove(id, out _);
            }
        });

        app.MapPost("/operator/devices/{deviceId}/agent-thread", (string deviceId, ThreadEvent input) =>
        {
            if (!devices.TryGetValue(deviceId, out var device))
            {
                return Results.NotFound();
            }

            var added = input with { Id = Interlocked.Increment(ref lastEventId) };
            lock (device)
            {
                device.Events.Add(added);
                device.EventAdded.TrySetResult();
                device.EventAdded = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            }
            return Results.Json(added);
        });

        // --- device side ---

        app.MapPost("/api/devices/enroll", (EnrollRequest request) =>
        {
            if (string.IsNullOrWhiteSpace(request.Code)
                || !codes.TryRemove(request.Code.Trim(), out var created)
                || DateTimeOffset.UtcNow - created >= CodeLifetime)
            {
                return Results.BadRequest(new { error = "invalid_or_used_code" });
            }

            var device = new Device(
                "dev-" + RandomNumberGenerator.GetHexString(12, lowercase: true),
                RandomNumberGenerator.GetHexString(64, lowercase: true));
            devices[device.Id] = device;
            return Results.Json(new { deviceToken = device.Token, deviceId = device.Id });
        });

        app.MapPost("/api/devices/poll", async (HttpContext context) =>
        {
            var device = Authenticate(context);
            if (device is null)
            {
                return Results.Unauthorized();
            }

            using var hold = CancellationTokenSource.CreateLinkedTokenSource(context.RequestAborted);
            hold.CancelAfter(PollHold);
            try
            {
                return Results.Content(await device.Queue.Reader.ReadAsync(hold.Token), "application/json");
            }
            catch (OperationCanceledException)
            {
                return Results.NoContent();
            }
        });

        app.MapPost("/api/devices/reply", async (HttpContext context) =>
        {
            var device = Authenticate(context);
            if (device is null)
            {
                return Results.Unauthorized();
            }

            using var reply = await JsonDocument.ParseAsync(context.Request.Body);
            var root = reply.RootElement;
            var id = root.TryGetProperty("id", out var idProp) ? idProp.GetString() : null;
            if (id is null || !calls.TryGetValue(id, out var call) || call.Device != device)
            {
                return Results.NotFound();
            }

            byte[] Body() => root.TryGetProperty("body", out var bodyProp) ? Convert.FromBase64String(bodyProp.GetString() ?? "") : [];
            switch (root.GetProperty("t").GetString())
            {
                case "res":
                    call.Done.TrySetResult(new Reply(root.GetProperty("status").GetInt32(), Headers(root), Body()));
                    call.Chunks.Writer.TryComplete();
                    break;
                case "res-start":
                    call.Done.TrySetResult(new Reply(root.GetProperty("status").GetInt32(), Headers(root), []));
                    break;
                case "res-chunk":
                    call.Chunks.Writer.TryWrite(Body());
                    break;
                case "res-end":
                    call.Chunks.Writer.TryComplete();
                    break;
                case "res-error":
                    var message = root.TryGetProperty("message", out var messageProp) ? messageProp.GetString() : null;
                    call.Done.TrySetResult(new Reply(
                        StatusCodes.Status502BadGateway,
                        new Dictionary<string, string> { ["Content-Type"] = "application/json" },
                        JsonSerializer.SerializeToUtf8Bytes(new { error = "device_error", message })));
                    call.Chunks.Writer.TryComplete();
                    break;
                default:
                    return Results.BadRequest();
            }
            return Results.Json(new { ok = true });
        });

        app.MapGet("/api/devices/agent-thread-notify", async (HttpContext context, long afterId = 0, int waitMs = 0, int limit = 50) =>
        {
            var device = Authenticate(context);
            if (device is null)
            {
                return Results.Unauthorized();
            }

            var deadline = DateTimeOffset.UtcNow.AddMilliseconds(waitMs);
            while (true)
            {
                Task added;
                List<ThreadEvent> events;
                lock (device)
                {
                    events = device.Events.Where(item => item.Id > afterId).Take(Math.Max(1, limit)).ToList();
                    added = device.EventAdded.Task;
                }

                var left = deadline - DateTimeOffset.UtcNow;
                if (events.Count > 0 || left <= TimeSpan.Zero)
                {
                    return Results.Json(new { afterId = events.Count > 0 ? events[^1].Id : afterId, events });
                }
                await Task.WhenAny(added, Task.Delay(left, context.RequestAborted));
                context.RequestAborted.ThrowIfCancellationRequested();
            }
        });

        return app;
    }

    private static Dictionary<string, string> Headers(JsonElement root) =>
        root.TryGetProperty("headers", out var headers) && headers.ValueKind == JsonValueKind.Object
            ? headers.EnumerateObject().ToDictionary(header => header.Name, header => header.Value.GetString() ?? "")
            : [];

    private sealed record EnrollRequest(string? Code, string? Hostname, string? Os, string? Name);

    private sealed record ThreadEvent(long Id, string? ThreadId, string? Topic, string? Kind, string? Preview, long MessageSeq);

    private sealed record Reply(int Status, Dictionary<string, string> Headers, byte[] Body);

    private sealed class Device(string id, string token)
    {
        public string Id { get; } = id;
        public string Token { get; } = token;
        public Channel<string> Queue { get; } = Channel.CreateUnbounded<string>();
        public List<ThreadEvent> Events { get; } = [];
        public TaskCompletionSource EventAdded { get; set; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
    }

    private sealed class Call(Device device)
    {
        public Device Device { get; } = device;
        public TaskCompletionSource<Reply> Done { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public Channel<byte[]> Chunks { get; } = Channel.CreateUnbounded<byte[]>();
    }
}
