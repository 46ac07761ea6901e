using NorraTia.Domain.Models.Content;

namespace NorraTia.Application.Interfaces.Content;

/// <summary>
/// The delivery boundary for a .rsc envelope. ONLY a parsed, contract-verified
/// envelope ever crosses out of Application to a consumer (closed question:
/// parse first, deliver a validated object).
///
/// Implementations live on the far side of the boundary. This interface is
/// the contract they implement, and Domain/content/bundle/_conformance/ is the
/// shared corpus that both sides replay.
/// </summary>
public interface IContentBundleParser
{
    /// <summary>
    /// Takes the uploaded JSON as text; callers deliver only what the result reports as
    /// contract-verified.
    /// </summary>
    Task<ContentBundleParseResult> ParseAsync(string uploadedJson, CancellationToken ct);
}
