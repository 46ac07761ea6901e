/*
 * One entry of a spur schedule: a car type and how many cars, at a Sequence position. Create fixes
 * those values after checking them. The load ids, wait cycles and train description start as null
 * or zero and are set later through their setters, each of which stamps UpdatedAt.
 */
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities.RailCommand;

public class SpurScheduleItem : BaseEntity, ITenantEntity
{
	public Guid OrganizationId { get; set; }
	public Guid SpurScheduleId { get; private set; }
	public int Sequence { get; private set; }
	public string CarTypeCode { get; private set; } = string.Empty;
	/// <summary>
	/// Create rejects any count below 1, so the default matches the smallest allowed value.
	/// </summary>
	public int Count { get; private set; } = 1;
	public Guid? DemandLoadId { get; private set; }
	public Guid? ShipLoadId { get; private set; }
	public int WaitCycles { get; private set; }
	public Guid? TrainDescriptionId { get; private set; }

	private SpurScheduleItem() { }

	public static SpurScheduleItem Create(Guid organizationId, Guid spurScheduleId, int sequence, string carTypeCode, int count = 1)
	{
		if (organizationId == Guid.Empty) throw new ArgumentException("OrganizationId is required.", nameof(organizationId));
		if (spurScheduleId == Guid.Empty) throw new ArgumentException("SpurScheduleId is required.", nameof(spurScheduleId));
		if (sequence < 0) throw new ArgumentException("Sequence must be non-negative.", nameof(sequence));
		// The code is checked for blank before trimming and is stored trimmed, so " BOX " becomes
		// "BOX".
		if (string.IsNullOrWhiteSpace(carTypeCode)) throw new ArgumentException("CarTypeCode is required.", nameof(carTypeCode));
		if (count < 1) throw new ArgumentException("Count must be >= 1.", nameof(count));
		return new SpurScheduleItem
		{
			OrganizationId = organizationId,
			SpurScheduleId = spurScheduleId,
			Sequence = sequence,
			CarTypeCode = carTypeCode.Trim(),
			Count = count,
			CreatedAt = DateTime.UtcNow
		};
	}

	/// <summary>
	/// Replaces both load ids together, and passing null clears one. A caller changing only one
	/// load must pass the other's current value.
	/// </summary>
	public void SetLoads(Guid? demandLoadId, Guid? shipLoadId)
	{
		DemandLoadId = demandLoadId;
		ShipLoadId = shipLoadId;
		UpdatedAt = DateTime.UtcNow;
	}

	/// <summary>
	/// Zero is allowed and is the starting value. A negative value throws before anything changes.
	/// </summary>
	public void SetWaitCycles(int waitCycles)
	{
		if (waitCycles < 0) throw new ArgumentException("WaitCycles must be non-negative.", nameof(waitCycles));
		WaitCycles = waitCycles;
		UpdatedAt = DateTime.UtcNow;
	}

	public void SetTrainDescription(Guid? trainDescriptionId)
	{
		TrainDescriptionId = trainDescriptionId;
		UpdatedAt = DateTime.UtcNow;
	}
}
