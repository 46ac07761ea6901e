namespace NorraTia.Application.Services.RuleSources;

/// <summary>
/// Fetches a regulation part from the eCFR.
/// </summary>
public interface IEcfrRuleSourceClient
{
    /// <summary>
    /// Returns the raw response; IEcfrPartParser turns it into a structured document.
    /// </summary>
    Task<EcfrPartRawResponse> FetchPartAsync(EcfrPartRequest request, CancellationToken cancellationToken = default);
}
