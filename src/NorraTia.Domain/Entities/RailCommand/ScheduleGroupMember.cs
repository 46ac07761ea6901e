/*
 * Places one operations schedule in a schedule group at an ordinal Position. Create and
 * SetPosition both require the position to be zero or more. Nothing here looks at other members,
 * so two members of the same group may share a position.
 */
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities.RailCommand;

public class ScheduleGroupMember : BaseEntity, ITenantEntity
{
	public Guid OrganizationId { get; set; }
	public Guid ScheduleGroupId { get; private set; }
	public Guid OperationsScheduleId { get; private set; }
	/// <summary>
	/// Defaults to 0 when Create is called without a position.
	/// </summary>
	public int Position { get; private set; }

	private ScheduleGroupMember() { }

	public static ScheduleGroupMember Create(Guid organizationId, Guid scheduleGroupId, Guid operationsScheduleId, int position = 0)
	{
		if (organizationId == Guid.Empty) throw new ArgumentException("OrganizationId is required.", nameof(organizationId));
		if (scheduleGroupId == Guid.Empty) throw new ArgumentException("ScheduleGroupId is required.", nameof(scheduleGroupId));
		if (operationsScheduleId == Guid.Empty) throw new ArgumentException("OperationsScheduleId is required.", nameof(operationsScheduleId));
		if (position < 0) throw new ArgumentException("Position must be non-negative.", nameof(position));
		return new ScheduleGroupMember
		{
			OrganizationId = organizationId,
			ScheduleGroupId = scheduleGroupId,
			OperationsScheduleId = operationsScheduleId,
			Position = position,
			CreatedAt = DateTime.UtcNow
		};
	}

	/// <summary>
	/// Replaces the position outright. Shifting other members to make room is left to the caller.
	/// </summary>
	public void SetPosition(int position)
	{
		if (position < 0) throw new ArgumentException("Position must be non-negative.", nameof(position));
		Position = position;
		UpdatedAt = DateTime.UtcNow;
	}
}
