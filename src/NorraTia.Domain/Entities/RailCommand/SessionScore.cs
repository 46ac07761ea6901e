/*
 * Accumulates one participant's scoring figures for one ops session and turns them into points.
 * The record methods update counters or the on-time percentage as events happen. CalculatePoints
 * must be called afterwards, because no other method recomputes TotalPoints. Free-form per-role
 * values live in a JSON-encoded string-to-string dictionary. SetRoleMetric and GetRoleMetric both
 * read and rewrite it through DeserializeMetrics.
 */
using NorraTia.SharedKernel;
using System.Text.Json;

namespace NorraTia.Domain.Entities.RailCommand;

public class SessionScore : BaseEntity, ITenantEntity
{
	public Guid OrganizationId { get; set; }
	public Guid OpsSessionId { get; private set; }
	public Guid ParticipantId { get; private set; }

	// Dispatcher metrics
	public decimal OnTimePercentage { get; private set; }
	public int CarsDelivered { get; private set; }

	// Yardmaster metrics
	public int CarsPickedUp { get; private set; }
	public int SwitchMovesCompleted { get; private set; }
	public int SwitchMovesTotal { get; private set; }
	public int IncidentCount { get; private set; }

	// Calculated
	public int TotalPoints { get; private set; }

	// Stored as JSON text
	public string? RoleSpecificMetrics { get; private set; }

	private SessionScore() { }

	public static SessionScore Create(Guid organizationId, Guid opsSessionId, Guid participantId)
	{
		if (organizationId == Guid.Empty) throw new ArgumentException("Organization ID is required", nameof(organizationId));
		if (opsSessionId == Guid.Empty) throw new ArgumentException("OpsSession ID is required", nameof(opsSessionId));
		if (participantId == Guid.Empty) throw new ArgumentException("Participant ID is required", nameof(participantId));

		return new SessionScore
		{
			OrganizationId = organizationId,
			OpsSessionId = opsSessionId,
			ParticipantId = participantId,
			OnTimePercentage = 0m,
			CarsDelivered = 0,
			CarsPickedUp = 0,
			SwitchMovesCompleted = 0,
			SwitchMovesTotal = 0,
			IncidentCount = 0,
			TotalPoints = 0,
			CreatedAt = DateTime.UtcNow
		};
	}

	public void RecordOnTimePerformance(int scheduled, int onTime)
	{
		if (scheduled < 0) throw new ArgumentException("Scheduled count cannot be negative", nameof(scheduled));
		if (onTime < 0) throw new ArgumentException("On-time count cannot be negative", nameof(onTime));
		if (onTime > scheduled) throw new ArgumentException("On-time count cannot exceed scheduled count", nameof(onTime));

		// The percentage is recomputed from the given totals, not added to the old value. For
		// example, 7 on time of 8 scheduled gives 87.5, and 2 of 3 gives 66.67 after rounding to
		// two places. Zero scheduled yields 0 instead of dividing by zero.
		OnTimePercentage = scheduled == 0 ? 0m : Math.Round((decimal)onTime / scheduled * 100m, 2);
		UpdatedAt = DateTime.UtcNow;
	}

	public void RecordCarDelivery()
	{
		CarsDelivered++;
		UpdatedAt = DateTime.UtcNow;
	}

	public void RecordCarPickup()
	{
		CarsPickedUp++;
		UpdatedAt = DateTime.UtcNow;
	}

	/// <summary>
	/// Each call counts one more completed move and replaces the total with the caller's latest
	/// figure. SwitchMovesCompleted is never compared with SwitchMovesTotal.
	/// </summary>
	public void RecordSwitchMoveCompleted(int total)
	{
		if (total < 0) throw new ArgumentException("Total switch moves cannot be negative", nameof(total));
		SwitchMovesCompleted++;
		SwitchMovesTotal = total;
		UpdatedAt = DateTime.UtcNow;
	}

	public void RecordIncident()
	{
		IncidentCount++;
		UpdatedAt = DateTime.UtcNow;
	}

	public void SetRoleMetric(string key, string value)
	{
		if (string.IsNullOrWhiteSpace(key)) throw new ArgumentException("Metric key is required", nameof(key));
		if (string.IsNullOrWhiteSpace(value)) throw new ArgumentException("Metric value is required", nameof(value));

		// Reads, changes and rewrites the whole JSON text on every call. An existing key is
		// overwritten. Key lookup is case-sensitive because the default dictionary comparer is
		// used.
		var metrics = DeserializeMetrics();
		metrics[key] = value;
		RoleSpecificMetrics = JsonSerializer.Serialize(metrics);
		UpdatedAt = DateTime.UtcNow;
	}

	public string? GetRoleMetric(string key)
	{
		if (string.IsNullOrWhiteSpace(key)) throw new ArgumentException("Metric key is required", nameof(key));
		return DeserializeMetrics().TryGetValue(key, out var value) ? value : null;
	}

	/// <summary>
	/// Worked example: 87.55 percent, 4 deliveries, 3 moves and 1 incident. 87.55 × 10 = 875.5,
	/// which the int cast cuts to 875; then 875 + 20 + 9 - 20 = 884. CarsPickedUp and
	/// SwitchMovesTotal do not enter the result, and enough incidents make it negative.
	/// </summary>
	public void CalculatePoints()
	{
		// (OnTimePercentage * 10) + (CarsDelivered * 5) + (SwitchMovesCompleted * 3) - (IncidentCount * 20)
		TotalPoints = (int)(OnTimePercentage * 10m)
					  + (CarsDelivered * 5)
					  + (SwitchMovesCompleted * 3)
					  - (IncidentCount * 20);
		UpdatedAt = DateTime.UtcNow;
	}

	private Dictionary<string, string> DeserializeMetrics()
	{
		// Null, empty or whitespace text means no metrics yet. Text that is not a JSON object of
		// strings makes Deserialize throw. The literal JSON null falls back to an empty
		// dictionary.
		if (string.IsNullOrWhiteSpace(RoleSpecificMetrics))
			return new Dictionary<string, string>();

		var result = JsonSerializer.Deserialize<Dictionary<string, string>>(RoleSpecificMetrics);
		return result ?? new Dictionary<string, string>();
	}
}
