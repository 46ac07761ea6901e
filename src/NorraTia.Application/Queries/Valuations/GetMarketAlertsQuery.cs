using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Valuations;

/// <summary>
/// Query to get active market price change alerts for the organization.
/// </summary>
public class GetMarketAlertsQuery : IQuery<List<MarketAlertDto>> { }
