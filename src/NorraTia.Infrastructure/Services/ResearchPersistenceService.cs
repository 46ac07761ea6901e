/*
 * Stores the output of a Grok equipment research call as research sources, facts and photos
 * through one TenantDbContext, and reads back a summary of what is stored. PersistGrokResultAsync
 * drives the flow: it clears facts and photos that earlier Grok sources left for the entity,
 * records a new source holding the serialized result, turns the result's fields and lists into
 * facts, turns its visual media into photos, and then bumps the equipment's research counters with
 * raw SQL. Facts are upserted by type and value, and then each touched type is reconciled so it
 * has one Primary fact. Each step calls SaveChangesAsync itself, so no single transaction spans
 * the whole flow.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Interfaces;
using NorraTia.Application.Services.PrototypeResearch;
using NorraTia.Domain.Entities.Research;
using NorraTia.Infrastructure.Data;

namespace NorraTia.Infrastructure.Services;

/// <summary>
/// Service for persisting AI research results to the database.
/// </summary>
public class ResearchPersistenceService : IResearchPersistenceService
{
    /// <summary>
    /// Every query, insert and raw SQL statement here goes through this one context. Earlier steps
    /// leave their entities tracked, so later queries in the same call get back those same
    /// instances.
    /// </summary>
    private readonly TenantDbContext _dbContext;
    private readonly ILogger<ResearchPersistenceService> _logger;

    public ResearchPersistenceService(
        TenantDbContext dbContext,
        ILogger<ResearchPersistenceService> logger)
    {
        _dbContext = dbContext;
        _logger = logger;
    }

    /// <inheritdoc />
    public async Task<ResearchPersistenceResult> PersistGrokResultAsync(
        Guid equipmentId,
        GrokEquipmentResult result,
        string entityType = "Equipment",
        CancellationToken cancellationToken = default)
    {
        // A result that reports failure is rejected before any database work, so the equipment's
        // earlier research stays in place.
        if (!result.Success)
        {
            return ResearchPersistenceResult.Failed("Cannot persist failed research result");
        }

        // Deletion runs before the new source is created, so the source query inside it cannot
        // match the source this call is about to add. Exceptions from any step, including
        // cancellation, are logged and turned into a Failed result instead of being rethrown, and
        // work saved by earlier steps stays saved.
        try
        {
            // STEP 0: Delete existing facts and photos from Grok research to replace with fresh data
            await DeleteExistingGrokDataAsync(entityType, equipmentId, cancellationToken);

            // Create the primary source record
            var sourceId = await CreateSourceAsync(new CreateResearchSourceDto
            {
                SourceType = "Api",
                SourceName = "Grok AI",
                ReliabilityScore = 3, // Grok is AI-generated, moderate reliability
                RawContent = JsonSerializer.Serialize(result),
                ExtractedData = null
            }, cancellationToken);

            // The fact count covers only rows inserted in this run. Facts that matched an existing
            // type and value and only had their confidence raised are not counted.
            var factsCreated = 0;
            var photosCreated = 0;

            // STEP 1: Create facts (replacing old ones of same type)
            factsCreated += await CreateFactsFromResultAsync(entityType, equipmentId, sourceId, result, cancellationToken);

            // STEP 2: Create photos (replacing old ones from Grok)
            photosCreated += await CreatePhotosFromResultAsync(entityType, equipmentId, sourceId, result, cancellationToken);

            // Update equipment research tracking
            await UpdateEquipmentResearchTrackingAsync(equipmentId, 1, cancellationToken);

            _logger.LogInformation(
                "Persisted Grok research for equipment {EquipmentId}: {Facts} facts, {Photos} photos",
                equipmentId, factsCreated, photosCreated);

            return ResearchPersistenceResult.Succeeded(sourceId, factsCreated, photosCreated);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to persist Grok research for equipment {EquipmentId}", equipmentId);
            // Only the exception message reaches the caller; the full exception goes to the log.
            return ResearchPersistenceResult.Failed(ex.Message);
        }
    }

    /// <inheritdoc />
    public async Task<Guid> CreateSourceAsync(
        CreateResearchSourceDto dto,
        CancellationToken cancellationToken = default)
    {
        // Parsing ignores case, so "api" and "API" both match. Text that names no enum value,
        // including null, falls back to Api. Enum.TryParse also accepts numeric strings.
        var sourceType = Enum.TryParse<ResearchSourceType>(dto.SourceType, true, out var st)
            ? st : ResearchSourceType.Api;

        var source = ResearchSource.Create(
            sourceType,
            dto.SourceName,
            dto.Url,
            dto.ReliabilityScore,
            dto.CreatedByUserId);

        // When content is null or empty, the source's raw and extracted fields stay as
        // ResearchSource.Create left them.
        if (!string.IsNullOrEmpty(dto.RawContent))
        {
            source.SetRawContent(dto.RawContent);
        }

        if (!string.IsNullOrEmpty(dto.ExtractedData))
        {
            source.SetExtractedData(dto.ExtractedData);
        }

        _dbContext.Set<ResearchSource>().Add(source);
        // The row is saved at once, so the returned Id belongs to a stored source that fact and
        // photo records can reference through their SourceId.
        await _dbContext.SaveChangesAsync(cancellationToken);

        return source.Id;
    }

    /// <inheritdoc />
    public async Task<Guid> CreateFactAsync(
        CreateResearchFactDto dto,
        CancellationToken cancellationToken = default)
    {
        // The fact is inserted as given. There is no duplicate check and no Primary/Alternate
        // reconciliation, unlike facts written through the Grok path.
        var fact = ResearchFact.Create(
            dto.EntityType,
            dto.EntityId,
            dto.SourceId,
            dto.FactType,
            dto.FactValue,
            dto.Confidence);

        _dbContext.Set<ResearchFact>().Add(fact);
        await _dbContext.SaveChangesAsync(cancellationToken);

        return fact.Id;
    }

    /// <inheritdoc />
    public async Task<Guid> CreatePhotoAsync(
        CreateResearchPhotoDto dto,
        CancellationToken cancellationToken = default)
    {
        // The license name is parsed case-insensitively, and unrecognized or null text becomes
        // Unknown. This is an exact enum-name match, unlike ParseLicenseType, which looks for
        // phrases inside free text.
        var licenseType = Enum.TryParse<PhotoLicenseType>(dto.LicenseType, true, out var lt)
            ? lt : PhotoLicenseType.Unknown;

        // A null SourceId is passed on as Guid.Empty instead of null.
        var photo = ResearchPhoto.CreateFromExternal(
            dto.EntityType,
            dto.EntityId,
            dto.OriginalUrl,
            dto.SourceId ?? Guid.Empty,
            dto.Caption,
            dto.Era,
            dto.Photographer,
            licenseType);

        _dbContext.Set<ResearchPhoto>().Add(photo);
        await _dbContext.SaveChangesAsync(cancellationToken);

        return photo.Id;
    }

    /// <inheritdoc />
    public async Task UpdateEquipmentResearchTrackingAsync(
        Guid equipmentId,
        int sourceCount,
        CancellationToken cancellationToken = default)
    {
        // Raw SQL writes straight to dbo.PrototypeEquipment and bypasses the change tracker, so
        // tracked entities are not updated. ResearchScore grows by 10 per call while it is below
        // 100 and is otherwise set to 100: 80 becomes 90, and 100 stays 100. An id with no
        // matching row updates nothing and raises no error.
        var sql = @"
            UPDATE dbo.PrototypeEquipment
            SET LastResearchedAt = @p0,
                ResearchSourceCount = ResearchSourceCount + @p1,
                ResearchScore = CASE
                    WHEN ResearchScore < 100 THEN ResearchScore + 10
                    ELSE 100
                END
            WHERE Id = @p2";

        // Arguments bind by position to @p0, @p1 and @p2, so their order must match the
        // placeholders. The timestamp is taken in UTC.
        await _dbContext.Database.ExecuteSqlRawAsync(
            sql,
            DateTimeOffset.UtcNow,
            sourceCount,
            equipmentId);
    }

    /// <summary>
    /// Deletes existing facts and photos from Grok research for an entity.
    /// This ensures fresh data replaces old data on re-research.
    /// </summary>
    private async Task DeleteExistingGrokDataAsync(
        string entityType,
        Guid equipmentId,
        CancellationToken cancellationToken)
    {
        // Find all Grok AI sources
        var grokSources = await _dbContext.Set<ResearchSource>()
            .Where(s => s.SourceName == "Grok AI" && s.SourceType == ResearchSourceType.Api)
            .Select(s => s.Id)
            .ToListAsync(cancellationToken);

        // Sources are matched by name and type across all entities, and facts and photos are then
        // narrowed to this entity. If no Grok source exists anywhere, there is nothing to delete
        // and the fact and photo queries are skipped.
        if (!grokSources.Any())
        {
            return;
        }

        // Delete facts from Grok sources
        var existingFacts = await _dbContext.Set<ResearchFact>()
            .Where(f => f.EntityType == entityType && f.EntityId == equipmentId && grokSources.Contains(f.SourceId))
            .ToListAsync(cancellationToken);

        // Delete photos from Grok sources
        var existingPhotos = await _dbContext.Set<ResearchPhoto>()
            .Where(p => p.EntityType == entityType && p.EntityId == equipmentId && p.SourceId.HasValue && grokSources.Contains(p.SourceId.Value))
            .ToListAsync(cancellationToken);

        // RemoveRange only stages the removal. Nothing leaves the database until the single
        // SaveChangesAsync below.
        if (existingFacts.Any())
        {
            _dbContext.Set<ResearchFact>().RemoveRange(existingFacts);
            _logger.LogInformation(
                "Removing {Count} existing Grok facts for equipment {EquipmentId}",
                existingFacts.Count, equipmentId);
        }

        // Photos with a null SourceId were excluded by the query, so they survive re-research.
        if (existingPhotos.Any())
        {
            _dbContext.Set<ResearchPhoto>().RemoveRange(existingPhotos);
            _logger.LogInformation(
                "Removing {Count} existing Grok photos for equipment {EquipmentId}",
                existingPhotos.Count, equipmentId);
        }

        // Save deletions before creating new records
        if (existingFacts.Any() || existingPhotos.Any())
        {
            // Deletions are committed first. CreateFactsFromResultAsync then loads existing facts
            // from the database and no longer sees the removed Grok facts, so matching values from
            // the new result are inserted as fresh rows.
            await _dbContext.SaveChangesAsync(cancellationToken);
        }
    }

    /// <summary>
    /// Creates ResearchFact records from Grok result fields.
    /// Uses upsert pattern: updates existing facts with same type, or adds new ones.
    /// Tracks touched fact types so ReconcilePrimaryAsync only operates on facts
    /// that were written in this batch.
    /// </summary>
    private async Task<int> CreateFactsFromResultAsync(
        string entityType,
        Guid equipmentId,
        Guid sourceId,
        GrokEquipmentResult result,
        CancellationToken cancellationToken)
    {
        // Load existing facts for this entity so we can upsert rather than blindly appending
        var existingFacts = await _dbContext.Set<ResearchFact>()
            .Where(f => f.EntityType == entityType && f.EntityId == equipmentId)
            .ToListAsync(cancellationToken);

        // newFacts collects this batch's inserts so that a value repeated within one result is
        // caught before anything is saved. touchedFactTypes records every type that received a
        // non-blank value and compares names case-insensitively.
        var newFacts = new List<ResearchFact>();
        var touchedFactTypes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        void AddOrUpdateFact(string factType, string? value, int confidence = 70)
        {
            // Blank or null values are dropped and do not mark the type as touched, so a type the
            // result left empty keeps its current Primary fact.
            if (string.IsNullOrWhiteSpace(value)) return;

            touchedFactTypes.Add(factType);

            // Check if fact already exists (same type AND value)
            var existing = existingFacts.FirstOrDefault(f => f.FactType == factType && f.FactValue == value);
            // A stored fact with the same type and exact value is kept, and its confidence only
            // moves up. An existing 60 with a new 70 becomes 70, while a new 50 leaves it at 60. A
            // stored null confidence is replaced by any value in 0 to 100, and values outside that
            // range change nothing.
            if (existing is not null)
            {
                // Boost confidence if re-confirmed by new source
                if (confidence >= 0 && confidence <= 100)
                {
                    if (!existing.Confidence.HasValue || confidence > existing.Confidence.Value)
                    {
                        existing.UpdateConfidence(confidence);
                    }
                }
                return;
            }

            // Check newly added facts in this batch too
            var newExisting = newFacts.FirstOrDefault(f => f.FactType == factType && f.FactValue == value);
            // The same rule covers a value repeated within this result. Two identical citations,
            // for example, produce one fact, not two.
            if (newExisting is not null)
            {
                if (confidence >= 0 && confidence <= 100)
                {
                    if (!newExisting.Confidence.HasValue || confidence > newExisting.Confidence.Value)
                    {
                        newExisting.UpdateConfidence(confidence);
                    }
                }
                return;
            }

            // New fact type/value combo — check if there are conflicting existing facts
            var hasConflictingType = existingFacts.Any(f => f.FactType == factType)
                                     || newFacts.Any(f => f.FactType == factType);
            // A new value for a type that already has any fact, stored or in this batch, is
            // flagged Alternate before it is added. ReconcilePrimaryAsync later decides which fact
            // of the type is Primary, so this flag is only a starting point.
            var fact = ResearchFact.Create(entityType, equipmentId, sourceId, factType, value, confidence);
            if (hasConflictingType)
            {
                // This value conflicts with existing ones — mark as Alternate
                fact.MarkAlternate();
            }
            newFacts.Add(fact);
        }

        // Core equipment identification
        AddOrUpdateFact("PrototypeMatchConfidence", result.PrototypeMatchConfidence, 95);
        // Confidences are fixed per field. Identity and registry fields get 85 to 95, most
        // descriptive fields get 70, and entries built from lists get 50 to 80.
        AddOrUpdateFact("PrototypeMatchNotes", result.PrototypeMatchNotes, 90);
        // Nullable booleans become "True" or "False" through ToString, and a null skips the fact.
        AddOrUpdateFact("IsModelOnly", result.IsModelOnly?.ToString(), 95);

        // Registry
        AddOrUpdateFact("ReportingMark", result.ReportingMark, 95);
        AddOrUpdateFact("RoadNumber", result.RoadNumber, 95);
        AddOrUpdateFact("RailroadName", result.RailroadName, 90);
        AddOrUpdateFact("RailroadFullName", result.RailroadFullName, 85);

        // Build/Construction
        AddOrUpdateFact("Builder", result.Builder, 70);
        // The year is stored as its text form, so 1952 becomes "1952".
        AddOrUpdateFact("YearBuilt", result.YearBuilt?.ToString(), 70);
        AddOrUpdateFact("BuildDate", result.BuildDate, 70);

        // Specifications
        AddOrUpdateFact("EquipmentType", result.EquipmentType, 70);
        AddOrUpdateFact("EquipmentSubType", result.EquipmentSubType, 70);
        AddOrUpdateFact("CarClass", result.CarClass, 70);
        AddOrUpdateFact("Dimensions", result.Dimensions, 70);
        AddOrUpdateFact("Capacity", result.Capacity, 70);
        AddOrUpdateFact("PowerOutput", result.PowerOutput, 70);
        AddOrUpdateFact("OtherSpecs", result.OtherSpecs, 70);

        // Status/Disposition
        AddOrUpdateFact("Disposition", result.Disposition, 70);
        AddOrUpdateFact("IsPreserved", result.IsPreserved?.ToString(), 70);
        AddOrUpdateFact("PreservationLocation", result.PreservationLocation, 70);
        AddOrUpdateFact("PreservationCondition", result.PreservationCondition, 70);
        AddOrUpdateFact("Accessibility", result.Accessibility, 70);
        AddOrUpdateFact("LastStatusUpdate", result.LastStatusUpdate, 70);

        // Historical
        AddOrUpdateFact("FleetRole", result.FleetRole, 70);
        AddOrUpdateFact("EconomicImpact", result.EconomicImpact, 70);
        AddOrUpdateFact("HistoricalNotes", result.HistoricalNotes, 70);
        AddOrUpdateFact("ServiceHistory", result.ServiceHistory, 70);

        // Model information
        AddOrUpdateFact("ModelManufacturer", result.ModelManufacturer, 70);
        AddOrUpdateFact("ModelProductionEra", result.ModelProductionEra, 70);
        AddOrUpdateFact("CollectorValue", result.CollectorValue, 70);

        // Rich timeline data
        if (result.HistoryTimeline?.Any() == true)
        {
            // Each timeline entry becomes one TimelineEvent fact in the form "Year: Event", with "
            // - Details" appended when present. For example, 1952, "Delivered" and "to the
            // railroad" give "1952: Delivered - to the railroad". Entries without an event are
            // skipped even if their other fields are set.
            foreach (var evt in result.HistoryTimeline)
            {
                if (!string.IsNullOrWhiteSpace(evt.Event))
                {
                    var timelineText = $"{evt.Year}: {evt.Event}";
                    if (!string.IsNullOrWhiteSpace(evt.Details))
                        timelineText += $" - {evt.Details}";
                    AddOrUpdateFact("TimelineEvent", timelineText, 60);
                }
            }
        }

        // Ownership records
        if (result.OwnershipHistory?.Any() == true)
        {
            // Ownership and livery entries follow the same pattern, with notes or reason in
            // parentheses. The whole text is the fact value, so any change in wording yields a new
            // Alternate fact instead of updating the old one.
            foreach (var record in result.OwnershipHistory)
            {
                if (!string.IsNullOrWhiteSpace(record.Owner))
                {
                    var ownerText = $"{record.Period}: {record.Owner}";
                    if (!string.IsNullOrWhiteSpace(record.Notes))
                        ownerText += $" ({record.Notes})";
                    AddOrUpdateFact("OwnershipRecord", ownerText, 65);
                }
            }
        }

        // Livery changes
        if (result.LiveryChanges?.Any() == true)
        {
            foreach (var change in result.LiveryChanges)
            {
                if (!string.IsNullOrWhiteSpace(change.Scheme))
                {
                    var liveryText = $"{change.Period}: {change.Scheme}";
                    if (!string.IsNullOrWhiteSpace(change.Reason))
                        liveryText += $" ({change.Reason})";
                    AddOrUpdateFact("LiveryRecord", liveryText, 60);
                }
            }
        }

        // Related equipment
        if (result.RelatedEquipment?.Any() == true)
        {
            // Blank names are filtered out before they reach the helper.
            foreach (var related in result.RelatedEquipment.Where(r => !string.IsNullOrWhiteSpace(r)))
            {
                AddOrUpdateFact("RelatedEquipment", related, 50);
            }
        }

        // Model versions available
        if (result.ModelVersions?.Any() == true)
        {
            foreach (var model in result.ModelVersions)
            {
                if (!string.IsNullOrWhiteSpace(model.Manufacturer))
                {
                    // Builds a space-joined description from the fields that are present.
                    // Manufacturer M, scale HO, product number 123, DCC and sound, and price 149.5
                    // give "M HO #123 (DCC+Sound) $149.50". The price digits follow the current
                    // culture's number format.
                    var parts = new List<string> { model.Manufacturer };
                    if (!string.IsNullOrWhiteSpace(model.Scale))
                        parts.Add(model.Scale);
                    if (!string.IsNullOrWhiteSpace(model.ProductNumber))
                        parts.Add($"#{model.ProductNumber}");
                    if (!string.IsNullOrWhiteSpace(model.DetailLevel))
                        parts.Add(model.DetailLevel);
                    
                    // Add features
                    var features = new List<string>();
                    if (model.DccEquipped == true) features.Add("DCC");
                    if (model.SoundEquipped == true) features.Add("Sound");
                    if (features.Any())
                        parts.Add($"({string.Join("+", features)})");
                    
                    if (model.Msrp.HasValue)
                        parts.Add($"${model.Msrp:F2}");

                    var modelText = string.Join(" ", parts);
                    
                    AddOrUpdateFact("ModelVersion", modelText, 55);

                    // Also save URL if available
                    if (!string.IsNullOrWhiteSpace(model.ProductUrl))
                    {
                        // The URL fact is prefixed with manufacturer and scale, so URLs for
                        // different models of the same maker stay distinguishable as values.
                        AddOrUpdateFact("ModelProductUrl", $"{model.Manufacturer} {model.Scale}: {model.ProductUrl}", 50);
                    }
                }
            }
        }

        // Citations (important - which sources were consulted)
        if (result.Citations?.Any() == true)
        {
            foreach (var citation in result.Citations.Where(c => !string.IsNullOrWhiteSpace(c)))
            {
                AddOrUpdateFact("Citation", citation, 80);
            }
        }

        // Customization suggestions (for recommendation system)
        if (result.CustomizationSuggestions?.Any() == true)
        {
            // Suggestions without text are skipped, and the aspect and basis are folded into the
            // value the same way as the records above.
            foreach (var suggestion in result.CustomizationSuggestions)
            {
                if (!string.IsNullOrWhiteSpace(suggestion.Suggestion))
                {
                    var custText = $"{suggestion.Aspect}: {suggestion.Suggestion}";
                    if (!string.IsNullOrWhiteSpace(suggestion.BasedOn))
                        custText += $" (based on: {suggestion.BasedOn})";
                    AddOrUpdateFact("CustomizationSuggestion", custText, 50);
                }
            }
        }

        // Save all new facts first
        if (newFacts.Count > 0)
        {
            _dbContext.Set<ResearchFact>().AddRange(newFacts);
        }
        // This save runs even when there are no new facts, because confidence raises on already
        // tracked facts also need to be written.
        await _dbContext.SaveChangesAsync(cancellationToken);

        // Now reconcile primary/alternate flags for fact types that were actually touched
        foreach (var factType in touchedFactTypes)
        {
            // Reconciliation queries the database, so it must run after the save above to see the
            // newly inserted facts. Each touched type costs one query and possibly one save.
            await ReconcilePrimaryAsync(entityType, equipmentId, factType, cancellationToken);
        }

        // Only inserts are counted; raised confidences and later Primary changes are not included.
        return newFacts.Count; // Return new facts count
    }

    /// <summary>
    /// Ensures exactly one Primary fact per (EntityType, EntityId, FactType).
    /// Picks the fact with the highest confidence; ties broken by most recent.
    /// All others are downgraded to Alternate.
    /// </summary>
    private async Task ReconcilePrimaryAsync(
        string entityType,
        Guid entityId,
        string factType,
        CancellationToken cancellationToken)
    {
        // Every fact of this type for the entity is considered, whatever its source, so a fact
        // from another source can win over the Grok facts.
        var allFacts = await _dbContext.Set<ResearchFact>()
            .Where(f => f.EntityType == entityType && f.EntityId == entityId && f.FactType == factType)
            .ToListAsync(cancellationToken);

        if (allFacts.Count == 0) return;

        // Verified facts rank first, then higher confidence with null treated as lowest, then the
        // newest CreatedAt. An unverified 95 loses to a verified 70, and of two unverified 70s the
        // later one wins.
        var winner = allFacts
            .OrderByDescending(f => f.IsVerified)
            .ThenByDescending(f => f.Confidence ?? int.MinValue)
            .ThenByDescending(f => f.CreatedAt)
            .First();

        var changed = false;
        // Only facts whose flag differs from the outcome are changed. The changed flag guards the
        // save, so a type that is already consistent causes no write.
        foreach (var fact in allFacts)
        {
            if (fact == winner)
            {
                if (!fact.IsPrimary)
                {
                    fact.MarkPrimary();
                    changed = true;
                }
            }
            else
            {
                if (fact.IsPrimary)
                {
                    fact.MarkAlternate();
                    changed = true;
                }
            }
        }

        if (changed)
        {
            await _dbContext.SaveChangesAsync(cancellationToken);
        }
    }

    /// <summary>
    /// Creates ResearchPhoto records from Grok VisualMedia.
    /// </summary>
    private async Task<int> CreatePhotosFromResultAsync(
        string entityType,
        Guid equipmentId,
        Guid sourceId,
        GrokEquipmentResult result,
        CancellationToken cancellationToken)
    {
        // A null or empty media list means no photos and no save.
        if (result.VisualMedia == null || !result.VisualMedia.Any())
        {
            return 0;
        }

        var photos = new List<ResearchPhoto>();

        // Media without a source URL are skipped. The rest are inserted without checking for
        // existing photos with the same URL; older Grok photos are replaced only through
        // DeleteExistingGrokDataAsync.
        foreach (var media in result.VisualMedia.Where(m => !string.IsNullOrWhiteSpace(m.SourceUrl)))
        {
            var licenseType = ParseLicenseType(media.License);

            var photo = ResearchPhoto.CreateFromExternal(
                entityType,
                equipmentId,
                media.SourceUrl!,
                sourceId,
                media.Description,
                media.Era,
                media.Photographer,
                licenseType);

            photos.Add(photo);
        }

        if (photos.Count > 0)
        {
            _dbContext.Set<ResearchPhoto>().AddRange(photos);
            await _dbContext.SaveChangesAsync(cancellationToken);
        }

        return photos.Count;
    }

    /// <summary>
    /// Maps free-text license descriptions to PhotoLicenseType by searching the lowercased text for
    /// substrings. The checks run in order, and the first match wins.
    /// </summary>
    private static PhotoLicenseType ParseLicenseType(string? license)
    {
        if (string.IsNullOrWhiteSpace(license))
            return PhotoLicenseType.Unknown;

        var normalized = license.ToLowerInvariant();

        if (normalized.Contains("public domain") || normalized.Contains("pd"))
            return PhotoLicenseType.PublicDomain;

        // Share-alike and non-commercial are tested before plain cc-by because "cc-by" is
        // contained in both. "CC BY-SA 4.0", for example, lowercases to "cc by-sa 4.0" and returns
        // CreativeCommonsShareAlike.
        if (normalized.Contains("cc-by-sa") || normalized.Contains("cc by-sa"))
            return PhotoLicenseType.CreativeCommonsShareAlike;

        if (normalized.Contains("cc-by-nc") || normalized.Contains("cc by-nc"))
            return PhotoLicenseType.CreativeCommonsNonCommercial;

        if (normalized.Contains("cc-by") || normalized.Contains("cc by") || normalized.Contains("creative commons"))
            return PhotoLicenseType.CreativeCommonsAttribution;

        if (normalized.Contains("fair use"))
            return PhotoLicenseType.FairUse;

        // The © sign is matched as written. Text that matches none of the phrases falls through to
        // Unknown.
        if (normalized.Contains("copyright") || normalized.Contains("©") || normalized.Contains("all rights"))
            return PhotoLicenseType.Restricted;

        return PhotoLicenseType.Unknown;
    }

    /// <inheritdoc />
    public async Task<ResearchCacheStatus> GetResearchCacheStatusAsync(
        Guid equipmentId,
        string entityType = "Equipment",
        CancellationToken cancellationToken = default)
    {
        // With no facts the status is Empty even if photos exist, and the remaining queries are
        // skipped.
        var factCount = await _dbContext.ResearchFacts
            .Where(f => f.EntityType == entityType && f.EntityId == equipmentId)
            .CountAsync(cancellationToken);

        if (factCount == 0)
        {
            return ResearchCacheStatus.Empty;
        }

        var photoCount = await _dbContext.ResearchPhotos
            .Where(p => p.EntityType == entityType && p.EntityId == equipmentId)
            .CountAsync(cancellationToken);

        // LastResearchedAt here is the newest fact's CreatedAt. It comes from the facts table, not
        // from the PrototypeEquipment column that UpdateEquipmentResearchTrackingAsync sets.
        var lastResearchedAt = await _dbContext.ResearchFacts
            .Where(f => f.EntityType == entityType && f.EntityId == equipmentId)
            .OrderByDescending(f => f.CreatedAt)
            .Select(f => f.CreatedAt)
            .FirstOrDefaultAsync(cancellationToken);

        // No ordering is applied, so when several PrototypeMatchConfidence facts exist, this query
        // does not fix which value is returned. Null means there is none.
        var prototypeMatchConfidence = await _dbContext.ResearchFacts
            .Where(f => f.EntityType == entityType && f.EntityId == equipmentId
                     && f.FactType == "PrototypeMatchConfidence")
            .Select(f => f.FactValue)
            .FirstOrDefaultAsync(cancellationToken);

        return new ResearchCacheStatus
        {
            HasResearch = true,
            FactCount = factCount,
            PhotoCount = photoCount,
            LastResearchedAt = lastResearchedAt,
            PrototypeMatchConfidence = prototypeMatchConfidence
        };
    }
}
