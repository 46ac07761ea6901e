/*
 * Query for trending valuations, where Limit defaults to five.
 */
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Valuations;

public class GetTrendingValuationsQuery : IQuery<List<TrendingValuationDto>>
{
    public int Limit { get; set; } = 5;
}
