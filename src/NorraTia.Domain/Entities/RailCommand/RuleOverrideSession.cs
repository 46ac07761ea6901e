/*
 * Creates and closes the containers that group RuleOverride rows. CreateOrgSystem builds an
 * organization's persistent container with a fixed name and no ops session. OpenLive builds one
 * tied to an ops session under a trimmed caller-supplied name. End closes only Live containers,
 * and only once. RuleOverride.PromoteToPersistent moves an override between containers by changing
 * its session id, so a Live session's overrides can be moved into the OrgSystem container.
 */
using NorraTia.Domain.Enums.RailCommand;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities.RailCommand;

/// <summary>
/// Container for a group of <see cref="RuleOverride"/> rows. Two uses:
/// <list type="bullet">
/// <item><description>One persistent <see cref="RuleOverrideSessionType.OrgSystem"/> row per organization — the home for non-expiring overrides.</description></item>
/// <item><description><see cref="RuleOverrideSessionType.Live"/> rows — one per activated operating session; these can be ended.</description></item>
/// </list>
/// </summary>
public class RuleOverrideSession : BaseEntity, ITenantEntity
{
	public Guid OrganizationId { get; set; }
	public RuleOverrideSessionType SessionType { get; private set; }
	public Guid? OpsSessionId { get; private set; }
	public virtual OpsSession? OpsSession { get; private set; }
	public string Name { get; private set; } = string.Empty;
	public DateTime StartedAt { get; private set; }
	/// <summary>
	/// Null while the session is open. End is the only method here that sets it, so a non-null
	/// value means a Live session has been closed.
	/// </summary>
	public DateTime? EndedAt { get; private set; }

	private RuleOverrideSession() { } // EF Core

	public static RuleOverrideSession CreateOrgSystem(Guid organizationId)
	{
		if (organizationId == Guid.Empty)
			throw new ArgumentException("Organization ID is required", nameof(organizationId));

		// StartedAt and CreatedAt each read the clock separately, so they can differ by a few
		// ticks.
		return new RuleOverrideSession
		{
			OrganizationId = organizationId,
			SessionType = RuleOverrideSessionType.OrgSystem,
			Name = "Persistent Rules",
			OpsSessionId = null,
			StartedAt = DateTime.UtcNow,
			EndedAt = null,
			CreatedAt = DateTime.UtcNow,
		};
	}

	public static RuleOverrideSession OpenLive(Guid organizationId, Guid opsSessionId, string name)
	{
		if (organizationId == Guid.Empty)
			throw new ArgumentException("Organization ID is required", nameof(organizationId));
		if (opsSessionId == Guid.Empty)
			throw new ArgumentException("OpsSession ID is required", nameof(opsSessionId));
		if (string.IsNullOrWhiteSpace(name))
			throw new ArgumentException("Session name is required", nameof(name));

		return new RuleOverrideSession
		{
			OrganizationId = organizationId,
			SessionType = RuleOverrideSessionType.Live,
			Name = name.Trim(),
			OpsSessionId = opsSessionId,
			StartedAt = DateTime.UtcNow,
			EndedAt = null,
			CreatedAt = DateTime.UtcNow,
		};
	}

	/// <summary>
	/// The check order matters. An OrgSystem row fails with the "cannot be ended" message even
	/// though its EndedAt is null. A Live row can be ended once; a second call throws instead of
	/// moving EndedAt forward.
	/// </summary>
	public void End()
	{
		if (SessionType == RuleOverrideSessionType.OrgSystem)
			throw new InvalidOperationException("OrgSystem sessions cannot be ended.");
		if (EndedAt.HasValue)
			throw new InvalidOperationException("Session is already ended.");

		EndedAt = DateTime.UtcNow;
		UpdatedAt = DateTime.UtcNow;
	}
}
