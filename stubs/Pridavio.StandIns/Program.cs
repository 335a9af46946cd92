// Starts one of the stand-ins for the servers the agent talks to (see HubStandIn.cs and McpStandIn.cs):
//   hub PORT
//   mcp PORT (--token TOKEN | --token-file FILE) [--admin-token TOKEN | --admin-token-file FILE]
using Pridavio.StandIns;

if (args.Length < 2 || !int.TryParse(args[1], out var port) || args[0] is not ("hub" or "mcp"))
{
    Console.Error.WriteLine("usage: hub PORT | mcp PORT (--token TOKEN | --token-file FILE) [--admin-token TOKEN | --admin-token-file FILE]");
    return 1;
}

WebApplication app;
if (args[0] == "hub")
{
    app = HubStandIn.Create(port);
}
else
{
    var clientToken = Value("--token", "--token-file");
    if (string.IsNullOrWhiteSpace(clientToken))
    {
        Console.Error.WriteLine("mcp needs --token or --token-file");
        return 1;
    }
    app = McpStandIn.Create(port, clientToken, Value("--admin-token", "--admin-token-file"));
}

await app.StartAsync();
Console.WriteLine($"{args[0]} stand-in listening on {string.Join(", ", app.Urls)}");
await app.WaitForShutdownAsync();
return 0;

string? Value(string name, string fileName)
{
    var index = Array.IndexOf(args, name);
    if (index >= 0 && index + 1 < args.Length)
    {
        return args[index + 1].Trim();
    }
    index = Array.IndexOf(args, fileName);
    return index >= 0 && index + 1 < args.Length ? File.ReadAllText(args[index + 1]).Trim() : null;
}
