/*
 * Starts vision analysis for a set of photos in the current user's organization. It checks the AI
 * quota first and answers a denial with a flagged DTO instead of an exception. It then picks
 * candidates: the requested IDs narrowed to live, Pending photos, or, with no IDs, up to
 * MaxPhotosPerBatch such photos. A non-empty set is capped, costed and recorded as a VisionBatch,
 * and each photo is marked Processing and linked to it. All of this goes in one commit, and
 * VisionBatchStartedDomainEvent is dispatched only after that commit succeeds.
 */
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common.Models;
using NorraTia.Application.Interfaces;
using NorraTia.Application.Photos.DTOs;
using NorraTia.Application.Services;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.Domain.Events.Vision;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Photos.Commands.Handlers;

public sealed class StartVisionAnalysisBatchCommandHandler : ICommandHandler<StartVisionAnalysisBatchCommand, VisionBatchDto>
{
    private readonly IUnitOfWork _unitOfWork;
    private readonly IDomainEventDispatcher _domainEventDispatcher;
    private readonly ICurrentUserService _currentUserService;
    private readonly IVisionCostService _costService;
    private readonly ISubscriptionEnforcementService _subscriptionEnforcement;
    private readonly ILogger<StartVisionAnalysisBatchCommandHandler> _logger;

    /// <summary>
    /// The automatic path trims to this count with Take, so only an explicit ID list can exceed it
    /// and throw.
    /// </summary>
    private const int MaxPhotosPerBatch = 250;

    public StartVisionAnalysisBatchCommandHandler(
        IUnitOfWork unitOfWork,
        IDomainEventDispatcher domainEventDispatcher,
        ICurrentUserService currentUserService,
        IVisionCostService costService,
        ISubscriptionEnforcementService subscriptionEnforcement,
        ILogger<StartVisionAnalysisBatchCommandHandler> logger)
    {
        _unitOfWork = unitOfWork;
        _domainEventDispatcher = domainEventDispatcher;
        _currentUserService = currentUserService;
        _costService = costService;
        _subscriptionEnforcement = subscriptionEnforcement;
        _logger = logger;
    }

    public async Task<VisionBatchDto> HandleAsync(StartVisionAnalysisBatchCommand command, CancellationToken cancellationToken)
    {
        var organizationId = _currentUserService.OrganizationId;
        if (organizationId == Guid.Empty)
        {
            throw new InvalidOperationException("OrganizationId missing for vision analysis batch.");
        }

        // On denial nothing is written and no event is raised; the returned BatchId is freshly
        // generated and matches no stored batch.
        var quotaResult = await _subscriptionEnforcement.CanPerformAiAnalysisAsync(organizationId, cancellationToken);
        if (!quotaResult.IsAllowed)
        {
            _logger.LogWarning("AI analysis quota limit reached for organization {OrganizationId}: {DenialReason}", organizationId, quotaResult.DenialReason);
            return new VisionBatchDto
            {
                BatchId = Guid.NewGuid(),
                StartedAtUtc = DateTime.UtcNow,
                Total = 0,
                Pending = 0,
                Processing = 0,
                Succeeded = 0,
                Failed = 0,
                EstimatedCostInCents = 0,
                QuotaExceeded = true,
                ErrorMessage = quotaResult.DenialReason ?? "You have reached your plan's AI analysis limit",
                SuggestedUpgradeTier = quotaResult.SuggestedUpgradeTier
            };
        }

        // Only live, pending photos are candidates, so each one loaded here is marked below.
        IReadOnlyCollection<Photo> candidates;
        // A null PhotoIds makes the comparison null, which counts as false, so both null and empty
        // lists take the automatic path.
        if (command.PhotoIds?.Count > 0)
        {
            // IDs that match no photo are dropped silently. For example, three IDs where one photo
            // is deleted and one is not Pending yield one candidate.
            candidates = (await GetPhotosByIdsAsync(command.PhotoIds, cancellationToken))
                .Where(p => !p.DeletedAt.HasValue && p.VisionStatus == VisionProcessingStatus.Pending)
                .ToArray();
        }
        else
        {
            candidates = await GetEligibleVisionPhotosAsync(cancellationToken);
        }
        IReadOnlyCollection<Guid> candidateIds = candidates.Select(p => p.Id).ToArray();
        // As with the quota case, the BatchId here is never persisted and no event is dispatched.
        if (candidateIds.Count == 0)
        {
            var emptyBatchId = Guid.NewGuid();
            var emptyStartedAt = DateTime.UtcNow;
            return new VisionBatchDto
            {
                BatchId = emptyBatchId,
                StartedAtUtc = emptyStartedAt,
                Total = 0,
                Pending = 0,
                Processing = 0,
                Succeeded = 0,
                Failed = 0,
                EstimatedCostInCents = 0
            };
        }

        // For example, 300 requested IDs of which 260 are still Pending throw here, and nothing is
        // marked.
        if (candidateIds.Count > MaxPhotosPerBatch)
        {
            throw new InvalidOperationException($"Batch size {candidateIds.Count} exceeds limit of {MaxPhotosPerBatch}.");
        }

        var startedAt = DateTime.UtcNow;

        var estimatedCost = _costService.EstimateBatchCost(candidateIds.Count);

        // Persist VisionBatch entity
        var visionBatch = VisionBatch.Create(organizationId, candidateIds.Count, estimatedCost);
        await _unitOfWork.VisionBatches.AddAsync(visionBatch, cancellationToken);

        // These changes and the new batch are saved together by the single commit below.
        foreach (var photo in candidates)
        {
            photo.SetVisionStatus(VisionProcessingStatus.Processing);
            photo.SetVisionBatch(visionBatch.Id);
        }

        // If this commit throws, the dispatch below never runs, so no event exists for an unsaved
        // batch.
        await _unitOfWork.CommitAsync(cancellationToken);

        var domainEvent = new VisionBatchStartedDomainEvent(
            visionBatch.Id,
            organizationId,
            candidateIds.ToArray(),
            estimatedCost,
            startedAt);

        await _domainEventDispatcher.DispatchAsync(domainEvent, cancellationToken);

        // Every candidate was just set to Processing, so Pending is 0 and Processing equals Total.
        return new VisionBatchDto
        {
            BatchId = visionBatch.Id,
            StartedAtUtc = startedAt,
            Total = visionBatch.Total,
            Pending = 0,
            Processing = visionBatch.Total,
            Succeeded = 0,
            Failed = 0,
            EstimatedCostInCents = estimatedCost
        };
    }

    /// <summary>
    /// Filters the whole GetAllAsync result in memory with no ordering, so which photos make up the
    /// first 250 depends on the order that call returns them in.
    /// </summary>
    private async Task<IReadOnlyCollection<Photo>> GetEligibleVisionPhotosAsync(CancellationToken cancellationToken)
    {
        var photos = await _unitOfWork.Photos.GetAllAsync(cancellationToken);
        return photos
            .Where(p => !p.DeletedAt.HasValue && p.VisionStatus == VisionProcessingStatus.Pending)
            .Take(MaxPhotosPerBatch)
            .ToArray();
    }

    /// <summary>
    /// Also filters the full GetAllAsync result in memory; using a HashSet means duplicate IDs
    /// still match each photo once.
    /// </summary>
    private async Task<List<Photo>> GetPhotosByIdsAsync(IReadOnlyCollection<Guid> ids, CancellationToken cancellationToken)
    {
        if (ids.Count == 0)
        {
            return new List<Photo>();
        }

        var all = await _unitOfWork.Photos.GetAllAsync(cancellationToken);
        var idSet = new HashSet<Guid>(ids);
        return all.Where(p => idSet.Contains(p.Id)).ToList();
    }
}
