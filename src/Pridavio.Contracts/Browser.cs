/*
 * Records describing browser candidates and their tabs.
 */
namespace Pridavio.Contracts;

public sealed record BrowserCandidate(int Pid, string Title, int? Port, string? Profile)
{
    /// <summary>
    /// Without a positive pid, the negated port is used (9222 gives -9222), otherwise zero.
    /// </summary>
    public int Identity => Pid > 0 ? Pid : -(Port ?? 0);
}

public sealed record BrowserTab(string Id, string Url, string Title);
