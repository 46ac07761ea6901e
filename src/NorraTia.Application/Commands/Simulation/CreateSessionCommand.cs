/*
 * Creates an operating session on a layout for the current organization after checking the name,
 * the participant limit and the layout's operational readiness. The checks run in order: tenant,
 * name, participant range, then the readiness evaluator, which is the only check that performs
 * I/O. Once every check passes, the session is built through OperatingSession.Create. Optional
 * host role and era are stored as a JSON settings string, and the entity is added and saved.
 * Failures of any kind come back as results with a message rather than as exceptions.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Application.Services.RailCommand;
using NorraTia.Domain.Entities.Simulation;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Simulation;

/// <summary>
/// Command to create a new operating session
/// </summary>
public class CreateSessionCommand : ICommand<CreateSessionResult>
{
    public Guid OrganizationId { get; set; }
    public Guid LayoutId { get; set; }
    /// <summary>
    /// Must contain at least one non-whitespace character. It is stored trimmed.
    /// </summary>
    public string Name { get; set; } = string.Empty;
    public SessionType SessionType { get; set; }
    /// <summary>
    /// Accepted range is 1 to 50 inclusive. The default of 8 applies when the caller does not set
    /// it.
    /// </summary>
    public int MaxParticipants { get; set; } = 8;
    /// <summary>
    /// The optional host role and era are written into the session settings JSON only when at least
    /// one is supplied.
    /// </summary>
    public ParticipantRole? HostRole { get; set; }
    public RailroadEra? Era { get; set; }
}

/// <summary>
/// Result of creating a session
/// </summary>
public class CreateSessionResult
{
    public bool Success { get; set; }
    /// <summary>
    /// Id and PublicId are filled in only on success. A failed result leaves Id as Guid.Empty and
    /// PublicId empty.
    /// </summary>
    public Guid Id { get; set; }
    public string PublicId { get; set; } = string.Empty;
    public string? ErrorMessage { get; set; }
}

/// <summary>
/// Handler for creating operating sessions
/// </summary>
public class CreateSessionCommandHandler : ICommandHandler<CreateSessionCommand, CreateSessionResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;
    private readonly ICurrentUserService _currentUserService;
    /// <summary>
    /// Evaluates a layout's readiness. A null result is treated as the layout not existing.
    /// </summary>
    private readonly IOpsReadinessEvaluator _opsReadinessEvaluator;
    private readonly ILogger<CreateSessionCommandHandler> _logger;

    public CreateSessionCommandHandler(
        IApplicationDbContext context,
        ITenantService tenantService,
        ICurrentUserService currentUserService,
        IOpsReadinessEvaluator opsReadinessEvaluator,
        ILogger<CreateSessionCommandHandler> logger)
    {
        _context = context;
        _tenantService = tenantService;
        _currentUserService = currentUserService;
        _opsReadinessEvaluator = opsReadinessEvaluator;
        _logger = logger;
    }

    public async Task<CreateSessionResult> HandleAsync(CreateSessionCommand command, CancellationToken cancellationToken = default)
    {
        try
        {
            var tenantId = _tenantService.CurrentTenantId;
            if (tenantId == null)
            {
                return new CreateSessionResult
                {
                    Success = false,
                    ErrorMessage = "Organization context not found"
                };
            }

            // Rejects null, empty and whitespace-only names, so the trimmed name passed to Create
            // is never empty.
            if (string.IsNullOrWhiteSpace(command.Name))
            {
                return new CreateSessionResult
                {
                    Success = false,
                    ErrorMessage = "Session name is required"
                };
            }

            // Example: 0 and 51 are rejected, while 1 and 50 are accepted.
            if (command.MaxParticipants < 1 || command.MaxParticipants > 50)
            {
                return new CreateSessionResult
                {
                    Success = false,
                    ErrorMessage = "Max participants must be between 1 and 50"
                };
            }

            // Readiness gate: reject sessions on layouts that aren't operationally ready.
            var readiness = await _opsReadinessEvaluator.EvaluateAsync(command.LayoutId, cancellationToken);
            // Cheap input checks run before this evaluation, so invalid requests never reach the
            // evaluator.
            if (readiness == null)
            {
                return new CreateSessionResult { Success = false, ErrorMessage = "Layout not found" };
            }
            // The evaluator's own BlockingReason is returned when present. Otherwise a generic
            // message is used.
            if (!readiness.IsReady)
            {
                return new CreateSessionResult
                {
                    Success = false,
                    ErrorMessage = readiness.BlockingReason ?? "Layout is not ready for operating sessions",
                };
            }

            var userId = _currentUserService.UserId.ToString();

            // Name is trimmed here, so a name of "  Night Shift  " is stored as "Night Shift".
            var session = OperatingSession.Create(
                tenantId.Value,
                command.LayoutId,
                command.Name.Trim(),
                command.SessionType,
                userId,
                command.MaxParticipants,
                userId);

            // Store era + host role as JSON in the session settings
            if (command.HostRole.HasValue || command.Era.HasValue)
            {
                // Enum values are stored by member name, not number. With default serializer
                // options, the property not supplied is written as null, so a request with only an
                // era produces HostRole null and Era set to the era's name.
                session.UpdateSettings(JsonSerializer.Serialize(new
                {
                    HostRole = command.HostRole?.ToString(),
                    Era = command.Era?.ToString(),
                }));
            }

            // The session exists only in memory until this save succeeds. An exception from the
            // save falls to the catch below and yields a failure result.
            _context.OperatingSessions.Add(session);
            await _context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation(
                "Created operating session {SessionId} '{Name}' of type {SessionType} for organization {OrganizationId}",
                session.Id, session.Name, command.SessionType, tenantId.Value);

            // Id and PublicId are read from the entity after the save has completed.
            return new CreateSessionResult
            {
                Success = true,
                Id = session.Id,
                PublicId = session.PublicId
            };
        }
        catch (Exception ex)
        {
            // The session name, not an id, identifies the failed attempt, since no session may
            // have been created.
            _logger.LogError(ex, "Error creating operating session '{Name}'", command.Name);
            return new CreateSessionResult
            {
                Success = false,
                ErrorMessage = "An error occurred while creating the operating session"
            };
        }
    }
}
