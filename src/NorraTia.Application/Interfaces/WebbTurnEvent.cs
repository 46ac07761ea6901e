namespace NorraTia.Application.Interfaces;

/// <summary>
/// Base of the ordered turn-event vocabulary that Application streams for a Webb turn.
/// </summary>
public abstract record WebbTurnEvent;
