using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities.RailCommand;

/// <summary>
/// A mast-to-mast signaling relation on a layout: the path (<see cref="ViaGraphPathJson"/>)
/// from the source mast to the destination mast, and the criteria (<see cref="CriteriaJson"/>)
/// that bound the relation. <see cref="GraphVersion"/> records the graph version the relation
/// was produced from. A modeler can override it with a <see cref="SignalingRelationOverride"/> row.
/// </summary>
public class SignalingRelation : BaseEntity, ITenantEntity
{
	public Guid OrganizationId { get; set; }
	public Guid LayoutId { get; private set; }
	public Guid SourceMastId { get; private set; }
	public Guid? DestMastId { get; private set; }
	public string? ViaGraphPathJson { get; private set; }
	public string? CriteriaJson { get; private set; }
	public long GraphVersion { get; private set; }

	/// <summary>
	/// No update methods exist, so a changed relation must be replaced with a new row.
	/// </summary>
	private SignalingRelation() { }

	/// <summary>
	/// A null destination is allowed. Version zero is accepted, negative versions are not. Path and
	/// criteria text are stored without JSON checks.
	/// </summary>
	public static SignalingRelation Create(
		Guid organizationId,
		Guid layoutId,
		Guid sourceMastId,
		Guid? destMastId,
		long graphVersion,
		string? viaGraphPathJson = null,
		string? criteriaJson = null)
	{
		if (organizationId == Guid.Empty) throw new ArgumentException("OrganizationId is required.", nameof(organizationId));
		if (layoutId == Guid.Empty) throw new ArgumentException("LayoutId is required.", nameof(layoutId));
		if (sourceMastId == Guid.Empty) throw new ArgumentException("SourceMastId is required.", nameof(sourceMastId));
		if (graphVersion < 0) throw new ArgumentException("GraphVersion must be non-negative.", nameof(graphVersion));
		return new SignalingRelation
		{
			OrganizationId = organizationId,
			LayoutId = layoutId,
			SourceMastId = sourceMastId,
			DestMastId = destMastId,
			GraphVersion = graphVersion,
			ViaGraphPathJson = viaGraphPathJson,
			CriteriaJson = criteriaJson,
			CreatedAt = DateTime.UtcNow
		};
	}
}
