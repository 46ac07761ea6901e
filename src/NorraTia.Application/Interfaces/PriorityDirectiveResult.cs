/*
 * Outcome of issuing a priority directive: success or an error message, the objective, the
 * directive text and the credits charged.
 */
namespace NorraTia.Application.Interfaces;

public record PriorityDirectiveResult
{
    public bool Success { get; init; }
    public string? ErrorMessage { get; init; }
    public OperatingObjective Objective { get; init; }
    public string Directive { get; init; } = "";
    public int CreditsCharged { get; init; }

    public static PriorityDirectiveResult Error(string message) =>
        new() { Success = false, ErrorMessage = message };
}
