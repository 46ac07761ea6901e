/*
 * Records one safety violation raised during an ops session: its kind, the train and element if
 * any, the response taken and the command source. Create is the only way to build a row and sets
 * every field at once. No method here changes a row afterwards, so each row is written once.
 */
using NorraTia.Domain.Enums.RailCommand;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities.RailCommand;

public class SafetyViolationLog : BaseEntity, ITenantEntity
{
	public Guid OrganizationId { get; set; }
	public Guid OpsSessionId { get; private set; }
	public SafetyViolationType ViolationType { get; private set; }
	public Guid? TrainId { get; private set; }
	public Guid? ElementId { get; private set; }
	public string Message { get; private set; } = string.Empty;
	public ViolationResponseType ResponseTaken { get; private set; }
	public string? AuthorityReference { get; private set; }
	public CommandSourceType CommandSource { get; private set; }
	/// <summary>
	/// Time on the session's operating clock when the violation happened. It is kept apart from
	/// CreatedAt, which is the wall-clock UTC moment the row was built.
	/// </summary>
	public TimeSpan OpsTimeAtViolation { get; private set; }

	private SafetyViolationLog() { }

	public static SafetyViolationLog Create(
		Guid organizationId,
		Guid opsSessionId,
		SafetyViolationType violationType,
		Guid? trainId,
		Guid? elementId,
		string message,
		ViolationResponseType responseTaken,
		CommandSourceType commandSource,
		TimeSpan opsTimeAtViolation,
		string? authorityReference = null)
	{
		// Inputs are stored exactly as passed, without empty-id or blank-message checks.
		// authorityReference is null when the caller does not give one.
		return new SafetyViolationLog
		{
			OrganizationId = organizationId,
			OpsSessionId = opsSessionId,
			ViolationType = violationType,
			TrainId = trainId,
			ElementId = elementId,
			Message = message,
			ResponseTaken = responseTaken,
			AuthorityReference = authorityReference,
			CommandSource = commandSource,
			OpsTimeAtViolation = opsTimeAtViolation,
			CreatedAt = DateTime.UtcNow
		};
	}
}
