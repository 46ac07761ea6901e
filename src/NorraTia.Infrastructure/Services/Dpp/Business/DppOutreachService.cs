/*
 * Manages an organization's outreach data through one tenant EF Core context. It handles
 * collaborators (create, update, search and CSV import), outreach campaigns and the contacts
 * enrolled in them, email sequences with ordered steps, and activity and status records on
 * collaborators. Each mutating method loads or builds domain entities, changes them through their
 * own methods, then saves once and logs. Lookups skip soft-deleted rows, where DeletedAt is set;
 * mutating methods throw InvalidOperationException for a missing row, while the Get methods return
 * null. CSV import calls AddCollaboratorAsync once per row, so each row is saved on its own.
 */
using NorraTia.Application.DTOs.Dpp;
using NorraTia.Application.Interfaces.Dpp;
using NorraTia.Domain.Entities.Dpp;
using NorraTia.Domain.Enums;
using NorraTia.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System.Text;
using System.Text.Json;

namespace NorraTia.Infrastructure.Services.Dpp.Business;

/// <summary>
/// All methods share the injected context and its change tracker, so an entity left tracked by a
/// failed save is still there on the next call in the same scope.
/// </summary>
public class DppOutreachService : IDppOutreachService
{
    private readonly TenantDbContext _dbContext;
    private readonly ISendGridConnector _sendGridConnector;
    private readonly ILogger<DppOutreachService> _logger;

    public DppOutreachService(
        TenantDbContext dbContext,
        ISendGridConnector sendGridConnector,
        ILogger<DppOutreachService> logger)
    {
        _dbContext = dbContext;
        _sendGridConnector = sendGridConnector;
        _logger = logger;
    }

    // Collaborator Management
    public async Task<DppCollaborator> AddCollaboratorAsync(AddCollaboratorDto dto, CancellationToken ct = default)
    {
        // Create takes only the core fields; each optional field is applied afterwards through its
        // own domain method.
        var collaborator = DppCollaborator.Create(dto.OrganizationId, dto.Name, dto.Type, dto.Email);

        // Optional contact fields go into one JSON object keyed phone, company, website and
        // socialHandles, and null or empty values are left out. For example, with only Phone and
        // Website set it serializes to {"phone":...,"website":...}.
        var contactInfo = new Dictionary<string, string>();
        if (!string.IsNullOrEmpty(dto.Phone)) contactInfo["phone"] = dto.Phone;
        if (!string.IsNullOrEmpty(dto.Company)) contactInfo["company"] = dto.Company;
        if (!string.IsNullOrEmpty(dto.Website)) contactInfo["website"] = dto.Website;
        if (!string.IsNullOrEmpty(dto.SocialHandles)) contactInfo["socialHandles"] = dto.SocialHandles;

        // When no optional field is present, UpdateContactInfo is not called at all, so no empty
        // "{}" is written.
        if (contactInfo.Count > 0)
        {
            collaborator.UpdateContactInfo(null, null, JsonSerializer.Serialize(contactInfo));
        }

        if (dto.FollowerCount.HasValue)
        {
            collaborator.UpdatePlatformInfo(null, null, null, dto.FollowerCount);
        }

        if (!string.IsNullOrEmpty(dto.Notes))
        {
            collaborator.SetNotes(dto.Notes);
        }

        if (!string.IsNullOrEmpty(dto.Tags))
        {
            collaborator.SetTags(dto.Tags);
        }

        // Adding and saving at once means the returned collaborator is already persisted and has
        // its Id for the log line; the CSV import relies on this per-call save.
        _dbContext.Set<DppCollaborator>().Add(collaborator);
        await _dbContext.SaveChangesAsync(ct);

        _logger.LogInformation("Added collaborator {CollaboratorId} for organization {OrgId}", collaborator.Id, dto.OrganizationId);

        return collaborator;
    }

    public async Task<DppCollaborator> UpdateCollaboratorAsync(Guid collaboratorId, UpdateCollaboratorDto dto, CancellationToken ct = default)
    {
        // Soft-deleted collaborators count as not found.
        var collaborator = await _dbContext.Set<DppCollaborator>()
            .FirstOrDefaultAsync(c => c.Id == collaboratorId && c.DeletedAt == null, ct)
            ?? throw new InvalidOperationException($"Collaborator {collaboratorId} not found");

        // Name and email are passed together when at least one is non-empty, so the other may
        // arrive as null or empty.
        if (!string.IsNullOrEmpty(dto.Name) || !string.IsNullOrEmpty(dto.Email))
        {
            collaborator.UpdateContactInfo(dto.Name, dto.Email);
        }

        if (dto.FollowerCount.HasValue)
        {
            collaborator.UpdatePlatformInfo(null, null, null, dto.FollowerCount);
        }

        // The JSON holds only this request's non-empty contact fields, built the same way as in
        // AddCollaboratorAsync.
        var contactInfo = new Dictionary<string, string>();
        if (!string.IsNullOrEmpty(dto.Phone)) contactInfo["phone"] = dto.Phone;
        if (!string.IsNullOrEmpty(dto.Company)) contactInfo["company"] = dto.Company;
        if (!string.IsNullOrEmpty(dto.Website)) contactInfo["website"] = dto.Website;
        if (!string.IsNullOrEmpty(dto.SocialHandles)) contactInfo["socialHandles"] = dto.SocialHandles;

        if (contactInfo.Count > 0)
        {
            collaborator.UpdateContactInfo(null, null, JsonSerializer.Serialize(contactInfo));
        }

        // Unlike AddCollaboratorAsync, these use a null check only, so an empty string is passed
        // through to SetNotes or SetTags, while null leaves the value unchanged.
        if (dto.Notes != null)
        {
            collaborator.SetNotes(dto.Notes);
        }

        if (dto.Tags != null)
        {
            collaborator.SetTags(dto.Tags);
        }

        await _dbContext.SaveChangesAsync(ct);
        _logger.LogInformation("Updated collaborator {CollaboratorId}", collaboratorId);

        return collaborator;
    }

    /// <summary>
    /// Returns null when the id is missing or soft-deleted, and loads the collaborator's Activities
    /// eagerly.
    /// </summary>
    public async Task<DppCollaborator> GetCollaboratorAsync(Guid collaboratorId, CancellationToken ct = default)
    {
        return await _dbContext.Set<DppCollaborator>()
            .Include(c => c.Activities)
            .FirstOrDefaultAsync(c => c.Id == collaboratorId && c.DeletedAt == null, ct);
    }

    public async Task<List<DppCollaborator>> SearchCollaboratorsAsync(CollaboratorSearchDto criteria, CancellationToken ct = default)
    {
        // Every search is scoped to one organization and excludes soft-deleted rows before any
        // optional filter is added.
        var query = _dbContext.Set<DppCollaborator>()
            .Where(c => c.OrganizationId == criteria.OrganizationId && c.DeletedAt == null);

        if (!string.IsNullOrEmpty(criteria.Query))
        {
            // Lowercasing both the term and the columns gives a case-insensitive substring match
            // on name or email.
            var searchTerm = criteria.Query.ToLower();
            query = query.Where(c =>
                c.Name.ToLower().Contains(searchTerm) ||
                (c.Email != null && c.Email.ToLower().Contains(searchTerm)));
        }

        if (criteria.Type.HasValue)
        {
            query = query.Where(c => c.Type == criteria.Type.Value);
        }

        if (criteria.Status.HasValue)
        {
            query = query.Where(c => c.Status == criteria.Status.Value);
        }

        if (criteria.MinFollowers.HasValue)
        {
            // Both follower bounds are inclusive: Min 1000 and Max 5000 keep counts of exactly
            // 1000 and 5000.
            query = query.Where(c => c.FollowerCount >= criteria.MinFollowers.Value);
        }

        if (criteria.MaxFollowers.HasValue)
        {
            query = query.Where(c => c.FollowerCount <= criteria.MaxFollowers.Value);
        }

        if (!string.IsNullOrEmpty(criteria.Tags))
        {
            // Tags are comma-separated, trimmed and lowercased, and a row matches if its stored
            // Tags string contains any of them as a substring. "Eco, Fashion" becomes
            // ["eco","fashion"], and "eco" also matches a stored "ecology".
            var tags = criteria.Tags.Split(',').Select(t => t.Trim().ToLower()).ToList();
            query = query.Where(c => c.Tags != null && tags.Any(t => c.Tags.ToLower().Contains(t)));
        }

        // Ordering newest first before Skip and Take keeps the pages stable.
        return await query
            .OrderByDescending(c => c.CreatedAt)
            .Skip(criteria.Skip)
            .Take(criteria.Take)
            .ToListAsync(ct);
    }

    /// <summary>
    /// The expected columns are name, email, type, and optionally company, website and follower
    /// count. The first line is always treated as a header.
    /// </summary>
    public async Task<List<DppCollaborator>> ImportFromCsvAsync(Stream csvFile, Guid organizationId, CancellationToken ct = default)
    {
        var collaborators = new List<DppCollaborator>();
        using var reader = new StreamReader(csvFile);

        // Skip header
        await reader.ReadLineAsync(ct);

        // Parse data lines
        string line;
        while ((line = await reader.ReadLineAsync(ct)) != null)
        {
            // Skip empty lines
            if (string.IsNullOrWhiteSpace(line)) continue;

            var values = ParseCsvLine(line);
            // Rows with fewer than three fields are skipped without a log entry.
            if (values.Length < 3) continue;

            try
            {
                // Type parsing ignores case and falls back to Other when the value is
                // unrecognized. A follower value that is missing or not an integer gives null, so
                // no follower count is set.
                var dto = new AddCollaboratorDto
                {
                    OrganizationId = organizationId,
                    Name = values[0],
                    Email = values[1],
                    Type = Enum.TryParse<DppCollaboratorType>(values[2], true, out var type) ? type : DppCollaboratorType.Other,
                    Company = values.Length > 3 ? values[3] : null,
                    Website = values.Length > 4 ? values[4] : null,
                    FollowerCount = values.Length > 5 && int.TryParse(values[5], out var followers) ? followers : null
                };

                // Each row is saved separately, so rows imported before a failing row stay
                // persisted.
                var collaborator = await AddCollaboratorAsync(dto, ct);
                collaborators.Add(collaborator);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to import collaborator from CSV line: {Line}", line);
                // A row whose save failed stays in the shared tracker in the Added state. Without
                // detaching it, every later row's SaveChangesAsync would try to insert it again
                // and fail too.
                foreach (var entry in _dbContext.ChangeTracker.Entries<DppCollaborator>().Where(e => e.State == EntityState.Added).ToList())
                {
                    entry.State = EntityState.Detached;
                }
            }
        }

        _logger.LogInformation("Imported {Count} collaborators from CSV for organization {OrgId}", collaborators.Count, organizationId);
        return collaborators;
    }

    // Campaign Management
    public async Task<DppOutreachCampaign> CreateCampaignAsync(CreateOutreachCampaignDto dto, CancellationToken ct = default)
    {
        var campaign = DppOutreachCampaign.Create(dto.OrganizationId, dto.Name, dto.Description);

        if (dto.SequenceId.HasValue)
        {
            campaign.SetSequence(dto.SequenceId.Value);
        }

        // The schedule is set when either date is given, so the other may be null.
        if (dto.StartDate.HasValue || dto.EndDate.HasValue)
        {
            campaign.SetSchedule(dto.StartDate, dto.EndDate);
        }

        _dbContext.Set<DppOutreachCampaign>().Add(campaign);
        await _dbContext.SaveChangesAsync(ct);

        _logger.LogInformation("Created outreach campaign {CampaignId} for organization {OrgId}", campaign.Id, dto.OrganizationId);

        return campaign;
    }

    public async Task<DppOutreachCampaign> GetCampaignAsync(Guid campaignId, CancellationToken ct = default)
    {
        // Returns null when not found, and loads the sequence together with its steps.
        return await _dbContext.Set<DppOutreachCampaign>()
            .Include(c => c.Sequence)
            .ThenInclude(s => s.Steps)
            .FirstOrDefaultAsync(c => c.Id == campaignId && c.DeletedAt == null, ct);
    }

    public async Task<List<DppOutreachCampaign>> GetCampaignsByOrganizationAsync(Guid organizationId, CancellationToken ct = default)
    {
        return await _dbContext.Set<DppOutreachCampaign>()
            .Include(c => c.Sequence)
            .Where(c => c.OrganizationId == organizationId && c.DeletedAt == null)
            .OrderByDescending(c => c.CreatedAt)
            .ToListAsync(ct);
    }

    public async Task AddCollaboratorsToCampaignAsync(Guid campaignId, List<Guid> collaboratorIds, CancellationToken ct = default)
    {
        // The campaign is loaded only so its contact counter can be incremented; the collaborator
        // ids are not looked up.
        var campaign = await _dbContext.Set<DppOutreachCampaign>()
            .FirstOrDefaultAsync(c => c.Id == campaignId && c.DeletedAt == null, ct)
            ?? throw new InvalidOperationException($"Campaign {campaignId} not found");

        // Each id adds one contact row and one increment to the counter, all saved in one call. An
        // id repeated in the list is added and counted twice, and an empty list saves nothing and
        // logs a count of 0.
        foreach (var collaboratorId in collaboratorIds)
        {
            var contact = DppOutreachContact.Create(campaignId, collaboratorId);
            _dbContext.Set<DppOutreachContact>().Add(contact);
            campaign.IncrementContacts();
        }

        await _dbContext.SaveChangesAsync(ct);

        _logger.LogInformation("Added {Count} collaborators to campaign {CampaignId}", collaboratorIds.Count, campaignId);
    }

    public async Task StartCampaignAsync(Guid campaignId, CancellationToken ct = default)
    {
        // GetCampaignAsync returns null instead of throwing, hence the explicit check below.
        var campaign = await GetCampaignAsync(campaignId, ct);
        if (campaign == null)
        {
            throw new InvalidOperationException($"Campaign {campaignId} not found");
        }

        // A campaign cannot be activated until a sequence is attached.
        if (!campaign.SequenceId.HasValue)
        {
            throw new InvalidOperationException("Campaign must have a sequence attached");
        }

        campaign.Activate();
        await _dbContext.SaveChangesAsync(ct);

        _logger.LogInformation("Started outreach campaign {CampaignId}", campaignId);
    }

    public async Task PauseCampaignAsync(Guid campaignId, CancellationToken ct = default)
    {
        var campaign = await _dbContext.Set<DppOutreachCampaign>()
            .FirstOrDefaultAsync(c => c.Id == campaignId && c.DeletedAt == null, ct)
            ?? throw new InvalidOperationException($"Campaign {campaignId} not found");

        campaign.Pause();
        await _dbContext.SaveChangesAsync(ct);

        _logger.LogInformation("Paused outreach campaign {CampaignId}", campaignId);
    }

    // Sequence Management
    public async Task<DppOutreachSequence> CreateSequenceAsync(CreateSequenceDto dto, CancellationToken ct = default)
    {
        var sequence = DppOutreachSequence.Create(dto.OrganizationId, dto.Name, dto.Description);

        _dbContext.Set<DppOutreachSequence>().Add(sequence);
        await _dbContext.SaveChangesAsync(ct);

        _logger.LogInformation("Created outreach sequence {SequenceId} for organization {OrgId}", sequence.Id, dto.OrganizationId);

        return sequence;
    }

    public async Task<DppOutreachSequenceStep> AddStepAsync(Guid sequenceId, CreateSequenceStepDto dto, CancellationToken ct = default)
    {
        var sequence = await _dbContext.Set<DppOutreachSequence>()
            .FirstOrDefaultAsync(s => s.Id == sequenceId && s.DeletedAt == null, ct);
        if (sequence == null)
        {
            throw new InvalidOperationException($"Sequence {sequenceId} not found");
        }

        // The step name comes from Order: 1 gives "Initial Contact" and 3 gives "Follow-up 2". Any
        // other value, including 0, gives "Follow-up" plus Order minus one, for example "Follow-up
        // -1".
        var stepName = dto.Order == 1 ? "Initial Contact" : $"Follow-up {dto.Order - 1}";

        var step = DppOutreachSequenceStep.Create(
            sequenceId,
            dto.Order,
            stepName,
            dto.EmailSubject,
            dto.EmailBody,
            dto.DelayDays);

        // The sequence loaded above only confirms that it exists; the step is added to its own set
        // by sequenceId.
        _dbContext.Set<DppOutreachSequenceStep>().Add(step);
        await _dbContext.SaveChangesAsync(ct);

        _logger.LogInformation("Added step {Order} to sequence {SequenceId}", dto.Order, sequenceId);

        return step;
    }

    public async Task<List<DppOutreachSequence>> GetSequencesByOrganizationAsync(Guid organizationId, CancellationToken ct = default)
    {
        return await _dbContext.Set<DppOutreachSequence>()
            .Include(s => s.Steps)
            .Where(s => s.OrganizationId == organizationId && s.DeletedAt == null)
            .OrderByDescending(s => s.CreatedAt)
            .ToListAsync(ct);
    }

    // Engagement Tracking
    public async Task LogActivityAsync(Guid collaboratorId, DppOutreachActivityType type, string notes = null, CancellationToken ct = default)
    {
        var collaborator = await _dbContext.Set<DppCollaborator>()
            .FirstOrDefaultAsync(c => c.Id == collaboratorId && c.DeletedAt == null, ct)
            ?? throw new InvalidOperationException($"Collaborator {collaboratorId} not found");

        // Only null falls back to the default description; an empty string is stored as given.
        var activityNotes = notes ?? GetActivityDescription(type);

        var activity = DppOutreachActivity.Create(collaboratorId, type, activityNotes);
        _dbContext.Set<DppOutreachActivity>().Add(activity);

        // Update collaborator stats
        switch (type)
        {
            // Only these four types change the collaborator's counters. StatusChanged, NoteAdded,
            // MeetingScheduled and any other type only add the activity row.
            case DppOutreachActivityType.EmailSent:
                collaborator.RecordEmailSent();
                break;
            case DppOutreachActivityType.EmailOpened:
                collaborator.RecordEmailOpened();
                break;
            case DppOutreachActivityType.LinkClicked:
                collaborator.RecordLinkClicked();
                break;
            case DppOutreachActivityType.Reply:
                collaborator.RecordReply();
                break;
        }

        // The activity row and the counter change are written in the same SaveChangesAsync call.
        await _dbContext.SaveChangesAsync(ct);

        _logger.LogInformation("Logged activity {Type} for collaborator {CollaboratorId}", type, collaboratorId);
    }

    public async Task UpdateStatusAsync(Guid collaboratorId, DppOutreachStatus status, CancellationToken ct = default)
    {
        var collaborator = await _dbContext.Set<DppCollaborator>()
            .FirstOrDefaultAsync(c => c.Id == collaboratorId && c.DeletedAt == null, ct);
        if (collaborator == null)
        {
            throw new InvalidOperationException($"Collaborator {collaboratorId} not found");
        }

        // The old status is captured before SetStatus so the activity text can name both values.
        // An activity is recorded even when the new status equals the old one.
        var oldStatus = collaborator.Status;
        collaborator.SetStatus(status);

        // Log status change
        var activity = DppOutreachActivity.Create(collaboratorId, DppOutreachActivityType.StatusChanged, $"Changed from {oldStatus} to {status}");
        _dbContext.Set<DppOutreachActivity>().Add(activity);

        await _dbContext.SaveChangesAsync(ct);

        _logger.LogInformation("Updated collaborator {CollaboratorId} status to {Status}", collaboratorId, status);
    }

    // Helper methods
    private static string GetActivityDescription(DppOutreachActivityType type)
    {
        // Any type not listed falls back to "Activity logged".
        return type switch
        {
            DppOutreachActivityType.EmailSent => "Email sent",
            DppOutreachActivityType.EmailOpened => "Email opened",
            DppOutreachActivityType.LinkClicked => "Link clicked",
            DppOutreachActivityType.Reply => "Reply received",
            DppOutreachActivityType.StatusChanged => "Status changed",
            DppOutreachActivityType.NoteAdded => "Note added",
            DppOutreachActivityType.MeetingScheduled => "Meeting scheduled",
            _ => "Activity logged"
        };
    }

    /// <summary>
    /// Splits one line on commas outside quotes; quote characters toggle quoting and are dropped.
    /// For example, Ann, "Smith, Co",x gives ["Ann", "Smith, Co", "x"]. A doubled quote toggles
    /// twice and yields nothing, and fields cannot span lines because the import reads one line at
    /// a time.
    /// </summary>
    private static string[] ParseCsvLine(string line)
    {
        var values = new List<string>();
        var current = new StringBuilder();
        bool inQuotes = false;

        foreach (var c in line)
        {
            if (c == '"')
            {
                inQuotes = !inQuotes;
            }
            else if (c == ',' && !inQuotes)
            {
                // Each field is trimmed, so spaces around commas are removed.
                values.Add(current.ToString().Trim());
                current.Clear();
            }
            else
            {
                current.Append(c);
            }
        }

        // The last field is added after the loop, so a trailing comma yields a final empty field.
        values.Add(current.ToString().Trim());
        return values.ToArray();
    }
}
