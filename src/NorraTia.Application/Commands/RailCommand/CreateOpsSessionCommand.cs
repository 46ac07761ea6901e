/*
 * Starts an operations session on a layout owned by the caller's organization. The handler checks
 * the tenant id and finds the live layout for that tenant. It creates a plant session for the
 * layout, then an ops session that refers to it, and saves both in one SaveChangesAsync call. It
 * logs the new session and returns its id, or returns a failure result with a message.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Entities.RailCommand;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.RailCommand
{
    public class CreateOpsSessionCommand : ICommand<CreateOpsSessionResult>
    {
        public Guid LayoutId { get; set; }
        public string SessionName { get; set; } = string.Empty;
        /// <summary>
        /// Optional; passed unchanged to OpsSession.Create.
        /// </summary>
        public string? Era { get; set; }
    }

    public class CreateOpsSessionResult
    {
        public bool Success { get; set; }
        public Guid SessionId { get; set; }
        public string? ErrorMessage { get; set; }
    }

    public class CreateOpsSessionCommandHandler : ICommandHandler<CreateOpsSessionCommand, CreateOpsSessionResult>
    {
        private readonly IApplicationDbContext _context;
        private readonly ITenantService _tenantService;
        private readonly Interfaces.ICurrentUserService _currentUserService;
        private readonly Microsoft.Extensions.Logging.ILogger<CreateOpsSessionCommandHandler> _logger;

        public CreateOpsSessionCommandHandler(
            IApplicationDbContext context,
            ITenantService tenantService,
            Interfaces.ICurrentUserService currentUserService,
            Microsoft.Extensions.Logging.ILogger<CreateOpsSessionCommandHandler> logger)
        {
            _context = context;
            _tenantService = tenantService;
            _currentUserService = currentUserService;
            _logger = logger;
        }

        public async Task<CreateOpsSessionResult> HandleAsync(CreateOpsSessionCommand command, CancellationToken cancellationToken = default)
        {
            // A null tenant and Guid.Empty are both treated as "no organization", so an all-zero
            // id never reaches the queries.
            var organizationId = _tenantService.CurrentTenantId;
            if (organizationId == null || organizationId == System.Guid.Empty)
            {
                return new CreateOpsSessionResult { Success = false, ErrorMessage = "Organization context not found" };
            }

            // The query filters on id, organization and DeletedAt, so an id owned by another
            // tenant gives the same "Layout not found" as a missing id.
            var layout = await _context.Layouts
                .FirstOrDefaultAsync(l => l.Id == command.LayoutId && l.OrganizationId == organizationId.Value && l.DeletedAt == null, cancellationToken);

            if (layout == null)
            {
                return new CreateOpsSessionResult { Success = false, ErrorMessage = "Layout not found" };
            }

            // OpsSession.Create is given plantSession.Id, so the plant session has to be created
            // first.
            var plantSession = PlantSession.Create(organizationId.Value, layout.Id);
            await _context.PlantSessions.AddAsync(plantSession, cancellationToken);

            var opsSession = OpsSession.Create(
                organizationId.Value,
                plantSession.Id,
                layout.Id,
                command.SessionName,
                command.Era);

            await _context.OpsSessions.AddAsync(opsSession, cancellationToken);
            // Both added entities are written by this single call. Nothing is stored if the
            // handler fails before this point.
            await _context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation(
                "Created OpsSession {SessionId} for Layout {LayoutId} in Organization {OrgId}",
                opsSession.Id, layout.Id, organizationId.Value);

            // SessionId is the ops session's id, not the plant session's.
            return new CreateOpsSessionResult
            {
                Success = true,
                SessionId = opsSession.Id
            };
        }
    }
}
