namespace NorraTia.Application.Rules.Parsing;

/// <summary>
/// Raised when a rule expression cannot be tokenised or parsed.
/// </summary>
public sealed class ExpressionParseException : Exception
{
    public ExpressionParseException(string message) : base(message) { }
    /// <summary>
    /// Keeps the lower-level cause attached when tokenising or parsing fails because of another
    /// exception.
    /// </summary>
    public ExpressionParseException(string message, Exception inner) : base(message, inner) { }
}
