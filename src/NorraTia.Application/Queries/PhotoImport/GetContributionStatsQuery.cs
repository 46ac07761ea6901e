using System;
using System.Collections.Generic;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.PhotoImport;

/// <summary>
/// Query to retrieve a user's contribution statistics.
/// Shows total contributions, accepted count, points earned, rank, and badges.
/// </summary>
public class GetContributionStatsQuery : IQuery<ContributionStatsResult>
{
    public Guid UserId { get; set; }
}

public class ContributionStatsResult
{
    public int TotalContributions { get; set; }
    public int AcceptedContributions { get; set; }
    public int ContributionPoints { get; set; }
    /// <summary>
    /// A user with no contributions starts at the Novice rank, with zero counts and no badges.
    /// </summary>
    public string Rank { get; set; } = "Novice";
    /// <summary>
    /// Initialised empty so callers never see null when no badges have been earned.
    /// </summary>
    public List<string> BadgesEarned { get; set; } = new();
}
