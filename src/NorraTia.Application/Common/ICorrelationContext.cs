/*
 * Exposes a correlation ID as a read-only property, changed only through SetCorrelationId.
 */
namespace NorraTia.Application.Common;

public interface ICorrelationContext
{
    string CorrelationId { get; }
    void SetCorrelationId(string correlationId);
}
