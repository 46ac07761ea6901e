namespace NorraTia.Domain.Enums;

/// <summary>
/// Fast-clock time compression of a session.
/// </summary>
public enum TimeCompressionRatio
{
    RealTime = 0
}
