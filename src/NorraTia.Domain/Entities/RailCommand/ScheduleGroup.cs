/*
 * Names a set of operations schedules on one layout. The schedules join the group through
 * ScheduleGroupMember rows, reached via Members. Create and Rename apply the same name rule.
 */
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities.RailCommand;

public class ScheduleGroup : BaseEntity, ITenantEntity
{
	public Guid OrganizationId { get; set; }
	public Guid LayoutId { get; private set; }
	public string Name { get; private set; } = string.Empty;

	/// <summary>
	/// Empty on a new group. Members are ScheduleGroupMember rows that carry this group's id.
	/// </summary>
	public virtual ICollection<ScheduleGroupMember> Members { get; private set; } = new List<ScheduleGroupMember>();

	private ScheduleGroup() { }

	public static ScheduleGroup Create(Guid organizationId, Guid layoutId, string name)
	{
		if (organizationId == Guid.Empty) throw new ArgumentException("OrganizationId is required.", nameof(organizationId));
		if (layoutId == Guid.Empty) throw new ArgumentException("LayoutId is required.", nameof(layoutId));
		if (string.IsNullOrWhiteSpace(name)) throw new ArgumentException("Name is required.", nameof(name));
		// The name is trimmed before the length check, so surrounding spaces do not count. For
		// example, a 125-character input with five padding spaces passes as 120 characters.
		var trimmed = name.Trim();
		if (trimmed.Length > 120) throw new ArgumentException("Name max 120 chars.", nameof(name));
		return new ScheduleGroup
		{
			OrganizationId = organizationId,
			LayoutId = layoutId,
			Name = trimmed,
			CreatedAt = DateTime.UtcNow
		};
	}

	public void Rename(string name)
	{
		if (string.IsNullOrWhiteSpace(name)) throw new ArgumentException("Name is required.", nameof(name));
		var trimmed = name.Trim();
		if (trimmed.Length > 120) throw new ArgumentException("Name max 120 chars.", nameof(name));
		Name = trimmed;
		UpdatedAt = DateTime.UtcNow;
	}
}
