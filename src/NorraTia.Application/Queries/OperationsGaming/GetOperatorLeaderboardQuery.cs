/*
 * Carries a leaderboard request whose type defaults to "Points" and whose result limit defaults to
 * 100.
 */
using NorraTia.Application.DTOs;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.OperationsGaming;

public class GetOperatorLeaderboardQuery : IQuery<List<OperatorLeaderboardEntryDto>>
{
    public string LeaderboardType { get; set; } = "Points";
    public int Limit { get; set; } = 100;
}
