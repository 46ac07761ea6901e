using NorraTia.Domain.Enums.RailCommand;
using NorraTia.Domain.ValueObjects.RailCommand;
using System;
using System.Collections.Generic;

namespace NorraTia.Application.Queries.RailCommand;

/// <summary>
/// Spec §8 API 4.5 result. Carries the data the 5-Step UI's switching
/// cluster needs to render itself: the locomotive in context, the current
/// block, the suggested intent, and the candidate assets on this switch path.
/// </summary>
public sealed record SwitchingContextDto(
    Guid LocomotiveId,
    Guid TrainGroupId,
    Guid? BlockId,
    string? BlockName,
    bool IsStopped,
    bool IsSwitchCapableBlock,
    MovementIntent? SuggestedIntent,
    IntentResolutionSource? SuggestedIntentSource,
    int SuggestedAssetCount,
    string BannerText,
    IReadOnlyList<SwitchingCandidateDto> Candidates);

/// <summary>
/// One candidate car on the switch path. CurrentGroupId, CurrentGroupName and
/// CurrentPositionInGroup describe where the car sits now, which need not be the locomotive's
/// TrainGroupId.
/// </summary>
public sealed record SwitchingCandidateDto(
    Guid AssetId,
    string ReportingMark,
    string? RoadNumber,
    string AarType,
    int CurrentPositionInGroup,
    Guid CurrentGroupId,
    string CurrentGroupName);
