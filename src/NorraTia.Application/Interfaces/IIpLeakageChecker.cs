/*
 * Checks a piece of text and returns an IP leakage result.
 */
namespace NorraTia.Application.Interfaces;

public interface IIpLeakageChecker
{
    Task<IpLeakageResult> CheckAsync(string text, CancellationToken ct);
}
