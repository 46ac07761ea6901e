/*
 * Immutable snapshot of one content item's dispatch progress: current node, status, optional world
 * state, emitted events, score and chosen ending.
 */
using NorraTia.Domain.Enums.Content;
using NorraTia.Domain.Models.Content;

namespace NorraTia.Application.Interfaces.Content;

public sealed record ContentDispatchState(
    Guid ContentId,
    ContentType ContentType,
    string CurrentNodeId,
    ContentDispatchStatus Status,
    IReadOnlyDictionary<string, object>? WorldState,
    IReadOnlyList<string>? EmittedEvents,
    int? Score,
    ContentEndingRating? SelectedEndingRating);
