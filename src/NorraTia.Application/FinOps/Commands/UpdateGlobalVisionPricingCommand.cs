/*
 * Creates or overwrites the platform-wide vision pricing row, the one with no organization. The
 * handler asks the repository for the global row. If there is none, it builds one through the
 * domain factory and adds it. Otherwise it updates the existing row in place with the new values
 * and the current UTC time as its effective start.
 */
using NorraTia.Domain.Entities;
using NorraTia.Application.Services;
using NorraTia.SharedKernel;

namespace NorraTia.Application.FinOps.Commands;

/// <summary>
/// Upserts the single GLOBAL (platform default) vision pricing row.
/// </summary>
public sealed record UpdateGlobalVisionPricingCommand(
	int BasePerPhotoCents,
	decimal ConfidenceMultiplier,
	int BaseConfidenceCents,
	int MinimumPhotoCostCents,
	int? MaxPhotoCostCents) : ICommand<bool>;

public sealed class UpdateGlobalVisionPricingCommandHandler
	: ICommandHandler<UpdateGlobalVisionPricingCommand, bool>
{
	/// <summary>
	/// The same repository handles both the lookup and the add or update write.
	/// </summary>
	private readonly IVisionPricingRepository _repo;

	public UpdateGlobalVisionPricingCommandHandler(IVisionPricingRepository repo) => _repo = repo;

	/// <summary>
	/// Both branches return true; a repository or domain error surfaces as an exception rather than
	/// as false.
	/// </summary>
	public async Task<bool> HandleAsync(UpdateGlobalVisionPricingCommand command, CancellationToken cancellationToken)
	{
		var existing = await _repo.GetGlobalAsync();
		// Taken once, so the timestamp given to the factory or to Update is a single instant.
		var now = DateTime.UtcNow;
		if (existing is null)
		{
			// Passing a null organization id is what marks the new row as the global default.
			var created = VisionPricingConfig.CreateAndRaise(
				organizationId: null,
				basePerPhotoCents: command.BasePerPhotoCents,
				confidenceMultiplier: command.ConfidenceMultiplier,
				baseConfidenceCents: command.BaseConfidenceCents,
				minimumPhotoCostCents: command.MinimumPhotoCostCents,
				maxPhotoCostCents: command.MaxPhotoCostCents,
				nowUtc: now);

			await _repo.AddAsync(created);
			return true;
		}

		// The existing row is changed in place, so its identity is kept and the new prices take
		// effect from now.
		existing.Update(
			basePerPhotoCents: command.BasePerPhotoCents,
			confidenceMultiplier: command.ConfidenceMultiplier,
			baseConfidenceCents: command.BaseConfidenceCents,
			minimumPhotoCostCents: command.MinimumPhotoCostCents,
			maxPhotoCostCents: command.MaxPhotoCostCents,
			effectiveFromUtc: now);

		await _repo.UpdateAsync(existing);
		return true;
	}
}
