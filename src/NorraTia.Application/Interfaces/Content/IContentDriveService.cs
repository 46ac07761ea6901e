/*
 * Describes one drive request by kind. Each optional argument stays null when omitted.
 */
using NorraTia.Domain.Enums.Content;

namespace NorraTia.Application.Interfaces.Content;

public sealed record ContentDriveAction(
    ContentDriveKind Kind,
    string? StepId = null,
    string? ChoiceLabel = null,
    string? SceneId = null,
    int? TickSimSeconds = null);
