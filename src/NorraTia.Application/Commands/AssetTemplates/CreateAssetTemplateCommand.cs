/*
 * Creates and saves an asset template for a user in an organization, turning every outcome into a
 * CreateAssetTemplateResult instead of throwing. The handler builds the entity through the
 * AssetTemplate factory, adds it to the context, saves, logs the new id and name, and returns
 * Success with that id. Any exception along the way is logged and returned as Success false with
 * the exception message.
 */
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.AssetTemplates;

/// <summary>
/// Command to create a new asset template
/// </summary>
public class CreateAssetTemplateCommand : ICommand<CreateAssetTemplateResult>
{
    public Guid OrganizationId { get; set; }
    public Guid UserId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    /// <summary>
    /// Passed to the factory ahead of Description, and defaults to an empty string rather than
    /// null.
    /// </summary>
    public string TemplateData { get; set; } = string.Empty;
    public bool IsShared { get; set; }
    public string? Scale { get; set; }
    public string? Type { get; set; }
    public string? Manufacturer { get; set; }
}

/// <summary>
/// Result of creating an asset template
/// </summary>
public class CreateAssetTemplateResult
{
    public bool Success { get; set; }
    public Guid Id { get; set; }
    /// <summary>
    /// Set only when Success is false; on failure Id is left at Guid.Empty.
    /// </summary>
    public string? ErrorMessage { get; set; }
}

/// <summary>
/// Handler for CreateAssetTemplateCommand
/// </summary>
public class CreateAssetTemplateCommandHandler : ICommandHandler<CreateAssetTemplateCommand, CreateAssetTemplateResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ILogger<CreateAssetTemplateCommandHandler> _logger;

    public CreateAssetTemplateCommandHandler(
        IApplicationDbContext context,
        ILogger<CreateAssetTemplateCommandHandler> logger)
    {
        _context = context;
        _logger = logger;
    }

    public async Task<CreateAssetTemplateResult> HandleAsync(
        CreateAssetTemplateCommand command,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // The arguments are positional, with TemplateData before Description, so their order
            // must match AssetTemplate.Create's parameter list.
            var template = AssetTemplate.Create(
                command.OrganizationId,
                command.UserId,
                command.Name,
                command.TemplateData,
                command.Description,
                command.IsShared,
                command.Scale,
                command.Type,
                command.Manufacturer);

            _context.AssetTemplates.Add(template);
            await _context.SaveChangesAsync(cancellationToken);

            // The id and name are logged only after the save succeeds; a failed save goes to the
            // catch and logs an error instead.
            _logger.LogInformation(
                "Created asset template {TemplateId} '{TemplateName}' for user {UserId}",
                template.Id, template.Name, command.UserId);

            return new CreateAssetTemplateResult
            {
                Success = true,
                Id = template.Id
            };
        }
        catch (Exception ex)
        {
            // Every exception is caught here, cancellation included, so callers get a failure
            // result rather than an exception.
            _logger.LogError(ex, "Error creating asset template");
            return new CreateAssetTemplateResult
            {
                Success = false,
                ErrorMessage = ex.Message
            };
        }
    }
}
