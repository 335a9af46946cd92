using System;
using System.Globalization;
using System.Linq;
using System.Threading;

namespace Pridavio.Contracts;

/// <summary>
/// Ambient "which client is making these calls" and "which tool requested
/// them". A caller name can be set for a scope with <see cref="Use"/>, or
/// supplied per request through <see cref="RequestCaller"/>; the requester
/// label likewise through <see cref="UseRequester"/> or
/// <see cref="RequestRequester"/>.
/// </summary>
public static class SafetyCaller
{
    /// <summary>Calls with no request envelope and no scoped caller.</summary>
    public const string StdioName = "stdio";

    /// <summary>
    /// The operator's own trusted admin client.
    /// </summary>
    public const string AdminName = "admin";

    /// <summary>
    /// The operator's own local planner.
    /// </summary>
    public const string LocalPromptName = "local-prompt";

    /// <summary>
    /// Cap on the sanitized requester label length, applied after the
    /// control/format strip -- see <see cref="SanitizeRequester"/>.
    /// </summary>
    public const int MaxRequesterLength = 80;

    // Per-request caller provider, consulted when no Use(...) scope is active.
    public static Func<string>? RequestCaller { get; set; }

    private static readonly AsyncLocal<string?> Ambient = new();

    // The tool that issued the current request. AsyncLocal rather than a
    // global so parallel flows cannot overwrite each other's label.
    private static readonly AsyncLocal<string?> AmbientRequester = new();

    /// <summary>
    /// Per-request requester label provider, consulted when no
    /// <see cref="UseRequester"/> scope is active. Its value is passed through
    /// <see cref="SanitizeRequester"/> before it is returned by
    /// <see cref="Requester"/>.
    /// </summary>
    public static Func<string?>? RequestRequester { get; set; }

    /// <summary>
    /// Scopes the requester label for the current flow. The label is
    /// sanitized; disposing the returned scope restores the previous label.
    /// </summary>
    public static IDisposable UseRequester(string? label)
    {
        var previous = AmbientRequester.Value;
        AmbientRequester.Value = SanitizeRequester(label);
        return new RequesterScope(previous);
    }

    /// <summary>
    /// Strips control and format characters (e.g. \n, \t, U+202E), trims the
    /// result and caps it at <see cref="MaxRequesterLength"/>. Returns null for
    /// a null, blank or fully stripped input.
    /// </summary>
    public static string? SanitizeRequester(string? label)
    {
        if (string.IsNullOrWhiteSpace(label))
        {
            return null;
        }

        var stripped = new string(label.Where(ch =>
            !char.IsControl(ch) &&
            CharUnicodeInfo.GetUnicodeCategory(ch) != UnicodeCategory.Format).ToArray()).Trim();

        if (stripped.Length == 0)
        {
            return null;
        }

        return stripped.Length > MaxRequesterLength ? stripped[..MaxRequesterLength] : stripped;
    }

    /// <summary>
    /// Scopes the caller name for the current flow. Disposing the returned
    /// scope restores the previous name.
    /// </summary>
    public static IDisposable Use(string name)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        var previous = Ambient.Value;
        Ambient.Value = name;
        return new Scope(previous);
    }

    // An explicit Use(...) scope wins; otherwise the wired RequestCaller
    // provider; otherwise StdioName.
    public static string Current =>
        !string.IsNullOrEmpty(Ambient.Value) ? Ambient.Value! :
        RequestCaller?.Invoke() is { Length: > 0 } requested ? requested :
        StdioName;

    // An explicit UseRequester(...) scope wins; otherwise the wired
    // RequestRequester provider; otherwise null (never a synthetic name).
    public static string? Requester =>
        AmbientRequester.Value ?? SanitizeRequester(RequestRequester?.Invoke());

    private sealed class Scope(string? previous) : IDisposable
    {
        private bool _disposed;

        public void Dispose()
        {
            if (_disposed) { return; }
            _disposed = true;
            SafetyCaller.Ambient.Value = previous;
        }
    }

    private sealed class RequesterScope(string? previous) : IDisposable
    {
        private bool _disposed;

        public void Dispose()
        {
            if (_disposed) { return; }
            _disposed = true;
            SafetyCaller.AmbientRequester.Value = previous;
        }
    }
}
