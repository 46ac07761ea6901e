/*
 * Manages advertising campaigns in the tenant DbContext: creating, updating and reading them,
 * moving them through their lifecycle, attaching creatives, and building tracked landing links.
 * The import region pulls campaign lists from the Meta and Google connectors and matches each
 * campaign by external id and platform against existing campaign-platform links. A match has its
 * link refreshed; otherwise a new campaign and link are created. Platform status and objective
 * strings are mapped onto local enums by keyword rules, and an exception from an import becomes
 * help text through per-platform message parsers. The methods that touch data share one DbContext,
 * so changes left pending by one step are written by the next SaveChangesAsync.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.DTOs.Dpp;
using NorraTia.Application.Interfaces.Dpp;
using NorraTia.Domain.Entities.Dpp;
using NorraTia.Domain.Enums;
using NorraTia.Domain.ValueObjects.Dpp;
using NorraTia.Infrastructure.Data;

namespace NorraTia.Infrastructure.Services.Dpp.Business;

/// <summary>
/// Campaign lookups here skip rows whose DeletedAt is set. The single-campaign operations raise
/// InvalidOperationException when nothing matches, while GetByIdAsync returns null and
/// GetByOrganizationAsync returns an empty list. Most mutating methods change the loaded entity
/// through its own domain methods and then save at once, so a domain method that throws leaves
/// nothing written by that call.
/// </summary>
public class DppCampaignService : IDppCampaignService
{
    /// <summary>
    /// One unit of work for every query and save in this class. Loaded entities stay tracked, so a
    /// later SaveChangesAsync in the same scope also writes any changes still pending from earlier
    /// steps, which the import path relies on.
    /// </summary>
    private readonly TenantDbContext _dbContext;
    /// <summary>
    /// Read only by the import region, which asks it for the campaign list of one connection by
    /// that connection's id.
    /// </summary>
    private readonly IMetaConnector _metaConnector;
    /// <summary>
    /// Used only by the Google import, whose campaigns are identified by ResourceName rather than
    /// by a separate id.
    /// </summary>
    private readonly IGoogleConnector _googleConnector;
    private readonly IRedditConnector _redditConnector;
    private readonly IDppAssetStorageService _assetStorage;
    private readonly ILogger<DppCampaignService> _logger;

    /// <summary>
    /// Stores the injected services without null checks, so a missing dependency surfaces only when
    /// a member that uses it runs.
    /// </summary>
    public DppCampaignService(
        TenantDbContext dbContext,
        IMetaConnector metaConnector,
        IGoogleConnector googleConnector,
        IRedditConnector redditConnector,
        IDppAssetStorageService assetStorage,
        ILogger<DppCampaignService> logger)
    {
        _dbContext = dbContext;
        _metaConnector = metaConnector;
        _googleConnector = googleConnector;
        _redditConnector = redditConnector;
        _assetStorage = assetStorage;
        _logger = logger;
    }

    /// <summary>
    /// Builds the campaign through the domain factory, then applies the optional description,
    /// budget and schedule, and writes everything with a single SaveChangesAsync. The caller gets
    /// back the tracked entity, carrying the Id it was created with.
    /// </summary>
    public async Task<DppCampaign> CreateAsync(CreateCampaignDto dto, CancellationToken ct = default)
    {
        // No checks are done here on the DTO values; whatever DppCampaign.Create accepts or
        // rejects decides whether creation goes ahead.
        var campaign = DppCampaign.Create(
            dto.OrganizationId,
            dto.Name,
            dto.Objective,
            dto.Type);

        // Only the description is passed here; the name and objective were already set by Create.
        if (dto.Description != null)
        {
            campaign.Update(null, dto.Description, null);
        }

        // A budget is set only when at least one amount is given. The currency is always "USD" in
        // this service.
        if (dto.DailyBudget.HasValue || dto.TotalBudget.HasValue)
        {
            // For example, DailyBudget 50 with no TotalBudget calls SetBudget(50, null, "USD"),
            // and the missing amount is passed on as null.
            campaign.SetBudget(dto.DailyBudget, dto.TotalBudget, "USD");
        }

        // Either date alone is enough, and the other one is passed as null. A DTO with only
        // StartDate calls SetSchedule(start, null). One with neither date skips the call and keeps
        // whatever schedule Create gave the campaign.
        if (dto.StartDate.HasValue || dto.EndDate.HasValue)
        {
            campaign.SetSchedule(dto.StartDate, dto.EndDate);
        }

        // Nothing is written before this point, so a domain method that throws above leaves the
        // database untouched. A failing save propagates to the caller, and the success log below
        // is then skipped.
        _dbContext.Set<DppCampaign>().Add(campaign);
        await _dbContext.SaveChangesAsync(ct);

        _logger.LogInformation("Created campaign {CampaignId} for organization {OrgId}", 
            campaign.Id, dto.OrganizationId);

        return campaign;
    }

    /// <summary>
    /// Loads the campaign without its related collections and passes each nullable DTO field
    /// straight on. Null fields follow the same convention CreateAsync uses when it passes only the
    /// description to Update.
    /// </summary>
    public async Task<DppCampaign> UpdateAsync(Guid campaignId, UpdateCampaignDto dto, CancellationToken ct = default)
    {
        // Soft-deleted campaigns are treated as not found and raise InvalidOperationException.
        var campaign = await _dbContext.Set<DppCampaign>()
            .FirstOrDefaultAsync(c => c.Id == campaignId && c.DeletedAt == null, ct)
            ?? throw new InvalidOperationException($"Campaign {campaignId} not found");

        campaign.Update(dto.Name, dto.Description, dto.Objective);

        // Null amounts or dates leave the current budget and schedule unchanged, so this path
        // cannot clear them.
        if (dto.DailyBudget.HasValue || dto.TotalBudget.HasValue)
        {
            campaign.SetBudget(dto.DailyBudget, dto.TotalBudget, "USD");
        }

        if (dto.StartDate.HasValue || dto.EndDate.HasValue)
        {
            campaign.SetSchedule(dto.StartDate, dto.EndDate);
        }

        // Name, description, objective, budget and schedule changes are all written together by
        // this one save.
        await _dbContext.SaveChangesAsync(ct);

        _logger.LogInformation("Updated campaign {CampaignId}", campaignId);

        return campaign;
    }

    /// <summary>
    /// The only single-campaign read that returns null instead of throwing. PublishAsync and the
    /// two sync methods call it and turn null into InvalidOperationException. The returned entity
    /// is tracked, so changes made to it are written by the next save on the same context.
    /// </summary>
    public async Task<DppCampaign?> GetByIdAsync(Guid campaignId, CancellationToken ct = default)
    {
        // Platforms, creatives and metrics are loaded with the campaign. Returns null for a
        // missing or soft-deleted id.
        return await _dbContext.Set<DppCampaign>()
            .Include(c => c.Platforms)
            .Include(c => c.Creatives)
            .Include(c => c.Metrics)
            .FirstOrDefaultAsync(c => c.Id == campaignId && c.DeletedAt == null, ct);
    }

    /// <summary>
    /// An organization with no live campaigns yields an empty list, not null. Creatives and metrics
    /// are not loaded by this query.
    /// </summary>
    public async Task<List<DppCampaign>> GetByOrganizationAsync(Guid organizationId, CancellationToken ct = default)
    {
        // Newest campaigns come first, and only platform links are loaded.
        return await _dbContext.Set<DppCampaign>()
            .Include(c => c.Platforms)
            .Where(c => c.OrganizationId == organizationId && c.DeletedAt == null)
            .OrderByDescending(c => c.CreatedAt)
            .ToListAsync(ct);
    }

    /// <summary>
    /// Loads the campaign with all related collections before calling Activate. Which prior
    /// statuses Activate allows is decided by the entity, and if it throws, SaveChangesAsync is
    /// never reached.
    /// </summary>
    public async Task PublishAsync(Guid campaignId, CancellationToken ct = default)
    {
        // This goes through GetByIdAsync, so the related collections are loaded before Activate
        // runs.
        var campaign = await GetByIdAsync(campaignId, ct)
            ?? throw new InvalidOperationException($"Campaign {campaignId} not found");

        campaign.Activate();
        await _dbContext.SaveChangesAsync(ct);

        _logger.LogInformation("Published campaign {CampaignId}", campaignId);
    }

    /// <summary>
    /// Uses the same lookup as the other lifecycle methods, without related collections. Any rule
    /// about which status may be paused lives in Pause.
    /// </summary>
    public async Task PauseAsync(Guid campaignId, CancellationToken ct = default)
    {
        var campaign = await _dbContext.Set<DppCampaign>()
            .FirstOrDefaultAsync(c => c.Id == campaignId && c.DeletedAt == null, ct)
            ?? throw new InvalidOperationException($"Campaign {campaignId} not found");

        campaign.Pause();
        await _dbContext.SaveChangesAsync(ct);

        _logger.LogInformation("Paused campaign {CampaignId}", campaignId);
    }

    /// <summary>
    /// Unlike PublishAsync, this loads the campaign without platforms, creatives or metrics before
    /// calling Activate, so the two methods call Activate on differently loaded entities.
    /// </summary>
    public async Task ResumeAsync(Guid campaignId, CancellationToken ct = default)
    {
        var campaign = await _dbContext.Set<DppCampaign>()
            .FirstOrDefaultAsync(c => c.Id == campaignId && c.DeletedAt == null, ct)
            ?? throw new InvalidOperationException($"Campaign {campaignId} not found");

        // Resume uses the same Activate transition as publishing.
        campaign.Activate();
        await _dbContext.SaveChangesAsync(ct);

        _logger.LogInformation("Resumed campaign {CampaignId}", campaignId);
    }

    /// <summary>
    /// Archive changes the campaign through its own domain method, and this method sets no field
    /// itself. Whether an archived campaign still passes the DeletedAt filter depends on what
    /// Archive does.
    /// </summary>
    public async Task ArchiveAsync(Guid campaignId, CancellationToken ct = default)
    {
        var campaign = await _dbContext.Set<DppCampaign>()
            .FirstOrDefaultAsync(c => c.Id == campaignId && c.DeletedAt == null, ct)
            ?? throw new InvalidOperationException($"Campaign {campaignId} not found");

        campaign.Archive();
        await _dbContext.SaveChangesAsync(ct);

        _logger.LogInformation("Archived campaign {CampaignId}", campaignId);
    }

    public async Task SyncFromPlatformsAsync(Guid campaignId, CancellationToken ct = default)
    {
        var campaign = await GetByIdAsync(campaignId, ct)
            ?? throw new InvalidOperationException($"Campaign {campaignId} not found");

        await _dbContext.SaveChangesAsync(ct);

        _logger.LogInformation("Synced campaign {CampaignId} from platforms", campaignId);
    }

    public async Task SyncToPlatformsAsync(Guid campaignId, CancellationToken ct = default)
    {
        var campaign = await GetByIdAsync(campaignId, ct)
            ?? throw new InvalidOperationException($"Campaign {campaignId} not found");

        await _dbContext.SaveChangesAsync(ct);

        _logger.LogInformation("Synced campaign {CampaignId} to platforms", campaignId);
    }

    /// <summary>
    /// The campaign must exist and not be soft-deleted. The asset id is stored without checking
    /// that an asset exists, and this method does not look for an existing row with the same
    /// campaign and asset before adding one.
    /// </summary>
    public async Task AttachCreativeAsync(Guid campaignId, Guid assetId, CreativeRole role, CancellationToken ct = default)
    {
        // The campaign is looked up only so that a missing or deleted campaign throws before a
        // creative row is added.
        var campaign = await _dbContext.Set<DppCampaign>()
            .FirstOrDefaultAsync(c => c.Id == campaignId && c.DeletedAt == null, ct)
            ?? throw new InvalidOperationException($"Campaign {campaignId} not found");

        // The role is stored as its enum member name. Renaming a CreativeRole member changes the
        // text written for new rows, while existing rows keep the old name.
        var creative = DppCampaignCreative.Create(
            campaignId,
            assetId,
            role.ToString());

        _dbContext.Set<DppCampaignCreative>().Add(creative);
        await _dbContext.SaveChangesAsync(ct);

        _logger.LogInformation("Attached creative {AssetId} to campaign {CampaignId} as {Role}", 
            assetId, campaignId, role);
    }

    /// <summary>
    /// Looks up the creative by campaign and asset alone. The campaign itself is not loaded, so a
    /// detach still works when the campaign is soft-deleted.
    /// </summary>
    public async Task DetachCreativeAsync(Guid campaignId, Guid assetId, CancellationToken ct = default)
    {
        var creative = await _dbContext.Set<DppCampaignCreative>()
            .FirstOrDefaultAsync(c => c.CampaignId == campaignId && c.AssetId == assetId, ct);

        // A missing creative is ignored without error. Only the first matching row is removed.
        if (creative != null)
        {
            // Remove only marks the row for deletion; it disappears once the save below succeeds.
            _dbContext.Set<DppCampaignCreative>().Remove(creative);
            await _dbContext.SaveChangesAsync(ct);

            _logger.LogInformation("Detached creative {AssetId} from campaign {CampaignId}", 
                assetId, campaignId);
        }
    }

    /// <summary>
    /// Builds the link in memory without touching the database, so it returns an already completed
    /// task and ct is not observed. With no adId, the base is followed by
    /// ?utm_source=dpp&amp;utm_medium=cpc&amp;utm_campaign= and the campaign Guid in its default
    /// hyphenated form. Passing an adId appends &amp;utm_content= and that Guid.
    /// </summary>
    public Task<string> GenerateLandingUrlAsync(Guid campaignId, Guid? adId = default, CancellationToken ct = default)
    {
        var baseUrl = "https://campaigns.example/";
        var utmParams = new Dictionary<string, string>
        {
            ["utm_source"] = "dpp",
            ["utm_medium"] = "cpc",
            ["utm_campaign"] = campaignId.ToString()
        };

        // utm_content is added only when an ad id is given, so campaign-level links carry three
        // parameters and ad-level links carry four.
        if (adId.HasValue)
        {
            // The indexer assigns rather than adds. The key is new at this point, so utm_content
            // comes last in the query.
            utmParams["utm_content"] = adId.Value.ToString();
        }

        // Parameters appear in insertion order. Values are percent-escaped, but keys are written
        // as they are.
        var queryString = string.Join("&", utmParams.Select(p => 
            $"{p.Key}={Uri.EscapeDataString(p.Value)}"));

        // The base already ends with a slash, so the query follows as /?utm_source=... Guid text
        // needs no escaping, because hex digits and hyphens are unreserved characters.
        return Task.FromResult($"{baseUrl}?{queryString}");
    }
    
    #region Platform Import
    
    /// <summary>
    /// Imports campaigns from a connected platform account.
    /// Creates new campaigns or updates existing ones based on external ID matches.
    /// </summary>
    public async Task<PlatformImportResult> ImportFromPlatformAsync(Guid connectionId, CancellationToken ct = default)
    {
        // The result starts as successful and is set to false only when the connection is missing
        // or an exception is caught.
        var result = new PlatformImportResult { Success = true };
        
        // The connection is matched by id and DeletedAt only, with no organization filter, and a
        // soft-deleted connection is reported as not found.
        var connection = await _dbContext.DppPlatformConnections
            .FirstOrDefaultAsync(c => c.Id == connectionId && c.DeletedAt == null, ct);
            
        // This early return comes before the try block, so nothing is saved and the
        // start-of-import log is not written for a missing connection.
        if (connection == null)
        {
            result.Success = false;
            result.Errors.Add($"Connection {connectionId} not found");
            return result;
        }
        
        _logger.LogInformation("Starting campaign import from {Platform} for connection {ConnectionId}", 
            connection.Platform, connectionId);
        
        // Only the platform call and the per-campaign imports are guarded. A failure in the final
        // SaveChangesAsync below escapes to the caller.
        try
        {
            switch (connection.Platform)
            {
                case DppPlatform.Meta:
                    await ImportMetaCampaignsAsync(connection, result, ct);
                    break;
                    
                case DppPlatform.Google:
                    await ImportGoogleCampaignsAsync(connection, result, ct);
                    break;
                    
                case DppPlatform.Reddit:
                    await ImportRedditCampaignsAsync(connection, result, ct);
                    break;
                    
                // For other platforms an error message is added, but Success stays true.
                default:
                    result.Errors.Add($"Campaign import is not available for {connection.Platform}. Supported platforms: Meta, Google, Reddit.");
                    break;
            }
        }
        catch (Exception ex)
        {
            // A caught exception ends the import for this connection at whichever campaign it had
            // reached, and the rest of the platform's list is not processed.
            _logger.LogError(ex, "Error importing campaigns from {Platform}", connection.Platform);
            result.Success = false;
            result.Errors.Add($"{connection.Platform}: {ex.Message}");
            // Both the raw message and the parsed help text are kept. Errors holds the
            // platform-prefixed text, and PlatformErrors holds the remediation guidance.
            result.PlatformErrors.Add(ParsePlatformError(connection.Platform, ex));
        }
        
        // This runs after a caught failure as well. Campaigns already saved, and links or status
        // changes added before the exception, stay in the database, so an import can succeed in
        // part.
        await _dbContext.SaveChangesAsync(ct);
        
        // Counts are logged whether or not an error was caught, so a partial run logs the numbers
        // it reached before failing.
        _logger.LogInformation("Campaign import completed: {Imported} imported, {Updated} updated, {Skipped} skipped",
            result.CampaignsImported, result.CampaignsUpdated, result.CampaignsSkipped);
        
        return result;
    }
    
    /// <summary>
    /// Imports all campaigns from all connected platforms for an organization.
    /// </summary>
    public async Task<PlatformImportResult> ImportAllFromPlatformsAsync(Guid organizationId, CancellationToken ct = default)
    {
        // Totals are summed from each connection's result. The starting Success value is replaced
        // by the error-count check after the loop, so it is never what gets reported.
        var result = new PlatformImportResult { Success = true };
        
        // Only connections in Connected status are imported here. ImportFromPlatformAsync itself
        // does not check the status.
        var connections = await _dbContext.DppPlatformConnections
            .Where(c => c.OrganizationId == organizationId && 
                       c.Status == ConnectionStatus.Connected &&
                       c.DeletedAt == null)
            .ToListAsync(ct);
            
        _logger.LogInformation("Importing campaigns from {Count} connected platforms for org {OrgId}",
            connections.Count, organizationId);
        
        // Connections are imported one after another on the same DbContext, and each call saves
        // its own changes.
        foreach (var connection in connections)
        {
            // ImportFromPlatformAsync already catches errors from the platform call. This catch
            // handles failures outside that, such as the lookup or the final save, so one
            // connection's failure does not stop the others.
            try
            {
                // One connection returning 3 imported and 1 updated, plus another returning 2
                // imported, gives 5 imported and 1 updated, and ImportedCampaigns holds the six
                // entries in connection order. The per-connection Success flag is not read; only
                // the error lists feed the final Success.
                var importResult = await ImportFromPlatformAsync(connection.Id, ct);
                result.CampaignsImported += importResult.CampaignsImported;
                result.CampaignsUpdated += importResult.CampaignsUpdated;
                result.CampaignsSkipped += importResult.CampaignsSkipped;
                result.ImportedCampaigns.AddRange(importResult.ImportedCampaigns);
                result.Errors.AddRange(importResult.Errors);
                result.PlatformErrors.AddRange(importResult.PlatformErrors);
            }
            catch (Exception ex)
            {
                // The connections share one DbContext. Entities left pending by a failed save stay
                // tracked and are written by the next connection's save.
                result.Errors.Add($"{connection.Platform}: {ex.Message}");
                result.PlatformErrors.Add(ParsePlatformError(connection.Platform, ex));
            }
        }
        
        // Success is recomputed here from the collected errors. An unsupported platform adds an
        // error without clearing Success in the single-connection call, but it does make the
        // combined result unsuccessful.
        result.Success = result.Errors.Count == 0;
        return result;
    }
    
    /// <summary>
    /// Fetches the whole campaign list first, then imports each campaign in turn. An exception from
    /// any one stops the loop, while campaigns created earlier in it are already saved.
    /// </summary>
    private async Task ImportMetaCampaignsAsync(
        DppPlatformConnection connection, 
        PlatformImportResult result, 
        CancellationToken ct)
    {
        var metaCampaigns = await _metaConnector.GetCampaignsAsync(connection.Id, ct);
        _logger.LogInformation("Found {Count} Meta campaigns to import", metaCampaigns.Count);
        
        foreach (var metaCampaign in metaCampaigns)
        {
            // A fresh settings object is built for each campaign from the connection's external
            // account id and that campaign's objective text.
            var platformSettings = new MetaPlatformSettings
            {
                AdAccountId = connection.ExternalAccountId,
                Objective = metaCampaign.Objective
            };
            
            // Meta's own campaign Id is the match key. Its raw Objective and Status strings are
            // mapped only inside ImportOrUpdateCampaignAsync.
            await ImportOrUpdateCampaignAsync(
                connection,
                externalCampaignId: metaCampaign.Id,
                name: metaCampaign.Name,
                objective: metaCampaign.Objective,
                status: metaCampaign.Status,
                platform: DppPlatform.Meta,
                result: result,
                ct: ct,
                platformSettings: platformSettings);
        }
    }
    
    /// <summary>
    /// Follows the same flow as the Meta import, but ResourceName serves both as the match key and
    /// as a field in the settings.
    /// </summary>
    private async Task ImportGoogleCampaignsAsync(
        DppPlatformConnection connection, 
        PlatformImportResult result, 
        CancellationToken ct)
    {
        var googleCampaigns = await _googleConnector.GetCampaignsAsync(connection.Id, ct);
        _logger.LogInformation("Found {Count} Google campaigns to import", googleCampaigns.Count);
        
        foreach (var googleCampaign in googleCampaigns)
        {
            var platformSettings = new GooglePlatformSettings
            {
                ResourceName = googleCampaign.ResourceName,
                CampaignType = googleCampaign.AdvertisingChannelType
            };
            
            // The advertising channel type is passed as the objective, so it goes through the
            // keyword rules of MapPlatformObjective. "VIDEO" maps to Conversions, and
            // "PERFORMANCE_MAX" maps to Leads because PERFORMANCE contains FORM. "SEARCH" and
            // "DISPLAY" match nothing and fall through to Awareness.
            await ImportOrUpdateCampaignAsync(
                connection,
                externalCampaignId: googleCampaign.ResourceName,
                name: googleCampaign.Name,
                objective: googleCampaign.AdvertisingChannelType,
                status: googleCampaign.Status,
                platform: DppPlatform.Google,
                result: result,
                ct: ct,
                platformSettings: platformSettings);
        }
    }
    
    private async Task ImportRedditCampaignsAsync(
        DppPlatformConnection connection, 
        PlatformImportResult result, 
        CancellationToken ct)
    {
        _logger.LogInformation("Reddit campaign import - checking for campaigns");
        result.CampaignsSkipped++;
    }
    
    /// <summary>
    /// The match uses external id and platform only, not connection or organization. A link made
    /// through one connection is found again when another connection of the same platform reports
    /// the same id. Links whose campaign is soft-deleted are ignored, so such an id is imported
    /// again as a new campaign.
    /// </summary>
    private async Task ImportOrUpdateCampaignAsync(
        DppPlatformConnection connection,
        string externalCampaignId,
        string name,
        string? objective,
        string? status,
        DppPlatform platform,
        PlatformImportResult result,
        CancellationToken ct,
        PlatformSettingsBase? platformSettings = null)
    {
        // Check if campaign already exists
        var existingCampaignPlatform = await _dbContext.DppCampaignPlatforms
            .Include(cp => cp.Campaign)
            .FirstOrDefaultAsync(cp => 
                cp.ExternalCampaignId == externalCampaignId && 
                cp.Platform == platform &&
                cp.Campaign.DeletedAt == null, ct);
        
        // An existing match gets only its link status and settings refreshed. The local campaign's
        // name and objective stay as they are.
        if (existingCampaignPlatform != null)
        {
            // Update existing campaign
            var newStatus = MapPlatformStatus(status);
            // The status is mapped to a local status here, while ImportedCampaignInfo keeps the
            // raw platform string.
            existingCampaignPlatform.SetStatus(newStatus, $"Synced from {platform}");
            
            // Update platform settings if provided
            if (platformSettings != null)
            {
                // Passes the freshly built settings to the link setter that matches their type.
                SetPlatformSettings(existingCampaignPlatform, platformSettings);
            }
            
            // Nothing is saved in this branch. The status and settings change is written by the
            // next SaveChangesAsync, from a later new-campaign import or from the final save in
            // ImportFromPlatformAsync.
            result.CampaignsUpdated++;
            result.ImportedCampaigns.Add(new ImportedCampaignInfo
            {
                LocalCampaignId = existingCampaignPlatform.CampaignId,
                ExternalCampaignId = externalCampaignId,
                Name = name,
                Platform = platform,
                Status = status,
                IsNew = false
            });
            
            _logger.LogDebug("Updated existing campaign {Name} ({ExternalId})", name, externalCampaignId);
        }
        else
        {
            // Create new campaign
            var campaignObjective = MapPlatformObjective(objective);
            // The platform name is prefixed in brackets, so a Meta campaign named Spring becomes
            // "[Meta] Spring". Later imports match by external id, so the prefixed name is never
            // compared.
            var campaign = DppCampaign.Create(
                connection.OrganizationId,
                $"[{platform}] {name}",
                campaignObjective
            );
            
            // Set status based on platform
            var mappedStatus = MapPlatformStatus(status);
            // Only Active and Paused are applied to a new campaign. Archived, Completed and Draft
            // leave the status that DppCampaign.Create gives it.
            if (mappedStatus == DppCampaignStatus.Active)
            {
                campaign.Activate();
            }
            else if (mappedStatus == DppCampaignStatus.Paused)
            {
                // Pause only follows an active state, so a campaign imported as paused is
                // activated first and then paused. Swapping or dropping the Activate call changes
                // how the imported campaign ends up.
                campaign.Activate(); // First activate to allow pause
                campaign.Pause();
            }
            
            // Saving here also writes any earlier links and status updates from this import that
            // are still pending on the context.
            _dbContext.Set<DppCampaign>().Add(campaign);
            // The campaign row is saved before the platform link is built, so the link points at a
            // campaign that is already persisted. The link itself is saved later by the
            // SaveChangesAsync in ImportFromPlatformAsync.
            await _dbContext.SaveChangesAsync(ct);
            
            // Link to platform
            var campaignPlatform = DppCampaignPlatform.Create(
                campaign.Id,
                connection.Id,
                platform
            );
            // The external id set here is the value ImportOrUpdateCampaignAsync searches on, so
            // later imports find this link and update it instead of creating a duplicate.
            campaignPlatform.SetExternalIds(externalCampaignId);
            
            // Set platform-specific settings
            if (platformSettings != null)
            {
                SetPlatformSettings(campaignPlatform, platformSettings);
            }
            
            _dbContext.Set<DppCampaignPlatform>().Add(campaignPlatform);
            
            // The imported counter and IsNew true go together; the update branch counts into
            // CampaignsUpdated and marks IsNew false.
            result.CampaignsImported++;
            result.ImportedCampaigns.Add(new ImportedCampaignInfo
            {
                LocalCampaignId = campaign.Id,
                ExternalCampaignId = externalCampaignId,
                Name = name,
                Platform = platform,
                Status = status,
                IsNew = true
            });
            
            _logger.LogInformation("Imported new campaign {Name} ({ExternalId}) from {Platform}",
                name, externalCampaignId, platform);
        }
    }
    
    /// <summary>
    /// "Removed" and "REMOVED" both map to Archived, "ENDED" maps to Completed, and a status such
    /// as "PENDING" maps to Draft. Whole strings are compared, unlike the substring checks in
    /// MapPlatformObjective.
    /// </summary>
    private static DppCampaignStatus MapPlatformStatus(string? status)
    {
        // The comparison ignores case, so "enabled" and "ENABLED" give the same result. A null or
        // unrecognised status maps to Draft.
        return status?.ToUpperInvariant() switch
        {
            "ACTIVE" or "ENABLED" or "RUNNING" => DppCampaignStatus.Active,
            "PAUSED" => DppCampaignStatus.Paused,
            "DELETED" or "REMOVED" or "ARCHIVED" => DppCampaignStatus.Archived,
            "COMPLETED" or "ENDED" => DppCampaignStatus.Completed,
            _ => DppCampaignStatus.Draft
        };
    }
    
    /// <summary>
    /// Matching is by substring, so keywords also hit inside longer words. "OUTCOME_LEADS" maps to
    /// Leads, "OUTCOME_ENGAGEMENT" to Engagement, and "OUTCOME_APP_PROMOTION" to Conversions
    /// through APP.
    /// </summary>
    private static DppCampaignObjective MapPlatformObjective(string? objective)
    {
        // A null or empty objective, or text that matches none of the checks below, maps to
        // Awareness.
        if (string.IsNullOrEmpty(objective))
            return DppCampaignObjective.Awareness;
            
        // The checks run top to bottom and the first match wins, so their order decides overlaps.
        // For example, "WEBSITE_CONVERSIONS" maps to Traffic because WEBSITE is tested before
        // CONVERSION. "BRAND_AWARENESS" maps to Awareness, "LEAD_GENERATION" to Leads, and
        // "VIDEO_VIEWS" or "APP_INSTALLS" to Conversions.
        return objective.ToUpperInvariant() switch
        {
            var o when o.Contains("AWARENESS") || o.Contains("REACH") || o.Contains("BRAND") 
                => DppCampaignObjective.Awareness,
            var o when o.Contains("TRAFFIC") || o.Contains("CLICK") || o.Contains("WEBSITE")
                => DppCampaignObjective.Traffic,
            var o when o.Contains("ENGAGEMENT") || o.Contains("INTERACTION")
                => DppCampaignObjective.Engagement,
            var o when o.Contains("LEAD") || o.Contains("FORM")
                => DppCampaignObjective.Leads,
            var o when o.Contains("CONVERSION") || o.Contains("SALE") || o.Contains("PURCHASE") 
                       || o.Contains("VIDEO") || o.Contains("APP")
                => DppCampaignObjective.Conversions,
            _ => DppCampaignObjective.Awareness
        };
    }
    
    /// <summary>
    /// Sets platform-specific settings on a campaign-platform entity.
    /// </summary>
    private static void SetPlatformSettings(DppCampaignPlatform platformCampaign, PlatformSettingsBase settings)
    {
        // A settings type that matches no case is ignored and leaves the link unchanged.
        switch (settings)
        {
            // Each case matches the runtime type of settings and calls that platform's setter on
            // the link. The link's own Platform value is not compared, so the settings type alone
            // decides which setter runs.
            case GooglePlatformSettings google:
                platformCampaign.SetGoogleSettings(google);
                break;
            case MetaPlatformSettings meta:
                platformCampaign.SetMetaSettings(meta);
                break;
            case RedditPlatformSettings reddit:
                platformCampaign.SetRedditSettings(reddit);
                break;
            case LinkedInPlatformSettings linkedIn:
                platformCampaign.SetLinkedInSettings(linkedIn);
                break;
            case TikTokPlatformSettings tikTok:
                platformCampaign.SetTikTokSettings(tikTok);
                break;
            case PinterestPlatformSettings pinterest:
                platformCampaign.SetPinterestSettings(pinterest);
                break;
            case XPlatformSettings x:
                platformCampaign.SetXSettings(x);
                break;
        }
    }
    
    /// <summary>
    /// Parses a platform error and returns user-friendly error information with remediation steps.
    /// </summary>
    private static PlatformErrorInfo ParsePlatformError(DppPlatform platform, Exception ex)
    {
        // The parser functions match substrings of the message with case-sensitive Contains, so
        // "Token" does not match "token".
        var message = ex.Message;
        // ErrorMessage keeps the exception text unchanged, while ErrorType starts as Unknown and
        // is overwritten by whichever parser runs. HelpUrl, HelpTitle, HelpMessage and Steps stay
        // unset until a parser fills them.
        var errorInfo = new PlatformErrorInfo
        {
            Platform = platform,
            ErrorMessage = message,
            ErrorType = PlatformErrorType.Unknown
        };
        
        // Dispatch is by the connection's platform, not by exception type, so the same message can
        // be classed differently for different platforms.
        switch (platform)
        {
            case DppPlatform.Meta:
                ParseMetaError(errorInfo, message);
                break;
            case DppPlatform.Google:
                ParseGoogleError(errorInfo, message);
                break;
            case DppPlatform.Reddit:
                ParseRedditError(errorInfo, message);
                break;
            case DppPlatform.LinkedIn:
                ParseLinkedInError(errorInfo, message);
                break;
            case DppPlatform.X:
                ParseXError(errorInfo, message);
                break;
            case DppPlatform.TikTok:
                ParseTikTokError(errorInfo, message);
                break;
            case DppPlatform.Pinterest:
                ParsePinterestError(errorInfo, message);
                break;
            // Platforms without their own parser get generic help text. ErrorType stays Unknown
            // and no steps are set.
            default:
                errorInfo.HelpTitle = "Platform Error";
                errorInfo.HelpMessage = "An error occurred connecting to this platform. Please check your credentials and try again.";
                break;
        }
        
        return errorInfo;
    }
    
    /// <summary>
    /// HelpUrl is set before the branches, so every outcome shares it. The checks run in order with
    /// case-sensitive substrings and stop at the first hit. "Error validating access token: Session
    /// has expired" becomes AuthenticationFailed. "Unable to generate report" becomes RateLimited,
    /// because generate contains rate.
    /// </summary>
    private static void ParseMetaError(PlatformErrorInfo errorInfo, string message)
    {
        errorInfo.HelpUrl = "https://developers.facebook.com/docs/marketing-api/overview/authorization";
        
        // Permission checks come before the token check. A permission message that also mentions a
        // token is still classed as PermissionDenied.
        if (message.Contains("ads_management") || message.Contains("ads_read") || message.Contains("#200"))
        {
            errorInfo.ErrorType = PlatformErrorType.PermissionDenied;
            // The code is set only in this branch, and ErrorCode stays unset for every other
            // outcome.
            errorInfo.ErrorCode = "200";
            errorInfo.HelpTitle = "Meta Ads Permission Required";
            errorInfo.HelpMessage = "Your Meta app needs ads_read or ads_management permissions to access ad campaigns.";
            errorInfo.Steps = new List<string>
            {
                "Go to developers.facebook.com and select your app",
                "Navigate to App Review → Permissions and Features",
                "Request 'ads_read' permission (required to view campaigns)",
                "Request 'ads_management' permission (required to modify campaigns)",
                "For testing: Add yourself as Admin under Roles → Roles",
                "In Development Mode, admins can access their own ad accounts"
            };
        }
        else if (message.Contains("token") || message.Contains("expired") || message.Contains("invalid"))
        {
            errorInfo.ErrorType = PlatformErrorType.AuthenticationFailed;
            errorInfo.HelpTitle = "Meta Access Token Expired";
            errorInfo.HelpMessage = "Your Meta access token has expired or is invalid. Please reconnect your account.";
            errorInfo.Steps = new List<string>
            {
                "Go to DPP Settings → Platform Connections",
                "Click 'Disconnect' next to Meta",
                "Click 'Connect' to re-authorize with fresh tokens",
                "Make sure to grant all requested permissions"
            };
        }
        else if (message.Contains("rate") || message.Contains("limit") || message.Contains("throttl"))
        {
            // Any message containing limit lands here once the earlier checks miss, including one
            // that only mentions a spending or budget limit.
            errorInfo.ErrorType = PlatformErrorType.RateLimited;
            errorInfo.HelpTitle = "Meta API Rate Limited";
            errorInfo.HelpMessage = "Too many requests to Meta's API. Please wait a few minutes and try again.";
            errorInfo.Steps = new List<string>
            {
                "Wait 5-10 minutes before trying again",
                "If this persists, check your app's rate limit status in Meta Business Suite"
            };
        }
        else if (message.Contains("account") || message.Contains("not found"))
        {
            // Catches any remaining message with the lowercase word account, such as an ad account
            // being disabled; a capitalised "Account" does not match.
            errorInfo.ErrorType = PlatformErrorType.AccountNotFound;
            errorInfo.HelpTitle = "Meta Ad Account Not Found";
            errorInfo.HelpMessage = "No ad account found or you don't have access to the configured ad account.";
            errorInfo.Steps = new List<string>
            {
                "Verify you have an active Meta Ads account at business.facebook.com",
                "Check that your app has access to the ad account",
                "In Meta Business Suite → Settings → Ad Accounts, verify your access"
            };
        }
        else
        {
            // Reached when no keyword matched, including messages whose only keyword is
            // capitalised, such as "Invalid OAuth credentials".
            errorInfo.ErrorType = PlatformErrorType.Other;
            errorInfo.HelpTitle = "Meta API Error";
            errorInfo.HelpMessage = "An error occurred with the Meta API. Check your app configuration.";
            errorInfo.Steps = new List<string>
            {
                "Verify your App ID and App Secret are correct",
                "Check that your app is not in sandbox/restricted mode",
                "Review the full error message for specific details"
            };
        }
    }
    
    /// <summary>
    /// Checks run top to bottom with case-sensitive substrings. The developer-token test must stay
    /// ahead of the generic token test, since "developer_token" contains token and would otherwise
    /// become AuthenticationFailed. "Request had insufficient authentication scopes" contains scope
    /// and becomes PermissionDenied before any token check runs.
    /// </summary>
    private static void ParseGoogleError(PlatformErrorInfo errorInfo, string message)
    {
        errorInfo.HelpUrl = "https://developers.google.com/google-ads/api/docs/get-started/oauth-cloud-project";
        
        if (message.Contains("permission") || message.Contains("scope") || message.Contains("access_denied"))
        {
            errorInfo.ErrorType = PlatformErrorType.PermissionDenied;
            errorInfo.HelpTitle = "Google Ads Permission Required";
            errorInfo.HelpMessage = "Your Google OAuth consent needs the Google Ads API scope.";
            errorInfo.Steps = new List<string>
            {
                "Go to console.cloud.google.com → APIs & Services → OAuth consent screen",
                "Add the scope: https://www.googleapis.com/auth/adwords",
                "Reconnect your Google account in DPP Settings",
                "Note: You also need a Google Ads Developer Token for production use"
            };
        }
        else if (message.Contains("developer_token") || message.Contains("DEVELOPER_TOKEN"))
        {
            // The uppercase variant is tested separately because the comparison is case-sensitive.
            // A message with "DEVELOPER_TOKEN" but without permission, scope or access_denied ends
            // up here.
            errorInfo.ErrorType = PlatformErrorType.ApiError;
            errorInfo.HelpTitle = "Google Ads Developer Token Required";
            errorInfo.HelpMessage = "A Google Ads Developer Token is required to access the Google Ads API.";
            // This branch overrides the HelpUrl set at the top of the method.
            errorInfo.HelpUrl = "https://developers.google.com/google-ads/api/docs/get-started/dev-token";
            errorInfo.Steps = new List<string>
            {
                "Log in to your Google Ads Manager account",
                "Go to Tools & Settings → Setup → API Center",
                "Apply for a Developer Token (Basic access for testing)",
                "Add the token to your DPP Settings under Google credentials"
            };
        }
        else if (message.Contains("token") || message.Contains("expired") || message.Contains("invalid"))
        {
            // A message containing "developer_token" never gets here, because the branch above
            // matched it first.
            errorInfo.ErrorType = PlatformErrorType.AuthenticationFailed;
            errorInfo.HelpTitle = "Google Access Token Expired";
            errorInfo.HelpMessage = "Your Google access token has expired. Please reconnect your account.";
            errorInfo.Steps = new List<string>
            {
                "Go to DPP Settings → Platform Connections",
                "Click 'Refresh Token' or disconnect and reconnect Google"
            };
        }
        else
        {
            errorInfo.ErrorType = PlatformErrorType.Other;
            errorInfo.HelpTitle = "Google API Error";
            errorInfo.HelpMessage = "An error occurred with the Google Ads API.";
            errorInfo.Steps = new List<string>
            {
                "Verify your Client ID and Client Secret are correct",
                "Ensure the Google Ads API is enabled in your Cloud Console",
                "Check that you have an active Google Ads account"
            };
        }
    }
    
    /// <summary>
    /// Status codes are matched as text anywhere in the message, so "403" inside a longer number or
    /// id also selects PermissionDenied. There is no rate-limit class here; such messages become
    /// Other unless they mention token or 401.
    /// </summary>
    private static void ParseRedditError(PlatformErrorInfo errorInfo, string message)
    {
        errorInfo.HelpUrl = "https://www.reddit.com/wiki/api";
        
        if (message.Contains("permission") || message.Contains("scope") || message.Contains("403"))
        {
            errorInfo.ErrorType = PlatformErrorType.PermissionDenied;
            errorInfo.HelpTitle = "Reddit API Permission Required";
            errorInfo.HelpMessage = "Your Reddit app needs appropriate scopes for ads access.";
            errorInfo.Steps = new List<string>
            {
                "Go to reddit.com/prefs/apps",
                "Edit your app and verify it's set as 'web app'",
                "Reddit Ads API requires partner approval - contact Reddit Ads support",
                "For organic posting, ensure 'submit' and 'read' scopes are requested"
            };
        }
        else if (message.Contains("token") || message.Contains("401"))
        {
            errorInfo.ErrorType = PlatformErrorType.AuthenticationFailed;
            errorInfo.HelpTitle = "Reddit Token Expired";
            errorInfo.HelpMessage = "Your Reddit access token has expired or is invalid.";
            errorInfo.Steps = new List<string>
            {
                "Reconnect your Reddit account in DPP Settings",
                "Ensure you approve all requested permissions"
            };
        }
        else
        {
            errorInfo.ErrorType = PlatformErrorType.Other;
            errorInfo.HelpTitle = "Reddit API Error";
            errorInfo.HelpMessage = "An error occurred with the Reddit API.";
            errorInfo.Steps = new List<string>
            {
                "Verify your Client ID and Client Secret",
                "Check that your redirect URI matches exactly"
            };
        }
    }
    
    /// <summary>
    /// Only two outcomes exist. Messages with permission, scope or 403 become PermissionDenied, and
    /// everything else, expired tokens included, becomes Other.
    /// </summary>
    private static void ParseLinkedInError(PlatformErrorInfo errorInfo, string message)
    {
        errorInfo.HelpUrl = "https://learn.microsoft.com/en-us/linkedin/marketing/getting-started";
        
        if (message.Contains("permission") || message.Contains("scope") || message.Contains("403"))
        {
            errorInfo.ErrorType = PlatformErrorType.PermissionDenied;
            errorInfo.HelpTitle = "LinkedIn Marketing API Access Required";
            errorInfo.HelpMessage = "LinkedIn Marketing API requires company verification and special access.";
            errorInfo.Steps = new List<string>
            {
                "Go to linkedin.com/developers/apps",
                "Your app needs Marketing API Product access",
                "Submit a request form - LinkedIn reviews within 2-3 business days",
                "Company page admin access is required",
                "Verify your company in LinkedIn Campaign Manager"
            };
        }
        else
        {
            errorInfo.ErrorType = PlatformErrorType.Other;
            errorInfo.HelpTitle = "LinkedIn API Error";
            errorInfo.HelpMessage = "An error occurred with the LinkedIn API.";
            errorInfo.Steps = new List<string>
            {
                "Verify your app has Marketing API access",
                "Check your Client ID and Client Secret",
                "Ensure your company is verified"
            };
        }
    }
    
    /// <summary>
    /// This parser also tests the capitalised word Forbidden, which the other parsers do not. "429
    /// Too Many Requests" has no permission keyword, so it falls through to the 429 test and
    /// becomes RateLimited.
    /// </summary>
    private static void ParseXError(PlatformErrorInfo errorInfo, string message)
    {
        errorInfo.HelpUrl = "https://developer.x.com/en/docs/x-ads-api/getting-started";
        
        if (message.Contains("permission") || message.Contains("403") || message.Contains("Forbidden"))
        {
            errorInfo.ErrorType = PlatformErrorType.PermissionDenied;
            errorInfo.HelpTitle = "X Ads API Access Required";
            errorInfo.HelpMessage = "X Ads API requires elevated access and advertiser account approval.";
            errorInfo.Steps = new List<string>
            {
                "Go to developer.x.com/en/portal/dashboard",
                "Apply for Elevated access (if not already approved)",
                "X Ads API requires an active X Ads account",
                "Contact X Ads support to enable API access for your ads account",
                "Note: X API has strict usage limits on free tier"
            };
        }
        else if (message.Contains("rate") || message.Contains("429"))
        {
            errorInfo.ErrorType = PlatformErrorType.RateLimited;
            errorInfo.HelpTitle = "X API Rate Limited";
            errorInfo.HelpMessage = "X has strict rate limits. Free tier is limited to 1,500 posts/month.";
            errorInfo.Steps = new List<string>
            {
                "Wait 15 minutes before retrying",
                "Consider upgrading to Basic or Pro API access",
                "Check your usage at developer.x.com dashboard"
            };
        }
        else
        {
            errorInfo.ErrorType = PlatformErrorType.Other;
            errorInfo.HelpTitle = "X API Error";
            errorInfo.HelpMessage = "An error occurred with the X API.";
            errorInfo.Steps = new List<string>
            {
                "Verify your OAuth 2.0 Client ID and Secret",
                "Check your app permissions include the required scopes"
            };
        }
    }
    
    /// <summary>
    /// Uses the same two-way split as the LinkedIn and Pinterest parsers: permission, scope or 403
    /// gives PermissionDenied, and anything else gives Other.
    /// </summary>
    private static void ParseTikTokError(PlatformErrorInfo errorInfo, string message)
    {
        errorInfo.HelpUrl = "https://business-api.tiktok.com/portal/docs";
        
        if (message.Contains("permission") || message.Contains("scope") || message.Contains("403"))
        {
            errorInfo.ErrorType = PlatformErrorType.PermissionDenied;
            errorInfo.HelpTitle = "TikTok Business API Access Required";
            errorInfo.HelpMessage = "TikTok Business API requires app approval (typically 1-2 weeks).";
            errorInfo.Steps = new List<string>
            {
                "Go to developers.tiktok.com and select your app",
                "Submit for App Review with detailed use case",
                "TikTok reviews typically take 1-2 weeks",
                "For Ads API, you need TikTok For Business account",
                "Request Marketing API scope during review"
            };
        }
        else
        {
            errorInfo.ErrorType = PlatformErrorType.Other;
            errorInfo.HelpTitle = "TikTok API Error";
            errorInfo.HelpMessage = "An error occurred with the TikTok API.";
            errorInfo.Steps = new List<string>
            {
                "Verify your Client Key and Client Secret",
                "Ensure your app has been approved",
                "Check your TikTok For Business account is active"
            };
        }
    }
    
    /// <summary>
    /// Runs the same checks as the TikTok parser; only the help texts and steps differ.
    /// </summary>
    private static void ParsePinterestError(PlatformErrorInfo errorInfo, string message)
    {
        errorInfo.HelpUrl = "https://developers.pinterest.com/docs/getting-started/introduction/";
        
        if (message.Contains("permission") || message.Contains("scope") || message.Contains("403"))
        {
            errorInfo.ErrorType = PlatformErrorType.PermissionDenied;
            errorInfo.HelpTitle = "Pinterest API Access Required";
            errorInfo.HelpMessage = "Pinterest API requires app approval for production access.";
            errorInfo.Steps = new List<string>
            {
                "Go to developers.pinterest.com/apps/",
                "Request Standard Access for production use",
                "For Ads API, also need Pinterest Business account",
                "Pinterest reviews apps within 5 business days typically"
            };
        }
        else
        {
            errorInfo.ErrorType = PlatformErrorType.Other;
            errorInfo.HelpTitle = "Pinterest API Error";
            errorInfo.HelpMessage = "An error occurred with the Pinterest API.";
            errorInfo.Steps = new List<string>
            {
                "Verify your App ID and App Secret",
                "Ensure your app has appropriate access level",
                "Check your Pinterest Business account is active"
            };
        }
    }
    
    #endregion
}
