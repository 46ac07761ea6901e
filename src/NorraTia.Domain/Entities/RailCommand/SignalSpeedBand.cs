using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities.RailCommand;

/// <summary>
/// A named speed band for signaling criteria. Speeds are stored in both customary (mph)
/// and metric (kph) units; either may be null to indicate an unlimited or open-ended band.
/// Speeds must be non-negative. <see cref="OrganizationId"/> is optional.
/// </summary>
public class SignalSpeedBand : BaseEntity, IModelerOverrideEntity
{
	public Guid? OrganizationId { get; set; }
	public string Name { get; private set; } = string.Empty;
	public int? SpeedMph { get; private set; }
	public int? SpeedKph { get; private set; }
	public int DisplayOrder { get; private set; }

	private SignalSpeedBand() { }

	/// <summary>
	/// Either speed may be null or zero. The two units are not checked against each other, so a
	/// band can carry mph and kph that disagree.
	/// </summary>
	public static SignalSpeedBand Create(Guid? organizationId, string name, int? speedMph, int? speedKph, int displayOrder = 0)
	{
		if (string.IsNullOrWhiteSpace(name)) throw new ArgumentException("Name is required.", nameof(name));
		// This exception has no parameter name, because either speed may be the cause.
		if ((speedMph.HasValue && speedMph.Value < 0) || (speedKph.HasValue && speedKph.Value < 0))
			throw new ArgumentException("Speeds must be non-negative.");
		return new SignalSpeedBand
		{
			OrganizationId = organizationId,
			Name = name.Trim(),
			SpeedMph = speedMph,
			SpeedKph = speedKph,
			DisplayOrder = displayOrder,
			CreatedAt = DateTime.UtcNow
		};
	}

	/// <summary>
	/// The name and display order stay fixed after creation; only speeds can change.
	/// </summary>
	public void SetSpeeds(int? speedMph, int? speedKph)
	{
		if ((speedMph.HasValue && speedMph.Value < 0) || (speedKph.HasValue && speedKph.Value < 0))
			throw new ArgumentException("Speeds must be non-negative.");
		SpeedMph = speedMph;
		SpeedKph = speedKph;
		UpdatedAt = DateTime.UtcNow;
	}
}
