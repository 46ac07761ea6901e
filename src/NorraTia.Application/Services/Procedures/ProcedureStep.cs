namespace NorraTia.Application.Services.Procedures;

/// <summary>
/// One step in a consist-safety or switching procedure. Instant executor interprets the fields
/// per execution mode.
/// </summary>
public sealed record ProcedureStep(
    string Id,
    string Label,
    int DurationSeconds,
    bool ArcadeSkip,
    bool AutoAdvance,
    string Narrative,
    ProcedurePlayerAction? PlayerAction = null);

/// <summary>
/// Kind and Label are carried as given; this record does not check them.
/// </summary>
public sealed record ProcedurePlayerAction(string Kind, string Label);
