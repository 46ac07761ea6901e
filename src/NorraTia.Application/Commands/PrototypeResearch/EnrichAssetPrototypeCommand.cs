using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Application.Services.PrototypeResearch;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.PrototypeResearch;

/// <summary>
/// Command for enriching an inventory asset with prototype data.
/// Looks up prototype information and links it to the rolling stock asset.
/// </summary>
public class EnrichAssetPrototypeCommand : ICommand<Result>
{
    /// <summary>
    /// The asset lookup uses only AssetId; the notification is stamped with the asset's own organization.
    /// </summary>
    public Guid AssetId { get; set; }
    public Guid OrganizationId { get; set; }

    public EnrichAssetPrototypeCommand() { }

    public EnrichAssetPrototypeCommand(Guid assetId)
    {
        AssetId = assetId;
    }

    public EnrichAssetPrototypeCommand(Guid assetId, Guid organizationId)
    {
        AssetId = assetId;
        OrganizationId = organizationId;
    }
}

/// <summary>
/// Handler for asset prototype enrichment.
/// Auto-links inventory assets to prototype records and notifies users of results.
/// </summary>
public class EnrichAssetPrototypeCommandHandler : ICommandHandler<EnrichAssetPrototypeCommand, Result>
{
    /// <summary>
    /// Link confidence for prototypes found by the resolver.
    /// </summary>
    private static readonly decimal ResolvedLinkConfidence = 85m;

    private readonly IApplicationDbContext _context;
    private readonly IPrototypeIdentityResolver _resolver;
    private readonly IPrototypeEquipmentRepository _repository;
    private readonly ILogger<EnrichAssetPrototypeCommandHandler> _logger;

    public EnrichAssetPrototypeCommandHandler(
        IApplicationDbContext context,
        IPrototypeIdentityResolver resolver,
        IPrototypeEquipmentRepository repository,
        ILogger<EnrichAssetPrototypeCommandHandler> logger)
    {
        _context = context;
        _resolver = resolver;
        _repository = repository;
        _logger = logger;
    }

    public async Task<Result> HandleAsync(EnrichAssetPrototypeCommand command, CancellationToken cancellationToken = default)
    {
        // 1. Load the asset
        var rollingStock = await _context.RollingStocks
            .IgnoreQueryFilters()
            .FirstOrDefaultAsync(rs => rs.DeletedAt == null && rs.Id == command.AssetId, cancellationToken);

        // Edge case: Asset not found or already has prototype - guard for idempotency
        if (rollingStock == null || rollingStock.PrototypeId != null)
        {
            return Result.Success(); // Idempotent
        }

        // Determine mark and number
        var mark = !string.IsNullOrWhiteSpace(rollingStock.ReportingMark)
            ? rollingStock.ReportingMark
            : rollingStock.RoadName;
        var number = rollingStock.RoadNumber;

        // Edge case: Asset identification missing - mark as attempted so we don't retry
        if (string.IsNullOrWhiteSpace(mark) || string.IsNullOrWhiteSpace(number))
        {
            // Recording the attempt is saved before returning so the asset is not picked up again.
            rollingStock.MarkPrototypeResearchAttempted();
            await _context.SaveChangesAsync(cancellationToken);
            return Result.Success();
        }

        // 2. Resolve via the identity resolver
        var request = new PrototypeResolveRequest(
            IdentificationSystem: rollingStock.IdentificationSystem.ToString(),
            ReportingMark: mark,
            RoadNumber: number,
            GlobalIdentifier: string.IsNullOrWhiteSpace(rollingStock.EuropeanVehicleNumber) ? null : rollingStock.EuropeanVehicleNumber,
            EquipmentType: rollingStock.Type.ToString());

        var protoId = await _resolver.ResolveAsync(request, cancellationToken);

        if (protoId == null)
        {
            rollingStock.MarkPrototypeResearchAttempted();
            await _context.SaveChangesAsync(cancellationToken);
            _logger.LogInformation(
                "Prototype research found no usable match for asset {AssetId} ({Mark} {Number}); marked attempted",
                command.AssetId, mark, number);
            return Result.Success();
        }

        // 3. Link the asset to the prototype with the resolved confidence
        rollingStock.LinkToPrototype(protoId.Value, ResolvedLinkConfidence);

        // Fill the build year from the prototype when the asset has no build date
        if (!rollingStock.BuildDate.HasValue && !rollingStock.YearBuilt.HasValue)
        {
            var proto = await _repository.GetByIdAsync(protoId.Value, cancellationToken);
            if (proto?.YearBuilt.HasValue == true)
            {
                var year = proto.YearBuilt.Value;
                // All other descriptive fields are passed back unchanged so this call only alters
                // the build data.
                rollingStock.UpdateVisionDescriptiveDetails(
                    buildDate: new DateOnly(year, 1, 1),
                    yearBuilt: year,
                    buildDateRaw: year.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    usage: rollingStock.Usage,
                    railroadHistory: rollingStock.RailroadHistory,
                    technicalDetails: rollingStock.TechnicalDetails,
                    identificationCertainty: rollingStock.IdentificationCertainty,
                    isModelTrain: rollingStock.IsModelTrain,
                    marketValueConfidence: rollingStock.MarketValueConfidence,
                    valuationNotes: rollingStock.ValuationNotes);
            }
        }

        // 4. Notify
        if (Guid.TryParse(rollingStock.CreatedBy, out var userId))
        {
            var notification = Domain.Entities.Notification.CreateSystemNotification(
                userId: userId,
                title: $"Prototype details found",
                message: $"{mark} {number}: linked to a shared prototype record with researched history.",
                category: NotificationCategory.General);
            notification.OrganizationId = rollingStock.OrganizationId;
            _context.Notifications.Add(notification);
        }

        // The link, build year and notification are committed together in one save.
        await _context.SaveChangesAsync(cancellationToken);

        _logger.LogInformation(
            "Enriched asset {AssetId} ({Mark} {Number}); linked to prototype {PrototypeId}",
            command.AssetId, mark, number, protoId.Value);

        return Result.Success();
    }
}
