/*
 * Plain result object for a user's collection statistics, with a success flag defaulting to true
 * and separate counts per asset category.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Users;

public class GetUserCollectionStatsResult
{
    public bool IsSuccess { get; set; } = true;
    public int TotalAssets { get; set; }
    public int Locomotives { get; set; }
    public int FreightCars { get; set; }
    public int PassengerCars { get; set; }
    public int Photos { get; set; }
}
