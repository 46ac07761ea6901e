/*
 * Builds the switching view for one locomotive by chaining lookups: the loco's group membership,
 * then that group as the train within the organization, then the train's head block name and
 * whether that block is a spur. Any missing link returns EmptyContext. A moving train or a
 * non-spur block returns a descriptive but non-actionable DTO. Only a stopped train on a spur
 * reaches the resolver, BuildCandidatesAsync and BuildBannerText.
 */
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.Services.MovementResolution;
using NorraTia.Domain.Entities.RailCommand;
using NorraTia.Domain.Enums.RailCommand;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.RailCommand;

/// <summary>
/// Server-side switching context for a locomotive.
/// Resolves the head block of the loco's train. If the train is stopped
/// and the head block holds an actual group (a spur), composes the
/// movement suggestion via CompositeMovementIntentResolver. Otherwise
/// returns a non-actionable response.
///
/// Wire contract:
///   locomotiveId      - enforced
///   organizationId    - tenant scope
/// </summary>
public sealed partial class GetSwitchingContextQueryHandler
    : IQueryHandler<GetSwitchingContextQuery, SwitchingContextDto>
{
    private readonly IApplicationDbContext _db;
    private readonly CompositeMovementIntentResolver _resolver;
    // Speed steps at or below this value count as stopped. Missing
    // telemetry (null) is treated as zero, i.e. stopped.
    private const short StoppedSpeedThreshold = 1;

    public GetSwitchingContextQueryHandler(
        IApplicationDbContext db,
        CompositeMovementIntentResolver resolver)
    {
        _db = db;
        _resolver = resolver;
    }

    public async Task<SwitchingContextDto> HandleAsync(
        GetSwitchingContextQuery query,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(query);

        // The cast to Guid? makes "no live membership" come back as null instead of Guid.Empty.
        // There is no ordering, so if the asset has several live memberships, which group is
        // picked is not fixed.
        var locoGroupId = await _db.Set<GroupMember>()
            .Where(m => m.AssetId == query.LocomotiveId
                     && m.DeletedAt == null)
            .Select(m => (Guid?)m.GroupId)
            .FirstOrDefaultAsync(cancellationToken);

        if (locoGroupId is null)
        {
            return EmptyContext(query.LocomotiveId);
        }

        // The tenant check is applied here, on the group rather than the membership row. A loco
        // whose group belongs to another organization falls through to EmptyContext.
        var train = await _db.Set<Group>()
            .Where(g => g.Id == locoGroupId.Value
                     && g.OrganizationId == query.OrganizationId
                     && g.DeletedAt == null)
            .FirstOrDefaultAsync(cancellationToken);

        if (train is null)
        {
            return EmptyContext(query.LocomotiveId);
        }

        // Stopped means a speed step at or below the threshold; a loco with
        // no telemetry (SpeedStep null) counts as stopped.
        var head = train.HeadBlockId;
        // For example, SpeedStep 1 gives 1 <= 1, which is stopped, while SpeedStep 2 counts as
        // moving.
        var isStopped = (train.SpeedStep ?? 0) <= StoppedSpeedThreshold;
        var isSpur = false;
        string? blockName = null;
        if (head.HasValue)
        {
            // The name is null when no node with that id exists in this organization.
            // BuildBannerText then falls back to the word "block".
            blockName = await _db.Set<LayoutGraphNode>()
                .Where(n => n.Id == head.Value
                         && n.OrganizationId == query.OrganizationId)
                .Select(n => n.Name)
                .FirstOrDefaultAsync(cancellationToken);

            // The block counts as a spur when any live Actual or ActualWaybill group in the
            // organization has this same head block. The query does not exclude the train's own
            // group.
            isSpur = await _db.Set<Group>()
                .Where(g => g.OrganizationId == query.OrganizationId
                         && g.HeadBlockId == head.Value
                         && g.DeletedAt == null
                         && (g.Type == GroupType.Actual
                             || g.Type == GroupType.ActualWaybill))
                .AnyAsync(cancellationToken);
        }

        // With no head block, isSpur stays false, so this branch is always taken. That is why
        // head.Value and HeadBlockId!.Value below are safe to dereference.
        if (!isStopped || !isSpur || !head.HasValue)
        {
            // Echoing head/block/speed in the DTO so the caller can explain
            // why switching is not available here.
            return new SwitchingContextDto(
                LocomotiveId: query.LocomotiveId,
                TrainGroupId: train.Id,
                BlockId: train.HeadBlockId,
                BlockName: blockName,
                IsStopped: isStopped,
                IsSwitchCapableBlock: isSpur,
                SuggestedIntent: null,
                SuggestedIntentSource: null,
                SuggestedAssetCount: 0,
                BannerText: null,
                Candidates: Array.Empty<SwitchingCandidateDto>());
        }

        // The resolver may return null. Every use below goes through resolved?. and falls back to
        // null or a count of 0.
        var resolved = await _resolver.ResolveAsync(
            new IntentResolutionContext(
                OrganizationId: query.OrganizationId,
                GroupId: train.Id,
                BlockId: train.HeadBlockId!.Value,
                OperatorHint: null),
            cancellationToken);

        var candidates = await BuildCandidatesAsync(
            query.OrganizationId, train.Id, head.Value, cancellationToken);

        // Both flags are hard-coded true because only a stopped train on a spur gets past the
        // guard above.
        return new SwitchingContextDto(
            LocomotiveId: query.LocomotiveId,
            TrainGroupId: train.Id,
            BlockId: train.HeadBlockId,
            BlockName: blockName,
            IsStopped: true,
            IsSwitchCapableBlock: true,
            SuggestedIntent: resolved?.Intent,
            SuggestedIntentSource: resolved?.Source,
            SuggestedAssetCount: resolved?.AssetIds.Count ?? 0,
            BannerText: BuildBannerText(resolved, blockName),
            Candidates: candidates);
    }

    /// <summary>
    /// For example, a SetOut from TrainSchedule with 2 assets at a block named Yard gives "At Yard
    /// - Schedule suggests 2 set-out - SWITCH". A null suggestion gives "At Yard - no suggestion -
    /// SWITCH".
    /// </summary>
    private static string BuildBannerText(
        Domain.ValueObjects.RailCommand.ResolvedMovementIntent? resolved,
        string? blockName)
    {
        var loc = blockName ?? "block";
        if (resolved is null)
        {
            return $"At {loc} - no suggestion - SWITCH";
        }

        // Intents not listed fall back to their enum name in lower case, so new values still
        // render.
        var intentLabel = resolved.Intent switch
        {
            MovementIntent.SetOut => "set-out",
            MovementIntent.PickUp => "pick-up",
            MovementIntent.Switching => "switching",
            MovementIntent.TieOn => "tie-on",
            _ => resolved.Intent.ToString().ToLowerInvariant(),
        };
        var sourceLabel = resolved.Source switch
        {
            Domain.ValueObjects.RailCommand.IntentResolutionSource.TrainSchedule => "Schedule",
            Domain.ValueObjects.RailCommand.IntentResolutionSource.WaybillDirection => "Waybills",
            Domain.ValueObjects.RailCommand.IntentResolutionSource.HintedByOperator => "You",
            _ => "Suggestion",
        };
        return $"At {loc} - {sourceLabel} suggests {resolved.AssetIds.Count} {intentLabel} - SWITCH";
    }

    /// <summary>
    /// Used when no train can be found. TrainGroupId is Guid.Empty and IsStopped is false here,
    /// unlike a found train with no telemetry, which counts as stopped.
    /// </summary>
    private static SwitchingContextDto EmptyContext(Guid locoId) => new(
        LocomotiveId: locoId,
        TrainGroupId: Guid.Empty,
        BlockId: null,
        BlockName: null,
        IsStopped: false,
        IsSwitchCapableBlock: false,
        SuggestedIntent: null,
        SuggestedIntentSource: null,
        SuggestedAssetCount: 0,
        BannerText: null,
        Candidates: Array.Empty<SwitchingCandidateDto>());
}
