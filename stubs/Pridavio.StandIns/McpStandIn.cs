// Stand-in for the local Pridavio MCP HTTP server, the desktop-control server, which is not in this
// repository. It controls nothing: it checks the client and admin bearer tokens and echoes what it
// receives, so that the agent's relay can run against it.
using System.Net;
using System.Text.Json.Nodes;

namespace Pridavio.StandIns;

public static class McpStandIn
{
    public static WebApplication Create(int port, string clientToken, string? adminToken)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, port));
        builder.Logging.ClearProviders();
        var app = builder.Build();

        static bool Bearer(HttpContext context, string? token) =>
            !string.IsNullOrWhiteSpace(token)
            && context.Request.Headers.Authorization.ToString() == "Bearer " + token;

        // JSON-RPC: the result echoes the method, params and headers received.
        app.MapPost("/mcp", async (HttpContext context) =>
        {
            if (!Bearer(context, clientToken))
            {
                return Results.Unauthorized();
            }
            if (context.Request.ContentType?.StartsWith("application/json", StringComparison.OrdinalIgnoreCase) != true)
            {
                return Results.StatusCode(StatusCodes.Status415UnsupportedMediaType);
            }

            var request = await JsonNode.ParseAsync(context.Request.Body) as JsonObject;
            var method = request?["method"]?.GetValue<string>();
            if (method is null)
            {
                return Results.BadRequest();
            }

            var headers = new JsonObject();
            foreach (var header in context.Request.Headers.Where(header => header.Key != "Authorization"))
            {
                headers[header.Key] = header.Value.ToString();
            }
            var reply = new JsonObject
            {
                ["jsonrpc"] = "2.0",
                ["id"] = request!["id"]?.DeepClone(),
                ["result"] = new JsonObject { ["method"] = method, ["params"] = request["params"]?.DeepClone(), ["headers"] = headers },
            }.ToJsonString();
            if (method == "initialize")
            {
                context.Response.Headers["Mcp-Session-Id"] = Guid.NewGuid().ToString("N");
            }

            var accept = context.Request.Headers.Accept.ToString();
            return accept.Contains("text/event-stream") && !accept.Contains("application/json")
                ? Results.Text($"event: message\ndata: {reply}\n\n", "text/event-stream")
                : Results.Text(reply, "application/json");
        });

        // The server-to-client stream: a plain-text event that names the session, then it stays open until the client leaves.
        app.MapGet("/mcp", async (HttpContext context) =>
        {
            if (!Bearer(context, clientToken))
            {
                context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                return;
            }
            if (!context.Request.Headers.Accept.ToString().Contains("text/event-stream"))
            {
                context.Response.StatusCode = StatusCodes.Status405MethodNotAllowed;
                return;
            }

            var session = context.Request.Headers["Mcp-Session-Id"].ToString();
            context.Response.ContentType = "text/event-stream";
            await context.Response.WriteAsync($"event: open\ndata: session {(session.Length > 0 ? session : "none")}\n\n");
            await context.Response.Body.FlushAsync();
            try
            {
                await Task.Delay(Timeout.Infinite, context.RequestAborted);
            }
            catch (OperationCanceledException)
            {
                // The client left; the stream ends here.
            }
        });

        app.Map("/pridavio/{**rest}", async (HttpContext context) =>
        {
            if (!Bearer(context, adminToken))
            {
                return Results.Unauthorized();
            }

            var body = await new StreamReader(context.Request.Body).ReadToEndAsync();
            return Results.Json(new { ok = true, method = context.Request.Method, path = context.Request.Path.Value, body });
        });

        return app;
    }
}
