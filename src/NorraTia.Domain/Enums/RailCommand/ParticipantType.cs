namespace NorraTia.Domain.Enums.RailCommand;

/// <summary>
/// Kind of participant in an operating session.
/// </summary>
public enum ParticipantType
{
    Dispatcher = 0,
    Human = 1
}
