namespace NorraTia.Domain.Enums.Hardware;

/// <summary>
/// State of a hardware connection.
/// </summary>
public enum ConnectionState
{
    Faulted = 0
}
