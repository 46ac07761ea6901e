/*
 * Carries per-run state for an operation. LoopDepth is the only member that can change after
 * construction, and MaxLoopDepth defaults to 10.
 */
namespace NorraTia.Application.Interfaces;

public class OperationContext
{
    public Guid? TrainId { get; init; }
    public Guid? ScheduleId { get; init; }
    public Guid? MacroId { get; init; }
    public int MaxLoopDepth { get; init; } = 10;
    public int LoopDepth { get; set; } = 0;
    public Dictionary<string, object> LocalVariables { get; init; } = new();
    public CancellationToken CancellationToken { get; init; }
}
