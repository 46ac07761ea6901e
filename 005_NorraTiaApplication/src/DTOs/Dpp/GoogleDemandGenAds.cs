namespace NorraTia.Application.DTOs.Dpp;

/// <summary>
/// A single-image Demand Gen ad.
/// </summary>
public class GoogleDemandGenImageAd
{
}

/// <summary>
/// A carousel Demand Gen ad.
/// </summary>
public class GoogleDemandGenCarouselAd
{
}
