/*
 * Describes one configuration problem as platform, problem type and message, all required strings.
 */
namespace NorraTia.Application.Interfaces;

public class DppConfigurationProblemDto
{
    public required string Platform { get; init; }
    public required string ProblemType { get; init; }
    public required string Message { get; init; }
}
