namespace NorraTia.Application.Services.Crew;

/// <summary>
/// Outcome of an Hours-of-Service check: the limit that was applied and whether the
/// accrued on-duty time exceeded it.
/// </summary>
public readonly record struct HosRuleResult(int LimitMinutes, bool IsViolation);
