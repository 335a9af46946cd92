/// <summary>
/// Holds the agent's saved settings, read from and written back to its JSON config file; every
/// value is null until set.
/// </summary>
internal sealed class AgentConfig
{
    public string? Hub { get; set; }
    public string? DeviceToken { get; set; }
    public string? DeviceId { get; set; }
    public string? LocalMcp { get; set; }
    public string? LocalTokenFile { get; set; }
    public string? AdminTokenFile { get; set; }
    public long? NotifyAfterId { get; set; }
}
