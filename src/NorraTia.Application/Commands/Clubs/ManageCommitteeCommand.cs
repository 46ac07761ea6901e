/*
 * Creates, updates or deactivates a committee belonging to the current tenant organization.
 * Whether CommitteeId is set decides between update and create, and the Deactivate flag selects
 * deactivation on the update path. The validator requires a name unless Deactivate is set, and
 * rejects a negative budget. The handler takes the tenant from the context, loads an existing
 * committee only within that tenant, applies the domain methods, and saves once. Any exception,
 * including a missing tenant or committee, is logged and returned as IsSuccess = false with the
 * exception message appended.
 */
using FluentValidation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Clubs;

public class ManageCommitteeCommand : ICommand<ManageCommitteeResult>
{
    public Guid? CommitteeId { get; set; } // For update, null for create
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public string? MeetingSchedule { get; set; }
    public decimal? Budget { get; set; }
    public Guid? ChairId { get; set; }
    public Guid? ViceChairId { get; set; }
    /// <summary>
    /// This flag is read only when CommitteeId has a value. On the create path it is ignored.
    /// </summary>
    public bool Deactivate { get; set; }
}

public class ManageCommitteeResult
{
    public bool IsSuccess { get; set; }
    public string? ErrorMessage { get; set; }
    public Guid CommitteeId { get; set; }
}

public class ManageCommitteeCommandValidator : AbstractValidator<ManageCommitteeCommand>
{
    public ManageCommitteeCommandValidator()
    {
        // Name may be empty when Deactivate is set, because the deactivation branch never reads
        // Name.
        RuleFor(x => x.Name).NotEmpty().When(x => !x.Deactivate)
            .WithMessage("Committee name is required");
        // A null budget skips the rule. Zero passes because the bound is inclusive.
        RuleFor(x => x.Budget).GreaterThanOrEqualTo(0).When(x => x.Budget.HasValue)
            .WithMessage("Budget cannot be negative");
    }
}

public class ManageCommitteeCommandHandler : ICommandHandler<ManageCommitteeCommand, ManageCommitteeResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ILogger<ManageCommitteeCommandHandler> _logger;

    public ManageCommitteeCommandHandler(IApplicationDbContext context, ILogger<ManageCommitteeCommandHandler> logger)
    {
        _context = context;
        _logger = logger;
    }

    public async Task<ManageCommitteeResult> HandleAsync(ManageCommitteeCommand command, CancellationToken cancellationToken)
    {
        try
        {
            // This throw, like the "Committee not found" throw below, is caught by the handler's
            // catch block and becomes a failure result.
            var organizationId = _context.CurrentTenantId
                ?? throw new InvalidOperationException("No organization context");

            ClubCommittee committee;

            if (command.CommitteeId.HasValue)
            {
                // Update or deactivate
                committee = await _context.ClubCommittees
                    .FirstOrDefaultAsync(c => c.Id == command.CommitteeId && c.OrganizationId == organizationId, cancellationToken)
                    ?? throw new InvalidOperationException("Committee not found");

                // Deactivation leaves the name, description, budget and officers untouched.
                if (command.Deactivate)
                {
                    committee.Deactivate();
                    _logger.LogInformation("Deactivated committee {CommitteeId}", command.CommitteeId);
                }
                else
                {
                    committee.Update(command.Name, command.Description, command.MeetingSchedule, command.Budget);
                    
                    // On update, the command describes the full officer state. A null ChairId
                    // removes an existing chair, so a caller changing only the name must resend
                    // the current ChairId and ViceChairId or those officers are dropped.
                    if (command.ChairId.HasValue)
                        committee.AssignChair(command.ChairId.Value);
                    else if (committee.ChairId.HasValue && !command.ChairId.HasValue)
                        committee.RemoveChair();

                    // The vice chair follows the same rule as the chair: a value assigns that
                    // person, and null removes any existing vice chair.
                    if (command.ViceChairId.HasValue)
                        committee.AssignViceChair(command.ViceChairId.Value);
                    else if (committee.ViceChairId.HasValue && !command.ViceChairId.HasValue)
                        committee.RemoveViceChair();
                }
            }
            else
            {
                // Create new committee
                committee = ClubCommittee.Create(organizationId, command.Name, command.Description, command.MeetingSchedule, command.Budget);
                
                // On create, a null chair or vice chair simply leaves that post empty.
                if (command.ChairId.HasValue)
                    committee.AssignChair(command.ChairId.Value);
                if (command.ViceChairId.HasValue)
                    committee.AssignViceChair(command.ViceChairId.Value);

                // Add only tracks the new committee. The single SaveChangesAsync after both
                // branches persists either path.
                _context.ClubCommittees.Add(committee);
                _logger.LogInformation("Created committee {Name} for organization {OrganizationId}", command.Name, organizationId);
            }

            await _context.SaveChangesAsync(cancellationToken);

            // The committee's Id is returned for the create path as well as the update path.
            return new ManageCommitteeResult
            {
                IsSuccess = true,
                CommitteeId = committee.Id
            };
        }
        catch (Exception ex)
        {
            // The catch covers every exception from the handler, including database save errors.
            _logger.LogError(ex, "Error managing committee");
            return new ManageCommitteeResult
            {
                IsSuccess = false,
                ErrorMessage = "Failed to manage committee: " + ex.Message
            };
        }
    }
}
