/*
 * Starts a training module for the signed-in user and returns either the data needed to open it or
 * a failure explaining why not. Each check runs in order and stops at the first failure: the user
 * is signed in, the certificate exists and is usable, the module exists and is active, and any
 * prerequisite module is done. Only after all checks pass is a progress record found or created,
 * marked started and saved. Failures come back as a result with Success false rather than as
 * exceptions.
 */
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace NorraTia.Application.Commands.Training;

/// <summary>
/// Handler for starting a certification module (video, reading material, etc.)
/// </summary>
public class StartModuleCommandHandler : ICommandHandler<StartModuleCommand, StartModuleResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUserService;
    private readonly ILogger<StartModuleCommandHandler> _logger;

    public StartModuleCommandHandler(
        IApplicationDbContext context,
        ICurrentUserService currentUserService,
        ILogger<StartModuleCommandHandler> logger)
    {
        _context = context;
        _currentUserService = currentUserService;
        _logger = logger;
    }

    public async Task<StartModuleResult> HandleAsync(
        StartModuleCommand command,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var userId = _currentUserService.UserId;
            // An empty Guid means there is no signed-in user, so nothing is read from the
            // database.
            if (userId == Guid.Empty)
            {
                return new StartModuleResult
                {
                    Success = false,
                    ErrorMessage = "User not authenticated"
                };
            }

            // Validate certificate
            var certificate = await _context.Certificates
                .FirstOrDefaultAsync(c => c.Id == command.CertificateId && c.UserId == userId && c.DeletedAt == null, cancellationToken);

            // The certificate query matches only the current user's own certificates that are not
            // soft-deleted, so another user's certificate ID also ends up here as not found.
            if (certificate == null)
            {
                return new StartModuleResult
                {
                    Success = false,
                    ErrorMessage = "Certificate enrollment not found"
                };
            }

            // Statuses other than these three, such as one still in progress, fall through and may
            // start modules.
            if (certificate.Status is CertificateStatus.Completed or CertificateStatus.Expired or CertificateStatus.Revoked)
            {
                return new StartModuleResult
                {
                    Success = false,
                    ErrorMessage = "Cannot access modules for a completed, expired, or revoked certificate"
                };
            }

            // Get module
            var module = await _context.CertificationModules
                .FirstOrDefaultAsync(m => m.Id == command.ModuleId
                    && m.CertificationDefinitionId == certificate.CertificationDefinitionId
                    && m.DeletedAt == null, cancellationToken);

            // The module must belong to the same certification definition as the certificate, so a
            // valid module ID from another program is rejected here.
            if (module == null)
            {
                return new StartModuleResult
                {
                    Success = false,
                    ErrorMessage = "Module not found in this certification program"
                };
            }

            if (!module.IsActive)
            {
                return new StartModuleResult
                {
                    Success = false,
                    ErrorMessage = "This module is not currently available"
                };
            }

            // Check prerequisite
            if (module.PrerequisiteModuleId.HasValue)
            {
                // Prerequisite progress is looked up under the same certificate, so completing
                // that module under a different certificate does not count.
                var prerequisiteProgress = await _context.ModuleProgresses
                    .Include(mp => mp.Module)
                    .FirstOrDefaultAsync(mp => mp.CertificateId == command.CertificateId
                        && mp.ModuleId == module.PrerequisiteModuleId.Value
                        && mp.DeletedAt == null, cancellationToken);

                // A missing record and a record in any status other than Completed are both
                // treated as unmet.
                if (prerequisiteProgress == null || prerequisiteProgress.Status != ModuleProgressStatus.Completed)
                {
                    // The title is read only to build the message; if no such module row exists it
                    // is null and the message ends after the colon.
                    var prerequisiteName = await _context.CertificationModules
                        .Where(m => m.Id == module.PrerequisiteModuleId.Value)
                        .Select(m => m.Title)
                        .FirstOrDefaultAsync(cancellationToken);

                    return new StartModuleResult
                    {
                        Success = false,
                        ErrorMessage = $"You must complete the prerequisite module first: {prerequisiteName}",
                        PrerequisiteNotMet = true,
                        PrerequisiteModuleName = prerequisiteName
                    };
                }
            }

            // Get or create progress record for this module
            var progress = await _context.ModuleProgresses
                .FirstOrDefaultAsync(mp => mp.CertificateId == command.CertificateId
                    && mp.ModuleId == command.ModuleId
                    && mp.DeletedAt == null, cancellationToken);

            // An existing record is reused, so starting the same module again does not add a
            // second progress row for this certificate.
            if (progress == null)
            {
                progress = ModuleProgress.Create(command.CertificateId, command.ModuleId, userId);
                await _context.ModuleProgresses.AddAsync(progress, cancellationToken);
            }

            // Start the module
            progress.Start();
            // A new record is added and started before this single save, so both changes are
            // written together.
            await _context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation(
                "User {UserId} started module {ModuleTitle} ({ModuleId}) for certificate {CertificateId}",
                userId, module.Title, module.Id, command.CertificateId);

            // If StartedAt is still null after Start, the current UTC time is reported instead,
            // but that value is not saved.
            return new StartModuleResult
            {
                Success = true,
                ModuleProgressId = progress.Id,
                ModuleTitle = module.Title,
                ContentUrl = module.ContentUrl,
                DurationMinutes = module.DurationMinutes,
                VideoPositionSeconds = progress.VideoPositionSeconds,
                StartedAt = progress.StartedAt ?? DateTime.UtcNow
            };
        }
        catch (Exception ex)
        {
            // Any exception, including a cancellation raised through the token, is logged and
            // turned into this generic failure result.
            _logger.LogError(ex, "Error starting module {ModuleId} for certificate {CertificateId}",
                command.ModuleId, command.CertificateId);
            return new StartModuleResult
            {
                Success = false,
                ErrorMessage = "An error occurred while starting the module"
            };
        }
    }
}
