/*
 * Builds a complete outreach campaign for the current tenant in stages. First it saves a sequence
 * named after the campaign, then its steps. Next it saves a campaign pointing at that sequence.
 * Last, it adds a contact for each matching collaborator and records the contact count. Each stage
 * calls SaveChangesAsync before the next, because later rows use ids from earlier ones. Validation
 * failures and exceptions come back as a result with Success false and a message.
 */
namespace NorraTia.Application.Commands.Dpp.Outreach;

using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities.Dpp;
using NorraTia.SharedKernel;

/// <summary>
/// Command to create a new outreach campaign.
/// </summary>
public class CreateDppOutreachCampaignCommand : ICommand<CreateDppOutreachCampaignResult>
{
    public Guid OrganizationId { get; set; }
    public string? Description { get; set; }
    public string? SenderName { get; set; }
    public string? SenderEmail { get; set; }
    public string? ReplyToEmail { get; set; }
    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// Must hold at least one step; an empty list is rejected before anything is saved.
    /// </summary>
    public List<OutreachSequenceStepDto> SequenceSteps { get; set; } = new List<OutreachSequenceStepDto>();
    public List<Guid> CollaboratorIds { get; set; } = new List<Guid>();
}

/// <summary>
/// A single step of an outreach sequence.
/// </summary>
public class OutreachSequenceStepDto
{
    /// <summary>
    /// Used only to order the steps and to label them; stored step numbers are reassigned as 1, 2,
    /// 3 and so on by the handler.
    /// </summary>
    public int StepNumber { get; set; }
    public int DelayDays { get; set; }
    public string? BodyText { get; set; }
    public string Subject { get; set; } = string.Empty;
    public string BodyHtml { get; set; } = string.Empty;
}

/// <summary>
/// Result of creating an outreach campaign.
/// </summary>
public class CreateDppOutreachCampaignResult
{
    public bool Success { get; set; }
    public Guid Id { get; set; }
    public string? CampaignName { get; set; }
    public int SequenceStepCount { get; set; }
    public int ContactCount { get; set; }
    public string? ErrorMessage { get; set; }
}

/// <summary>
/// Handler for CreateDppOutreachCampaignCommand.
/// Creates a new outreach campaign with sequence and optional contacts.
/// </summary>
public class CreateDppOutreachCampaignCommandHandler : ICommandHandler<CreateDppOutreachCampaignCommand, CreateDppOutreachCampaignResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;
    private readonly ILogger<CreateDppOutreachCampaignCommandHandler> _logger;

    public CreateDppOutreachCampaignCommandHandler(
        IApplicationDbContext context,
        ITenantService tenantService,
        ILogger<CreateDppOutreachCampaignCommandHandler> logger)
    {
        _context = context;
        _tenantService = tenantService;
        _logger = logger;
    }

    public async Task<CreateDppOutreachCampaignResult> HandleAsync(
        CreateDppOutreachCampaignCommand command,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var tenantId = _tenantService.CurrentTenantId;
            if (tenantId is null)
            {
                return new CreateDppOutreachCampaignResult
                {
                    Success = false,
                    ErrorMessage = "Organization context not found"
                };
            }

            // Validation happens before any write, so a rejected request leaves no sequence or
            // campaign behind.
            if (command.SequenceSteps.Count == 0)
            {
                return new CreateDppOutreachCampaignResult
                {
                    Success = false,
                    ErrorMessage = "At least one sequence step is required"
                };
            }

            _logger.LogInformation(
                "Creating DPP outreach campaign for organization {OrganizationId}",
                tenantId.Value);

            // Create the sequence first
            var sequence = DppOutreachSequence.Create(
                tenantId.Value,
                $"{command.Name} - Sequence",
                command.Description);

            // Sender details are applied only when both name and email are non-blank; a reply-to
            // address alone is ignored.
            if (!string.IsNullOrWhiteSpace(command.SenderName) && !string.IsNullOrWhiteSpace(command.SenderEmail))
            {
                sequence.SetSenderInfo(command.SenderName, command.SenderEmail, command.ReplyToEmail);
            }

            await _context.DppOutreachSequences.AddAsync(sequence, cancellationToken);
            // Each step created below refers to sequence.Id, so this save must come before the
            // loop.
            await _context.SaveChangesAsync(cancellationToken); // Save to get sequence ID

            // Create sequence steps
            var stepNumber = 1;
            // Steps are sorted by the caller's StepNumber and renumbered from 1; the label keeps
            // the caller's number. Input numbers 5 and 2 give step 1 "Step 2" and step 2 "Step 5".
            // OrderBy is stable, so equal numbers keep their input order.
            foreach (var stepDto in command.SequenceSteps.OrderBy(s => s.StepNumber))
            {
                var step = DppOutreachSequenceStep.Create(
                    sequence.Id,
                    stepNumber++,
                    $"Step {stepDto.StepNumber}",
                    stepDto.Subject,
                    stepDto.BodyHtml,
                    stepDto.DelayDays);

                // Plain-text body is applied afterwards through UpdateContent, and only when it is
                // non-blank; the other three arguments are passed as null.
                if (!string.IsNullOrWhiteSpace(stepDto.BodyText))
                {
                    step.UpdateContent(null, null, null, stepDto.BodyText);
                }

                _context.DppOutreachSequenceSteps.Add(step);
            }
            // One save writes all steps at once after the loop.
            await _context.SaveChangesAsync(cancellationToken);

            // Create the campaign
            var campaign = DppOutreachCampaign.Create(
                tenantId.Value,
                command.Name,
                command.Description);

            // Links the campaign to the sequence saved above; the campaign row is then saved with
            // that link.
            campaign.SetSequence(sequence.Id);

            await _context.DppOutreachCampaigns.AddAsync(campaign, cancellationToken);
            await _context.SaveChangesAsync(cancellationToken);

            // Add collaborator contacts if provided
            var contactCount = 0;
            if (command.CollaboratorIds.Count > 0)
            {
                // Only ids that belong to the current tenant and are not soft-deleted are matched.
                // Unknown, foreign or deleted ids are skipped silently, and duplicate ids yield a
                // single row.
                var collaborators = await _context.DppCollaborators
                    .Where(c => command.CollaboratorIds.Contains(c.Id) &&
                               c.OrganizationId == tenantId.Value &&
                               c.DeletedAt == null)
                    .ToListAsync(cancellationToken);

                foreach (var collaborator in collaborators)
                {
                    var contact = DppOutreachContact.Create(campaign.Id, collaborator.Id);
                    _context.DppOutreachContacts.Add(contact);
                    // contactCount counts matched collaborators, so it can be lower than the
                    // number of ids sent.
                    contactCount++;
                }

                // The first metric becomes the contact count and the remaining four are set to
                // zero; this runs only when collaborator ids were supplied.
                campaign.UpdateMetrics(contactCount, 0, 0, 0, 0);
                await _context.SaveChangesAsync(cancellationToken);
            }

            _logger.LogInformation(
                "Created DPP outreach campaign {CampaignId} with {StepCount} steps and {ContactCount} contacts",
                campaign.Id, command.SequenceSteps.Count, contactCount);

            // SequenceStepCount echoes the number of steps requested, which equals the number
            // saved since each step produces one row.
            return new CreateDppOutreachCampaignResult
            {
                Success = true,
                Id = campaign.Id,
                CampaignName = campaign.Name,
                SequenceStepCount = command.SequenceSteps.Count,
                ContactCount = contactCount
            };
        }
        catch (Exception ex)
        {
            // An exception in any stage is logged and returned as a generic failure; the caller
            // does not learn which stage failed.
            _logger.LogError(ex, "Error creating DPP outreach campaign");
            return new CreateDppOutreachCampaignResult
            {
                Success = false,
                ErrorMessage = "An error occurred while creating the outreach campaign"
            };
        }
    }
}
