/*
 * Reports a trigger by id and name, with its optional macro and schedule ids.
 */
namespace NorraTia.Application.Interfaces;

public class TriggerResult
{
    public Guid TriggerId { get; init; }
    public string TriggerName { get; init; } = string.Empty;
    public Guid? MacroId { get; init; }
    public Guid? ScheduleId { get; init; }
}
