/*
 * Creates or replaces one organization's vision pricing override. The handler rejects an empty
 * organization id, then looks up that organization's current override. If there is none, it
 * creates one through the domain factory with the organization id set; otherwise it updates the
 * found row in place. In both cases the current UTC time marks when the new values start.
 */
using NorraTia.Domain.Entities;
using NorraTia.Application.Services;
using NorraTia.SharedKernel;

namespace NorraTia.Application.FinOps.Commands;

/// <summary>
/// Sets a PER-TENANT pricing override.
/// </summary>
public sealed record UpsertTenantVisionPricingCommand(
	Guid OrganizationId,
	int BasePerPhotoCents,
	decimal ConfidenceMultiplier,
	int BaseConfidenceCents,
	int MinimumPhotoCostCents,
	int? MaxPhotoCostCents) : ICommand<bool>;

public sealed class UpsertTenantVisionPricingCommandHandler
	: ICommandHandler<UpsertTenantVisionPricingCommand, bool>
{
	private readonly IVisionPricingRepository _repo;

	public UpsertTenantVisionPricingCommandHandler(IVisionPricingRepository repo) => _repo = repo;

	public async Task<bool> HandleAsync(UpsertTenantVisionPricingCommand command, CancellationToken cancellationToken)
	{
		// Guid.Empty is refused here, so an empty id can never create a row with no organization.
		if (command.OrganizationId == Guid.Empty)
		{
			// False is the only failure this handler reports itself; other errors propagate as
			// exceptions.
			return false;
		}

		// The lookup is scoped to this organization, so at most one override row per tenant is
		// touched.
		var existing = await _repo.GetTenantOverrideAsync(command.OrganizationId);
		var now = DateTime.UtcNow;

		// No override yet: create one instead of updating.
		if (existing is null)
		{
			// Unlike the global command, the organization id is set here, which makes the row a
			// tenant override.
			var created = VisionPricingConfig.CreateAndRaise(
				organizationId: command.OrganizationId,
				basePerPhotoCents: command.BasePerPhotoCents,
				confidenceMultiplier: command.ConfidenceMultiplier,
				baseConfidenceCents: command.BaseConfidenceCents,
				minimumPhotoCostCents: command.MinimumPhotoCostCents,
				maxPhotoCostCents: command.MaxPhotoCostCents,
				nowUtc: now);

			await _repo.AddAsync(created);
			return true;
		}

		// All five price fields are overwritten, including a null maximum.
		existing.Update(
			basePerPhotoCents: command.BasePerPhotoCents,
			confidenceMultiplier: command.ConfidenceMultiplier,
			baseConfidenceCents: command.BaseConfidenceCents,
			minimumPhotoCostCents: command.MinimumPhotoCostCents,
			maxPhotoCostCents: command.MaxPhotoCostCents,
			effectiveFromUtc: now);

		// The in-place change is saved, and the handler reports true.
		await _repo.UpdateAsync(existing);
		return true;
	}
}
