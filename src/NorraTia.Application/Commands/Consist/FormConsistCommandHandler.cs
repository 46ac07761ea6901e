/*
 * Forms a locomotive consist from at least two distinct rolling stock items of the organization.
 * Validation runs in stages, and the first stage that fails returns a failure result. The stages
 * check: name, member count and duplicate entries; that each item exists in the organization and
 * is not soft-deleted; locomotive type; membership in another active consist; and orientation and
 * speed trim values. After validation the consist and its members are added. Members are numbered
 * in input order, and the first input becomes the lead locomotive. Everything is persisted by one
 * SaveChangesAsync, so a failed check writes nothing.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Consist;

// ============================================================
// Handler
// ============================================================

/// <summary>
/// Creates a new LocomotiveConsist with one or more LocomotiveConsistMembers.
/// Validates that all referenced rolling stock are locomotives belonging to the organization
/// and are not already members of another active consist.
/// </summary>
public class FormConsistCommandHandler
    : ICommandHandler<FormConsistCommand, FormConsistResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ILogger<FormConsistCommandHandler> _logger;

    // Locomotive rolling stock types — the only types that can be added to consists
    private static readonly RollingStockType[] LocomotiveTypes =
    [
        RollingStockType.Locomotive,
        RollingStockType.SteamLocomotive,
        RollingStockType.DieselLocomotive,
        RollingStockType.ElectricLocomotive,
        RollingStockType.HybridLocomotive
    ];

    public FormConsistCommandHandler(
        IApplicationDbContext context,
        ILogger<FormConsistCommandHandler> logger)
    {
        _context = context;
        _logger = logger;
    }

    public async Task<FormConsistResult> HandleAsync(
        FormConsistCommand command,
        CancellationToken cancellationToken = default)
    {
        _logger.LogInformation(
            "Forming consist '{Name}' with {Count} members for organization {OrgId}",
            command.Name, command.Members.Count, command.OrganizationId);

        // ---- 0. Basic input validation ----
        if (string.IsNullOrWhiteSpace(command.Name))
        {
            return new FormConsistResult { Success = false, ErrorMessage = "Consist name is required" };
        }

        // The count check comes before the duplicate check. An input of [A, A] passes this check
        // with a count of 2 and is then rejected as a duplicate.
        if (command.Members.Count < 2)
        {
            return new FormConsistResult { Success = false, ErrorMessage = "A consist requires at least 2 locomotives" };
        }

        // Check for duplicate locomotives in the input
        var inputRollingIds = command.Members.Select(m => m.RollingStockId).ToList();
        // Example: input ids [A, B, A] group into A with 2 entries and B with 1, so duplicateIds
        // becomes [A].
        var duplicateIds = inputRollingIds
            .GroupBy(id => id)
            .Where(g => g.Count() > 1)
            .Select(g => g.Key)
            .ToList();

        if (duplicateIds.Any())
        {
            return new FormConsistResult { Success = false, ErrorMessage = "Cannot add the same locomotive to a consist multiple times" };
        }

        // ---- 1. Validate rolling stock references ----
        var locomotiveIds = command.Members.Select(m => m.RollingStockId).ToList();

        // Ids are known to be distinct at this point, so a count mismatch means some id is
        // missing, soft-deleted or owned by another organization. For example, 3 ids requested and
        // 2 found fails. The missing ids are written only to the log, and the returned message
        // names none of them.
        var locomotives = await _context.RollingStocks
            .Where(r => locomotiveIds.Contains(r.Id) && r.OrganizationId == command.OrganizationId && r.DeletedAt == null)
            .ToListAsync(cancellationToken);

        if (locomotives.Count != locomotiveIds.Count)
        {
            var foundIds = locomotives.Select(l => l.Id).ToHashSet();
            var missingIds = locomotiveIds.Where(id => !foundIds.Contains(id)).ToList();
            _logger.LogWarning(
                "Locomotives not found for consist: {MissingIds}",
                string.Join(", ", missingIds));
            return new FormConsistResult
            {
                Success = false,
                ErrorMessage = $"One or more locomotives not found or do not belong to your organization"
            };
        }

        // ---- 2. Validate all are actually locomotives ----
        var nonLocomotives = locomotives
            .Where(l => !LocomotiveTypes.Contains(l.Type))
            .ToList();

        if (nonLocomotives.Any())
        {
            // An item with no ReportingMark is shown by its Id instead.
            var names = nonLocomotives.Select(l => l.ReportingMark ?? l.Id.ToString());
            _logger.LogWarning(
                "Non-locomotive rolling stock in consist request: {Names}",
                string.Join(", ", names));
            return new FormConsistResult
            {
                Success = false,
                ErrorMessage = $"Only locomotives can be added to consists. Invalid: {string.Join(", ", names)}"
            };
        }

        // ---- 3. Check for locomotives already in another active consist ----
        var existingMemberships = await _context.LocomotiveConsistMembers
            .Where(m => locomotiveIds.Contains(m.RollingStockId) && m.DeletedAt == null)
            .Include(m => m.Consist)
            .Where(m => m.Consist != null && m.Consist.IsActive && m.Consist.DeletedAt == null)
            .ToListAsync(cancellationToken);

        // A membership conflicts only when both the membership and its consist are not
        // soft-deleted and the consist is active. Membership in an inactive consist does not
        // block.
        if (existingMemberships.Any())
        {
            // conflicts is a deferred LINQ query, so it is evaluated twice: once for the log and
            // once for the message.
            var conflicts = existingMemberships.Select(m =>
            {
                var name = locomotives.FirstOrDefault(l => l.Id == m.RollingStockId)?.ReportingMark ?? m.RollingStockId.ToString();
                var consistName = m.Consist?.Name ?? "unknown";
                return $"{name} (in {consistName})";
            });
            _logger.LogWarning(
                "Locomotives already in active consists: {Conflicts}",
                string.Join(", ", conflicts));
            return new FormConsistResult
            {
                Success = false,
                ErrorMessage = $"Locomotive(s) already in an active consist: {string.Join(", ", conflicts)}"
            };
        }

        // ---- 4. Validate member input values ----
        foreach (var member in command.Members)
        {
            // The comparison is exact and case-sensitive, so "forward" is rejected.
            if (member.Orientation != "Forward" && member.Orientation != "Reverse")
            {
                return new FormConsistResult { Success = false, ErrorMessage = $"Invalid orientation '{member.Orientation}'. Must be Forward or Reverse" };
            }

            // Both bounds are inclusive: -100 and 100 pass, 101 fails. A null trim skips the
            // check.
            if (member.SpeedTrimPercent.HasValue && (member.SpeedTrimPercent < -100 || member.SpeedTrimPercent > 100))
            {
                return new FormConsistResult { Success = false, ErrorMessage = "Speed trim must be between -100 and +100" };
            }
        }

        // ---- 5. Create consist ----
        var consist = Domain.Entities.LocomotiveConsist.Create(
            organizationId: command.OrganizationId,
            name: command.Name,
            consistType: command.ConsistType,
            consistAddress: command.ConsistAddress,
            layoutId: command.LayoutId);

        // An empty or null description leaves the consist as Create built it.
        if (!string.IsNullOrEmpty(command.Description))
        {
            consist.UpdateDescription(command.Description);
        }

        // consist.Id is read for every member before any save has happened.
        await _context.LocomotiveConsists.AddAsync(consist, cancellationToken);

        // ---- 6. Create consist members ----
        var position = 1;
        // Positions start at 1 and follow input order, so members [X, Y, Z] get positions 1, 2 and
        // 3. The first input, X, is also set as the lead locomotive.
        foreach (var memberInput in command.Members)
        {
            var member = LocomotiveConsistMember.Create(
                organizationId: command.OrganizationId,
                consistId: consist.Id,
                rollingStockId: memberInput.RollingStockId,
                position: position,
                orientation: memberInput.Orientation,
                role: memberInput.Role,
                speedTrimPercent: memberInput.SpeedTrimPercent,
                isMuted: memberInput.IsMuted);

            await _context.LocomotiveConsistMembers.AddAsync(member, cancellationToken);
            position++;
        }

        // ---- 7. Set lead locomotive on consist ----
        consist.SetLeadLocomotive(command.Members.First().RollingStockId);

        // ---- 8. Save ----
        await _context.SaveChangesAsync(cancellationToken);

        // The logged count equals the number of members created, because each input produced
        // exactly one member.
        _logger.LogInformation(
            "Consist '{Name}' formed successfully with {Count} members. ConsistId: {Id}",
            consist.Name, command.Members.Count, consist.Id);

        return new FormConsistResult
        {
            Success = true,
            ConsistId = consist.Id,
            MembersAdded = command.Members.Count
        };
    }
}
