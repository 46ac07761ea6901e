/*
 * Immutable outcome of ruling on an escalation: a success flag or an error message, plus the
 * disposition, the ruling text and the credits charged.
 */
namespace NorraTia.Application.Interfaces;

public record EscalationRulingResult
{
    public bool Success { get; init; }
    public string? ErrorMessage { get; init; }
    public string EscalationId { get; init; } = "";
    public EscalationDisposition Disposition { get; init; }
    public string Ruling { get; init; } = "";
    public int CreditsCharged { get; init; }

    /// <summary>
    /// Only Success and ErrorMessage are set, so the ids and text stay empty, credits stay zero and
    /// Disposition takes its enum default.
    /// </summary>
    public static EscalationRulingResult Error(string message) =>
        new() { Success = false, ErrorMessage = message };
}
