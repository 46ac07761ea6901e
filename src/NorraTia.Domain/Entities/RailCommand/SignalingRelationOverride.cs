using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities.RailCommand;

/// <summary>
/// A modeler-authored override applied over a solved <see cref="SignalingRelation"/>,
/// keyed by layout, source mast and destination mast. <see cref="OverrideJson"/> holds the
/// override payload and may be <c>null</c>; <see cref="IsPinned"/> defaults to <c>true</c>.
/// </summary>
public class SignalingRelationOverride : BaseEntity, ITenantEntity
{
	public Guid OrganizationId { get; set; }
	public Guid LayoutId { get; private set; }
	public Guid SourceMastId { get; private set; }
	public Guid? DestMastId { get; private set; }
	public string? OverrideJson { get; private set; }
	public bool IsPinned { get; private set; } = true;

	private SignalingRelationOverride() { }

	/// <summary>
	/// Keyed like a relation, so a null destination is allowed. The payload is stored without JSON
	/// checks.
	/// </summary>
	public static SignalingRelationOverride Create(
		Guid organizationId,
		Guid layoutId,
		Guid sourceMastId,
		Guid? destMastId,
		string? overrideJson = null,
		bool isPinned = true)
	{
		if (organizationId == Guid.Empty) throw new ArgumentException("OrganizationId is required.", nameof(organizationId));
		if (layoutId == Guid.Empty) throw new ArgumentException("LayoutId is required.", nameof(layoutId));
		if (sourceMastId == Guid.Empty) throw new ArgumentException("SourceMastId is required.", nameof(sourceMastId));
		return new SignalingRelationOverride
		{
			OrganizationId = organizationId,
			LayoutId = layoutId,
			SourceMastId = sourceMastId,
			DestMastId = destMastId,
			OverrideJson = overrideJson,
			IsPinned = isPinned,
			CreatedAt = DateTime.UtcNow
		};
	}

	/// <summary>
	/// The payload and pin flag are always replaced together; passing null clears the payload.
	/// </summary>
	public void SetOverride(string? overrideJson, bool isPinned)
	{
		OverrideJson = overrideJson;
		IsPinned = isPinned;
		UpdatedAt = DateTime.UtcNow;
	}
}
