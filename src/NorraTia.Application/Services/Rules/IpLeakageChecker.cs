using NorraTia.Application.Interfaces;

namespace NorraTia.Application.Services.Rules;

/// <summary>
/// No-op IP leakage checker (MVP). Always reports no leakage.
/// </summary>
public sealed class IpLeakageChecker : IIpLeakageChecker
{
    /// <summary>
    /// Returns a completed task on every call, whatever the text or token, and always reports no
    /// leakage.
    /// </summary>
    public Task<IpLeakageResult> CheckAsync(string text, CancellationToken ct)
        => Task.FromResult(new IpLeakageResult(false, 0, null, null));
}
