/*
 * Resolves the detail card for one item under the current tenant. A "Settlement" tag, matched
 * case-insensitively, first looks for a settlement dispute the tenant owns or raised. If that
 * finds nothing, or the tag is anything else, it looks for the tenant's non-deleted capital
 * program with that id. If neither matches, it returns a placeholder. Every path returns Success,
 * and both lookups are untracked projections of only the columns the card needs.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.RailCommand.Roles;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.RailCommand.Roles.Cfo;

/// <summary>
/// Hydrates the real detail of a treasury / capital-access request: a settlement-dispute
/// review or a capital-program financing decision. Read-only and tenant-scoped.
/// </summary>
public class GetCfoBondIssuanceDetailQueryHandler : IQueryHandler<GetCfoBondIssuanceDetailQuery, Result<CfoBondIssuanceDetailDto>>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;

    public GetCfoBondIssuanceDetailQueryHandler(IApplicationDbContext context, ITenantService tenantService)
    {
        _context = context;
        _tenantService = tenantService;
    }

    public async Task<Result<CfoBondIssuanceDetailDto>> HandleAsync(GetCfoBondIssuanceDetailQuery query, CancellationToken cancellationToken = default)
    {
        // An empty tenant id skips both lookups, so the caller always gets the placeholder card.
        var organizationId = _tenantService.GetCurrentTenantId();

        // A Settlement tag resolves against a settlement dispute the tenant owns or raised.
        if (organizationId != Guid.Empty
            && string.Equals(query.Tag, "Settlement", StringComparison.OrdinalIgnoreCase)
            && query.ItemId != Guid.Empty)
        {
            // FirstOrDefaultAsync yields null when the id is unknown or the tenant is neither the
            // batch owner nor the raiser. Execution then falls through to the capital-program
            // lookup instead of failing.
            var dispute = await _context.SettlementDisputes.AsNoTracking()
                .Where(d => d.Id == query.ItemId
                            && (d.BatchOwnerOrganizationId == organizationId || d.RaisedByOrganizationId == organizationId))
                .Select(d => new
                {
                    d.Id,
                    d.Reason,
                    d.Note,
                    d.Status,
                    d.RaisedAt,
                })
                .FirstOrDefaultAsync(cancellationToken);

            if (dispute is not null)
            {
                // RaisedAt is formatted as abbreviated month, day without a leading zero and
                // four-digit year, using the current culture.
                var facts = new List<CsuiteFactDto>
                {
                    new("Reason", dispute.Reason),
                    new("Status", dispute.Status),
                    new("Raised", dispute.RaisedAt.ToString("MMM d, yyyy")),
                };
                // Note is appended only when it has non-whitespace text, so the card shows three
                // or four facts.
                if (!string.IsNullOrWhiteSpace(dispute.Note)) facts.Add(new("Note", dispute.Note));

                return Result<CfoBondIssuanceDetailDto>.Success(new CfoBondIssuanceDetailDto(
                    dispute.Id,
                    Tag: "Settlement",
                    Title: "Settlement dispute",
                    Body: "A counterparty has disputed a clearing-bank line. Accept the adjustment, reject and let the line stand, or hold.",
                    Facts: facts,
                    Actions: new[] { "Accept adjustment", "Reject dispute", "Flag covenant risk", "Hold for review" }));
            }
        }

        // Otherwise the id resolves against the tenant's capital program — a financing
        // decision on capital expenditure (hedge, refinance, approve a line item, or defer).
        // An unrelated/foreign id fails the tenant filter and falls through.
        if (organizationId != Guid.Empty && query.ItemId != Guid.Empty)
        {
            // Soft-deleted programs, those with DeletedAt set, are excluded. A program id owned by
            // another organization also returns null here.
            var program = await _context.CapitalPrograms.AsNoTracking()
                .Where(p => p.OrganizationId == organizationId && p.DeletedAt == null && p.Id == query.ItemId)
                .Select(p => new
                {
                    p.Id,
                    p.Name,
                    p.Category,
                    p.Status,
                    p.BudgetAmount,
                    p.SpentAmount,
                    p.PctComplete,
                })
                .FirstOrDefaultAsync(cancellationToken);

            if (program is not null)
            {
                // A missing budget or spend counts as zero, so the gap is still computed. For
                // example, a budget of 500000 with 620000 spent gives a gap of -120000, which "C0"
                // renders as a negative whole-unit amount in the current culture's currency
                // format.
                var budget = program.BudgetAmount ?? 0m;
                var spent = program.SpentAmount ?? 0m;
                var gap = budget - spent;
                var facts = new List<CsuiteFactDto>
                {
                    new("Category", program.Category.ToString()),
                    new("Status", program.Status.ToString()),
                    new("Budget", budget.ToString("C0")),
                    new("Spent", spent.ToString("C0")),
                    new("Financing gap", gap.ToString("C0")),
                };

                // The tag is always "Bond" here, whatever the query tag was. A Settlement request
                // that found no dispute but matches a program id therefore comes back tagged Bond.
                return Result<CfoBondIssuanceDetailDto>.Success(new CfoBondIssuanceDetailDto(
                    program.Id,
                    Tag: "Bond",
                    Title: program.Name,
                    Body: "Financing decision for a capital program. Authorize the issuance to fund the gap, or defer the capex.",
                    Facts: facts,
                    Actions: new[] { "Authorize hedge", "Refinance tranche", "Approve capex line item", "Defer capex" }));
            }
        }

        // No backing record — the route is hydratable as "not found" rather than synthesized.
        return Result<CfoBondIssuanceDetailDto>.Success(new CfoBondIssuanceDetailDto(
            query.ItemId,
            query.Tag,
            Title: "Treasury detail unavailable",
            Body: "No backing financing record was found for this item.",
            Facts: Array.Empty<CsuiteFactDto>(),
            Actions: Array.Empty<string>()));
    }
}
