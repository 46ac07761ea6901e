/*
 * Names a list of car requests for a spur on one layout. The items are SpurScheduleItem rows held
 * under Items, and the selection mode is chosen by the caller.
 */
using NorraTia.Domain.Enums.RailCommand;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities.RailCommand;

public class SpurSchedule : BaseEntity, ITenantEntity
{
	public Guid OrganizationId { get; set; }
	public Guid LayoutId { get; private set; }
	public string Name { get; private set; } = string.Empty;
	/// <summary>
	/// Holds the enum's default value after Create until SetSelectionMode is called.
	/// </summary>
	public SpurScheduleSelectionMode SelectionMode { get; private set; }

	public virtual ICollection<SpurScheduleItem> Items { get; private set; } = new List<SpurScheduleItem>();

	private SpurSchedule() { }

	public static SpurSchedule Create(Guid organizationId, Guid layoutId, string name)
	{
		if (organizationId == Guid.Empty) throw new ArgumentException("OrganizationId is required.", nameof(organizationId));
		if (layoutId == Guid.Empty) throw new ArgumentException("LayoutId is required.", nameof(layoutId));
		// Only blank names are rejected. The trimmed name has no length limit here, unlike
		// ScheduleGroup's 120 characters.
		if (string.IsNullOrWhiteSpace(name)) throw new ArgumentException("Name is required.", nameof(name));
		return new SpurSchedule
		{
			OrganizationId = organizationId,
			LayoutId = layoutId,
			Name = name.Trim(),
			CreatedAt = DateTime.UtcNow
		};
	}

	public void SetSelectionMode(SpurScheduleSelectionMode selectionMode)
	{
		SelectionMode = selectionMode;
		UpdatedAt = DateTime.UtcNow;
	}
}
