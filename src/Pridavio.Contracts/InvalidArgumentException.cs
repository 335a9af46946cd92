namespace Pridavio.Contracts;

/// <summary>
/// Thrown when a tool argument is not one of the values it accepts.
/// </summary>
public sealed class InvalidArgumentException : Exception
{
    public InvalidArgumentException(string message, string[] allowed)
        : base(message)
    {
        Allowed = allowed;
        Payload = PridavioJson.Serialize(new
        {
            ok = false,
            allowed,
            message,
        });
    }

    public string[] Allowed { get; }
    public string Payload { get; }
}
