namespace NorraTia.Application.Services.RuleSources;

/// <summary>
/// Parses a raw eCFR part response into a structured document.
/// </summary>
public interface IEcfrPartParser
{
    /// <summary>
    /// Pure parsing step; the request is passed along so the parsed document can be tied to what
    /// was asked for.
    /// </summary>
    EcfrPartDocument Parse(EcfrPartRawResponse response, EcfrPartRequest request);
}
