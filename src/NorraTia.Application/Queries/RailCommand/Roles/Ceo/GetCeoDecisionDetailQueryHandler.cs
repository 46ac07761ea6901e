/*
 * Builds the CEO's detail view for one decision item by branching on the query's tag, matched
 * without regard to case. A "Capital" tag loads a capital program owned by the current tenant that
 * is not soft-deleted. An "Escalation" tag loads a settlement dispute where the tenant is either
 * the batch owner or the party that raised it. Each found record becomes a DTO with fixed text, a
 * list of facts and action labels. An empty tenant or item id, an unknown tag or a missing row all
 * fall through to a generic briefing marked approximate, so every return path is a success result.
 */
using NorraTia.SharedKernel;

using Microsoft.EntityFrameworkCore;

using NorraTia.Application.Common;
using NorraTia.Application.DTOs;
using NorraTia.Application.DTOs.RailCommand.Roles;
using NorraTia.Domain.Entities.RailCommand.Engineering;
using NorraTia.Domain.Entities.Economy;

namespace NorraTia.Application.Queries.RailCommand.Roles.Ceo;

/// <summary>
/// Hydrates a C-suite decision card into the CEO's single decision detail.
/// </summary>
public class GetCeoDecisionDetailQueryHandler
    : IQueryHandler<GetCeoDecisionDetailQuery, Result<CeoDecisionDetailDto>>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;

    public GetCeoDecisionDetailQueryHandler(
        IApplicationDbContext context,
        ITenantService tenantService)
    {
        _context = context;
        _tenantService = tenantService;
    }

    public async Task<Result<CeoDecisionDetailDto>> HandleAsync(
        GetCeoDecisionDetailQuery query,
        CancellationToken cancellationToken = default)
    {
        // An empty tenant id skips both lookups and leads straight to the briefing fallback.
        var organizationId = _tenantService.GetCurrentTenantId();

        // Capital — a capital program of the current organization.
        if (organizationId != Guid.Empty
            && string.Equals(query.Tag, "Capital", StringComparison.OrdinalIgnoreCase)
            && query.ItemId != Guid.Empty)
        {
            // Filtering on organization and DeletedAt makes another tenant's id or a deleted
            // program give null, which falls through to the briefing instead of an error. The
            // anonymous projection reads only the columns used below.
            var program = await _context.CapitalPrograms
                .AsNoTracking()
                .Where(p => p.OrganizationId == organizationId && p.DeletedAt == null && p.Id == query.ItemId)
                .Select(p => new
                {
                    p.Id, p.Name, p.Category, p.Status, p.BudgetAmount, p.SpentAmount, p.PctComplete,
                })
                .FirstOrDefaultAsync(cancellationToken);

            if (program is not null)
            {
                // A null budget or spent amount is shown as zero. "C0" formats as currency in the
                // current culture with no decimals, so 1250000.4 becomes "$1,250,000" under en-US.
                // PctComplete is printed as stored, so 40 becomes "40%".
                var facts = new List<CsuiteFactDto>
                {
                    new("Category", program.Category.ToString()),
                    new("Status", program.Status.ToString()),
                    new("Budget", (program.BudgetAmount ?? 0m).ToString("C0")),
                    new("Spent", (program.SpentAmount ?? 0m).ToString("C0")),
                    new("Complete", $"{program.PctComplete}%"),
                };
                // IsApprox is false because every fact comes from a stored record.
                return Result<CeoDecisionDetailDto>.Success(new CeoDecisionDetailDto(
                    program.Id,
                    "Capital",
                    program.Name,
                    "Capital allocation decision. Review the program against the strategic plan and the budget envelope.",
                    "Action",
                    facts,
                    new[] { "Approve capital plan", "Recommend to Board", "Reallocate capital between divisions", "Defer" },
                    IsApprox: false));
            }
        }

        // Escalations — a settlement dispute raised by or against this organization.
        if (organizationId != Guid.Empty
            && string.Equals(query.Tag, "Escalation", StringComparison.OrdinalIgnoreCase)
            && query.ItemId != Guid.Empty)
        {
            // A dispute matches when the tenant is on either side of it, so both parties can open
            // the same item.
            var dispute = await _context.SettlementDisputes
                .AsNoTracking()
                .Where(d => d.Id == query.ItemId
                            && (d.BatchOwnerOrganizationId == organizationId
                                || d.RaisedByOrganizationId == organizationId))
                .Select(d => new { d.Id, d.Reason, d.Note, d.Status, d.RaisedAt })
                .FirstOrDefaultAsync(cancellationToken);

            if (dispute is not null)
            {
                // RaisedAt is shown as an abbreviated month, a day without zero padding and a
                // four-digit year.
                var facts = new List<CsuiteFactDto>
                {
                    new("Reason", dispute.Reason),
                    new("Status", dispute.Status),
                    new("Raised", dispute.RaisedAt.ToString("MMM d, yyyy")),
                };
                // The note is added as the last fact only when it has non-whitespace text, and the
                // null-forgiving operator is safe after that check.
                if (!string.IsNullOrWhiteSpace(dispute.Note))
                {
                    facts.Add(new CsuiteFactDto("Note", dispute.Note!));
                }
                // The dispute's status and reason are passed through as stored strings, and the
                // card is always marked "Urgent".
                return Result<CeoDecisionDetailDto>.Success(new CeoDecisionDetailDto(
                    dispute.Id,
                    "Escalation",
                    "Settlement dispute",
                    "A counterparty settlement dispute has escalated. Decide whether to resolve, escalate to the Board, or hold.",
                    "Urgent",
                    facts,
                    new[] { "Authorize crisis response", "Escalate to Board", "Brief CFO", "Hold for review" },
                    IsApprox: false));
            }
        }

        // Briefing (and any unknown tag or missing item) — a strategic priority the CEO is briefed on,
        // flagged as estimated guidance.
        return Result<CeoDecisionDetailDto>.Success(new CeoDecisionDetailDto(
            query.ItemId,
            "Brief",
            "Strategic priority review",
            "Quarterly strategic-priority review. This briefing item is an era-seeded estimate; lock guidance and set the next milestone.",
            "Info",
            new[]
            {
                new CsuiteFactDto("Horizon", "Quarter → year"),
                new CsuiteFactDto("Source", "Era-seeded estimate"),
            },
            new[] { "Set strategic priority", "Lock guidance", "Schedule analyst call", "Lock legacy commitment" },
            IsApprox: true));
    }
}
