/*
 * Answers, without changing anything, what replacing a layout slot's driver would do to the
 * hardware bindings on that slot. The handler first loads the slot for the current tenant and
 * looks up a driver letter for both the current and the proposed driver type. If both letters
 * resolve and differ, it loads the slot's bindings and builds old and new address strings for each
 * one. Sensor OS bindings are marked as not surviving, and the counts set a Green, Amber or Red
 * band and a summary line.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities.RailCommand;
using NorraTia.Domain.RailCommand.Hardware;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.RailCommand;

// Read-only query: what would swapping this layout hardware slot's driver cost? A cross-family swap
// changes the driver-letter prefix of every binding address on the slot; OS sensor bindings need
// rebinding, all other bindings keep their protocol address.
public sealed record ComputeFamilySwapImpactQuery : IQuery<FamilySwapImpactDto>
{
    /// <summary>
    /// LayoutId and SlotNumber together pick the slot, and the slot's row id then selects its
    /// bindings.
    /// </summary>
    public Guid LayoutId { get; set; }
    public int SlotNumber { get; set; }

    /// <summary>
    /// The driver type being proposed for the slot; null = "what if I empty the slot?".
    /// </summary>
    public string? ProposedDriverType { get; set; }
}

public class ComputeFamilySwapImpactQueryHandler : IQueryHandler<ComputeFamilySwapImpactQuery, FamilySwapImpactDto>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;

    public ComputeFamilySwapImpactQueryHandler(IApplicationDbContext context, ITenantService tenantService)
    {
        _context = context;
        _tenantService = tenantService;
    }

    public async Task<FamilySwapImpactDto> HandleAsync(
        ComputeFamilySwapImpactQuery query,
        CancellationToken cancellationToken = default)
    {
        // Both database reads filter on this id through OrganizationId, so slots and bindings from
        // other organizations are never seen.
        Guid tenantId = _tenantService.GetCurrentTenantId();

        // The result starts Green, and every early return below leaves it Green.
        var result = new FamilySwapImpactDto
        {
            LayoutId = query.LayoutId,
            SlotNumber = query.SlotNumber,
            ProposedDriverType = query.ProposedDriverType,
            ImpactBand = FamilySwapImpactBand.Green
        };

        // Soft-deleted slots are skipped, and no matching slot ends the query with no letters
        // filled in.
        var slot = await _context.LayoutHardwareConnections
            .Where(c => c.LayoutId == query.LayoutId
                && c.OrganizationId == tenantId
                && c.SlotNumber == query.SlotNumber
                && c.DeletedAt == null)
            .FirstOrDefaultAsync(cancellationToken);

        if (slot is null)
        {
            result.Summary = "Slot not found — no impact.";
            return result;
        }

        result.CurrentDriverType = slot.DriverType;
        result.CurrentDriverLetter = await ResolveLetterAsync(slot.DriverType, cancellationToken);
        // A null or blank proposed type resolves to a null letter, and so does a type with no
        // letter row.
        result.ProposedDriverLetter = await ResolveLetterAsync(query.ProposedDriverType, cancellationToken);

        // The swap counts as cross-family only when both letters resolve and differ, so any
        // unresolved letter takes the no-rebinding path below.
        result.IsCrossFamilySwap = slot.DriverType is not null
            && result.CurrentDriverLetter is not null
            && result.ProposedDriverLetter is not null
            && result.CurrentDriverLetter.Value != result.ProposedDriverLetter.Value;

        if (!result.IsCrossFamilySwap)
        {
            result.Summary = slot.DriverType is null
                ? "Empty slot — assigning a driver creates no rebinding work."
                : "Same protocol family — every dependent address is byte-identical; nothing to rebind.";

            return result;
        }

        // Sorting by target type and then protocol address gives the impact list a stable order.
        List<HardwareBinding> bindings = await _context.HardwareBindings
            .Where(b => b.LayoutId == query.LayoutId
                && b.OrganizationId == tenantId
                && b.ConnectionId == slot.Id
                && b.DeletedAt == null)
            .OrderBy(b => b.TargetType)
            .ThenBy(b => b.ProtocolAddress)
            .ToListAsync(cancellationToken);

        // Neither letter can be null here because IsCrossFamilySwap required both, so ToString
        // yields the single character.
        string currentLetter = result.CurrentDriverLetter.ToString()!;
        string proposedLetter = result.ProposedDriverLetter.ToString()!;

        foreach (HardwareBinding binding in bindings)
        {
            char beanLetter = BeanLetterFor(binding.TargetType);
            // The invariant culture keeps the digits free of locale formatting.
            string digits = binding.ProtocolAddress.ToString(System.Globalization.CultureInfo.InvariantCulture);

            // Both addresses are built as driver letter, slot number, bean letter and digits. For
            // slot 3 and protocol address 12, they differ only in the first character.
            result.ImpactedBindings.Add(new FamilySwapBindingImpactDto
            {
                BindingId = binding.Id,
                TargetType = binding.TargetType,
                TargetElementId = binding.TargetElementId,
                ProtocolAddress = binding.ProtocolAddress,
                BeanLetter = beanLetter,
                CurrentAddress = $"{currentLetter}{slot.SlotNumber}{beanLetter}{digits}",
                ProposedAddress = $"{proposedLetter}{slot.SlotNumber}{beanLetter}{digits}",
                Survives = binding.TargetType != Domain.Enums.RailCommand.HardwareBindingTarget.SensorOs
            });
        }

        // Red means at least one binding needs rebinding, and Amber means the slot has bindings
        // but every one survives. Green means a cross-family swap with no bindings at all.
        result.ImpactBand = result.NeedsRebindingCount > 0
            ? FamilySwapImpactBand.Red
            : result.ImpactedBindings.Count > 0
                ? FamilySwapImpactBand.Amber
                : FamilySwapImpactBand.Green;

        result.Summary = result.ImpactBand switch
        {
            FamilySwapImpactBand.Red =>
                $"{result.NeedsRebindingCount} sensor binding(s) need rebinding; {result.SurvivingCount} other " +
                $"binding(s) keep their address (prefix {currentLetter}→{proposedLetter}).",
            FamilySwapImpactBand.Amber =>
                $"{result.SurvivingCount} binding(s) keep their address; only the driver-letter prefix changes " +
                $"({currentLetter}→{proposedLetter}).",
            _ => $"Cross-family swap ({currentLetter}→{proposedLetter}) with no dependent bindings — nothing to rebind."
        };

        return result;
    }

    /// <summary>
    /// Returns the first matching letter, or null for a blank type or a type with no row.
    /// </summary>
    private async Task<char?> ResolveLetterAsync(string? driverType, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(driverType))
        {
            return null;
        }

        return await _context.HardwareDriverLetters
            .Where(d => d.DriverType == driverType)
            .Select(d => (char?)d.DriverLetter)
            .FirstOrDefaultAsync(cancellationToken);
    }

    /// <summary>
    /// Block-boundary and left electric-lock-key sensors share the GapSensor letter, and any target
    /// not listed falls back to the Signal letter.
    /// </summary>
    private static char BeanLetterFor(Domain.Enums.RailCommand.HardwareBindingTarget target) => target switch
    {
        Domain.Enums.RailCommand.HardwareBindingTarget.TurnoutSwitch => BeanType.Turnout.ToLetter(),
        Domain.Enums.RailCommand.HardwareBindingTarget.TurnoutHand => BeanType.HandSwitch.ToLetter(),
        Domain.Enums.RailCommand.HardwareBindingTarget.SensorOs => BeanType.OsSection.ToLetter(),
        Domain.Enums.RailCommand.HardwareBindingTarget.SensorBlockBoundary => BeanType.GapSensor.ToLetter(),
        Domain.Enums.RailCommand.HardwareBindingTarget.SensorElectricLockKeyLeft => BeanType.GapSensor.ToLetter(),
        _ => BeanType.Signal.ToLetter()
    };
}
