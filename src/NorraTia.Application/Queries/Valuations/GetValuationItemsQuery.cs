using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Valuations;

/// <summary>
/// Query to get a list of items that can be valued
/// </summary>
public class GetValuationItemsQuery : IQuery<List<ValuationItemDto>>
{
    // No parameters needed for basic query
}
