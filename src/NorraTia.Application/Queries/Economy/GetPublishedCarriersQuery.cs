using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Economy;

/// <summary>
/// Answers the question "which carriers should I interchange with?"<A> Lists
/// published, non-deleted carriers ordered by name, optionally narrowed to a single
/// <see cref="InterchangeAccessPolicy"/>.
/// <para>
/// Tenant scoping is deliberately bypassed for this query: the whole point is a cross-fleet
/// lookup, not "this organization's carriers" — only <i>this</i> one read is deliberately global.
/// </para>
/// </summary>
public record GetPublishedCarriersQuery : IQuery<Result<IReadOnlyList<PublishedCarrierDto>>>
{
    /// <summary>
    /// Optional filter by <b>how easy</b> the carrier is to do business with — NOT
    /// who owns it or whether we're allowed in (that's caller scope / tenant isolation,
    /// never a caller choice). The raw enum name as a string so the API boundary doesn't
    /// need any Domain-layer knowledge to pass a filter through.
    /// </summary>
    public string? InterchangeAccessPolicy { get; init; }

    /// <summary>Max rows returned; 0/negative → the handler's default of 100.</summary>
    public int Limit { get; init; } = 100;
}

public class GetPublishedCarriersQueryHandler : IQueryHandler<GetPublishedCarriersQuery, Result<IReadOnlyList<PublishedCarrierDto>>>
{
    private readonly IApplicationDbContext _context;

    public GetPublishedCarriersQueryHandler(IApplicationDbContext context)
        => _context = context;

    public async Task<Result<IReadOnlyList<PublishedCarrierDto>>> HandleAsync(GetPublishedCarriersQuery query, CancellationToken cancellationToken = default)
    {
        var limit = query.Limit <= 0 ? 100 : query.Limit;

        InterchangeAccessPolicy? policyFilter = null;
        if (!string.IsNullOrWhiteSpace(query.InterchangeAccessPolicy))
        {
            if (!Enum.TryParse<InterchangeAccessPolicy>(query.InterchangeAccessPolicy, out var parsed))
                return Result<IReadOnlyList<PublishedCarrierDto>>.Failure($"Unknown InterchangeAccessPolicy '{query.InterchangeAccessPolicy}'.");
            policyFilter = parsed;
        }

        var carriers = await _context.Carriers.IgnoreQueryFilters() // Deliberately global — see class doc.
            .Where(c => c.DeletedAt == null && c.IsPublished)
            .Where(c => policyFilter == null || c.InterchangeAccessPolicy == policyFilter)
            .OrderBy(c => c.Name)
            .Take(limit)
            .Select(c => new PublishedCarrierDto
            {
                Id = c.Id,
                Name = c.Name,
                ReportingMark = c.ReportingMark,
                OrganizationId = c.OrganizationId,
                InterchangeAccessPolicy = c.InterchangeAccessPolicy.ToString(),
                ModesOperatedJson = c.ModesOperatedJson,
            })
            .ToListAsync(cancellationToken);

        return Result<IReadOnlyList<PublishedCarrierDto>>.Success(carriers);
    }
}
