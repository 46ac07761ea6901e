namespace NorraTia.Domain.RailCommand.Movement;

/// <summary>
/// Next step the movement-authority orchestrator takes.
/// </summary>
public enum AuthorityOrchestrationActionKind
{
    None = 0,
    AllocateNext = 1,
    ReleaseBehind = 2,
    Complete = 3,
    Retry = 4,
    Revoke = 5
}
