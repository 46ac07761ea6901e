/*
 * Describes which schedule may follow another and on what terms. Create sets only the two schedule
 * ids, the priority and train inheritance. The condition, delay, one-shot flag, selection mode and
 * train description keep their defaults (null, 0, false, the enum's default value, null) until the
 * matching setter is called. Each setter replaces its fields and stamps UpdatedAt.
 */
using NorraTia.Domain.Enums.RailCommand;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities.RailCommand;

public class ScheduleSuccessor : BaseEntity, ITenantEntity
{
	public Guid OrganizationId { get; set; }
	public Guid OperationsScheduleId { get; private set; }
	public Guid SuccessorScheduleId { get; private set; }
	public string? ConditionJson { get; private set; }
	public int DelaySeconds { get; private set; }
	public int Priority { get; private set; }
	public bool OneShot { get; private set; }
	public ScheduleSuccessorSelectionMode SelectionMode { get; private set; }
	public Guid? TrainDescriptionId { get; private set; }
	/// <summary>
	/// Defaults to true, matching Create's inheritTrain default.
	/// </summary>
	public bool InheritTrain { get; private set; } = true;

	private ScheduleSuccessor() { }

	public static ScheduleSuccessor Create(
		Guid organizationId,
		Guid operationsScheduleId,
		Guid successorScheduleId,
		int priority = 0,
		bool inheritTrain = true)
	{
		if (organizationId == Guid.Empty) throw new ArgumentException("OrganizationId is required.", nameof(organizationId));
		if (operationsScheduleId == Guid.Empty) throw new ArgumentException("OperationsScheduleId is required.", nameof(operationsScheduleId));
		if (successorScheduleId == Guid.Empty) throw new ArgumentException("SuccessorScheduleId is required.", nameof(successorScheduleId));
		// Only a direct self-link is rejected. Longer loops such as A to B to A are not detected
		// here.
		if (successorScheduleId == operationsScheduleId)
			throw new ArgumentException("A schedule cannot be its own successor.", nameof(successorScheduleId));
		return new ScheduleSuccessor
		{
			OrganizationId = organizationId,
			OperationsScheduleId = operationsScheduleId,
			SuccessorScheduleId = successorScheduleId,
			Priority = priority,
			InheritTrain = inheritTrain,
			CreatedAt = DateTime.UtcNow
		};
	}

	/// <summary>
	/// Stored as given, without parsing or validating the JSON. Passing null clears the condition.
	/// </summary>
	public void SetCondition(string? conditionJson)
	{
		ConditionJson = conditionJson;
		UpdatedAt = DateTime.UtcNow;
	}

	public void SetTiming(int delaySeconds, bool oneShot)
	{
		// A delay of 0 is allowed. A negative value throws before any field changes, so a failed
		// call leaves the old timing in place.
		if (delaySeconds < 0) throw new ArgumentException("DelaySeconds must be non-negative.", nameof(delaySeconds));
		DelaySeconds = delaySeconds;
		OneShot = oneShot;
		UpdatedAt = DateTime.UtcNow;
	}

	/// <summary>
	/// Overwrites the Priority set in Create. Priority has no range check and may be negative.
	/// </summary>
	public void SetSelection(ScheduleSuccessorSelectionMode selectionMode, int priority)
	{
		SelectionMode = selectionMode;
		Priority = priority;
		UpdatedAt = DateTime.UtcNow;
	}

	public void SetInheritTrain(bool inheritTrain)
	{
		InheritTrain = inheritTrain;
		UpdatedAt = DateTime.UtcNow;
	}

	public void SetTrainDescription(Guid? trainDescriptionId)
	{
		TrainDescriptionId = trainDescriptionId;
		UpdatedAt = DateTime.UtcNow;
	}
}
