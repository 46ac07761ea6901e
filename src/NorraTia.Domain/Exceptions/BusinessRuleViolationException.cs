namespace NorraTia.Domain.Exceptions;

/// <summary>
/// Thrown when an operation attempts to violate a named business rule.
/// </summary>
public class BusinessRuleViolationException : DomainException
{
    public string RuleName { get; }

    /// <summary>
    /// Puts the rule name into the message, for example "Business rule 'X' violation: ...";
    /// RuleName keeps it for callers.
    /// </summary>
    public BusinessRuleViolationException(string ruleName, string message)
        : base($"Business rule '{ruleName}' violation: {message}")
    {
        RuleName = ruleName;
    }
}
