namespace NorraTia.Application.Common;

/// <summary>
/// Implementation of ICorrelationContext using AsyncLocal.
/// Ensures correlation IDs flow through async operations.
/// </summary>
public class CorrelationContext : ICorrelationContext
{
    /// <summary>
    /// The field is static, so every instance shares one value per async flow; a value set in a
    /// child flow does not reach the caller's flow.
    /// </summary>
    private static readonly AsyncLocal<string?> _correlationId = new();

    public string? CorrelationId => _correlationId.Value;

    public void SetCorrelationId(string correlationId)
    {
        _correlationId.Value = correlationId;
    }
}
