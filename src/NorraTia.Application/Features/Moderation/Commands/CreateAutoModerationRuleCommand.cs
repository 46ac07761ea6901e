/*
 * Creates an automatic moderation rule for the caller's organization and returns the new rule's
 * id. The handler needs both an organization and a user from the current-user service and checks
 * that the name and trigger pattern are present. It builds the entity through the domain factory,
 * sets the pattern on it, then adds and saves the rule in one call. The factory receives the name,
 * category, trigger type, action type and confidence threshold, and the pattern is applied
 * afterwards.
 */
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities.Moderation;
using NorraTia.SharedKernel;
namespace NorraTia.Application.Features.Moderation.Commands;
public record CreateAutoModerationRuleCommand : ICommand<Result<Guid>>
{
    public string RuleName { get; init; } = string.Empty;
    public string RuleCategory { get; init; } = string.Empty;
    public string TriggerType { get; init; } = string.Empty;
    public string? TriggerPattern { get; init; } = string.Empty;
    public string ActionType { get; init; } = string.Empty;
    public string ActionSeverity { get; init; } = string.Empty;
    public int? DurationMinutes { get; init; }
    /// <summary>
    /// A caller that omits these values gets a threshold of 0.8, a priority of 100 and an active
    /// flag of true, because init-only properties keep their initializers unless they are set.
    /// </summary>
    public decimal ConfidenceThreshold { get; init; } = 0.8m;
    public int Priority { get; init; } = 100;
    public bool IsActive { get; init; } = true;
}
public class CreateAutoModerationRuleCommandHandler : ICommandHandler<CreateAutoModerationRuleCommand, Result<Guid>>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUserService;
    private readonly ILogger<CreateAutoModerationRuleCommandHandler> _logger;
    public CreateAutoModerationRuleCommandHandler(
        IApplicationDbContext context,
        ICurrentUserService currentUserService,
        ILogger<CreateAutoModerationRuleCommandHandler> logger)
    {
        _context = context;
        _currentUserService = currentUserService;
        _logger = logger;
    }
    public async Task<Result<Guid>> HandleAsync(CreateAutoModerationRuleCommand command, CancellationToken cancellationToken)
    {
        var organizationId = _currentUserService.OrganizationId;
        if (organizationId == Guid.Empty)
        {
            return Result<Guid>.Failure("Organization context required");
        }
        // A user id must be present even though this handler never passes it to the rule. A
        // request that has an organization but no user stops here.
        var userId = _currentUserService.UserId;
        if (userId == Guid.Empty)
        {
            return Result<Guid>.Failure("User context required");
        }
        if (string.IsNullOrWhiteSpace(command.RuleName))
        {
            return Result<Guid>.Failure("Rule name is required");
        }
        // A whitespace-only pattern such as "   " is rejected here, so by the later IsNullOrEmpty
        // check the pattern is always non-empty and SetTriggerPattern always runs.
        if (string.IsNullOrWhiteSpace(command.TriggerPattern))
        {
            return Result<Guid>.Failure("Trigger pattern is required");
        }
        // The last argument is a constant false and is not taken from the command.
        var rule = AutoModerationRule.Create(
            organizationId,
            command.RuleName,
            command.RuleCategory,
            command.TriggerType,
            command.ActionType,
            command.ConfidenceThreshold,
            false);
        if (!string.IsNullOrEmpty(command.TriggerPattern))
        {
            rule.SetTriggerPattern(command.TriggerPattern);
        }
        _context.AutoModerationRules.Add(rule);
        await _context.SaveChangesAsync(cancellationToken);
        _logger.LogInformation(
            "Auto-moderation rule {RuleId} '{RuleName}' created for org {OrgId}",
            rule.Id, command.RuleName, organizationId);
        // The id is returned only after SaveChangesAsync completes. If the save throws, the
        // exception leaves the method and no result is produced.
        return Result<Guid>.Success(rule.Id);
    }
}
