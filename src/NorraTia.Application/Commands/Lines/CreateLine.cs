/*
 * Creates a Line and its owner membership, committed in a single save. The name is validated and
 * turned into a slug, and the request is refused if a non-deleted Line already has that slug. The
 * entity is built through its factory, and optional details and privacy are applied only when
 * supplied. An Owner membership is then added, the member count raised, and everything saved
 * together. Any exception is logged and turned into a generic failure result.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Lines;

/// <summary>
/// Command to create a new Line (community group)
/// </summary>
public class CreateLineCommand : ICommand<CreateLineResult>
{
    /// <summary>
    /// This user becomes the Line's owner through the Owner membership created below.
    /// </summary>
    public Guid UserId { get; set; }
    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to "General" when the caller does not set it.
    /// </summary>
    public string LineType { get; set; } = "General";
    public string? Description { get; set; }
    public string? Category { get; set; }
    public string? Region { get; set; }
    public string? Era { get; set; }
    public bool IsPrivate { get; set; }
    public bool RequiresApproval { get; set; }
}

/// <summary>
/// Result for CreateLineCommand
/// </summary>
public class CreateLineResult
{
    public bool Success { get; set; }
    public Guid LineId { get; set; }
    /// <summary>
    /// These are left null on failure results despite the non-null declaration.
    /// </summary>
    public string PublicId { get; set; } = null!;
    public string Slug { get; set; } = null!;
    public string? ErrorMessage { get; set; }
}

/// <summary>
/// Handler for CreateLineCommand
/// </summary>
public class CreateLineCommandHandler : ICommandHandler<CreateLineCommand, CreateLineResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ILogger<CreateLineCommandHandler> _logger;

    public CreateLineCommandHandler(
        IApplicationDbContext context,
        ILogger<CreateLineCommandHandler> logger)
    {
        _context = context;
        _logger = logger;
    }

    public async Task<CreateLineResult> HandleAsync(
        CreateLineCommand command, 
        CancellationToken cancellationToken = default)
    {
        // Catching Exception means cancellation and database errors also end as a failure result
        // rather than propagating.
        try
        {
            // Validate name
            if (string.IsNullOrWhiteSpace(command.Name))
            {
                return new CreateLineResult
                {
                    Success = false,
                    ErrorMessage = "Line name is required"
                };
            }

            // Generate slug
            var slug = GenerateSlug(command.Name);

            // Check for duplicate slug
            var slugExists = await _context.Lines
                .Where(l => l.DeletedAt == null)
                .AnyAsync(l => l.Slug == slug, cancellationToken);

            // Names differing only in case, spacing or ampersand collide; "Smith & Co" and "smith
            // and co" both give "smith-and-co". Soft-deleted Lines are excluded, so their slugs
            // can be reused.
            if (slugExists)
            {
                return new CreateLineResult
                {
                    Success = false,
                    ErrorMessage = $"A Line with the name '{command.Name}' already exists. Please choose a different name."
                };
            }

            // Create Line entity
            var line = Domain.Entities.Line.Create(
                command.UserId,
                command.Name,
                command.LineType,
                command.Description);

            // Update category, region, era
            if (!string.IsNullOrWhiteSpace(command.Category)
                || !string.IsNullOrWhiteSpace(command.Region)
                || !string.IsNullOrWhiteSpace(command.Era))
            {
                // Runs only if at least one of category, region or era is given, passing the same
                // name and description again and null for the third argument.
                line.UpdateDetails(
                    command.Name,
                    command.Description,
                    null,
                    command.Category,
                    command.Region,
                    command.Era);
            }

            // Set privacy if needed
            if (command.IsPrivate || command.RequiresApproval)
            {
                // Left at the entity's defaults unless the Line is private or needs approval; the
                // third argument is the inverse of IsPrivate.
                line.SetPrivacy(command.IsPrivate, command.RequiresApproval, !command.IsPrivate);
            }

            // Add to database
            await _context.Lines.AddAsync(line, cancellationToken);

            // Create owner membership
            var ownerMembership = LineMembership.Create(
                line.Id,
                command.UserId,
                "Owner");

            // line.Id is read after AddAsync and before saving, so the membership is tied to
            // whatever Id the entity holds at this point.
            await _context.LineMemberships.AddAsync(ownerMembership, cancellationToken);

            // Increment member count
            line.IncrementMemberCount();

            // Line, owner membership and the incremented count are written in one call, so none is
            // saved without the others.
            await _context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation(
                "Line created successfully. LineId: {LineId}, Name: {Name}, OwnerId: {OwnerId}",
                line.Id, line.Name, command.UserId);

            return new CreateLineResult
            {
                Success = true,
                LineId = line.Id,
                PublicId = line.PublicId,
                Slug = line.Slug
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error creating Line. UserId: {UserId}, Name: {Name}",
                command.UserId, command.Name);

            return new CreateLineResult
            {
                Success = false,
                ErrorMessage = "An error occurred while creating the Line. Please try again."
            };
        }
    }

    /// <summary>
    /// Example: "Hello  World!" becomes "hello--world!", then "hello--world" once symbols are
    /// filtered, then "hello-world". A name made only of symbols yields an empty slug, and
    /// non-ASCII letters are kept.
    /// </summary>
    private static string GenerateSlug(string name)
    {
        var slug = name.ToLowerInvariant().Replace(" ", "-").Replace("&", "and");
        slug = new string(slug.Where(c => char.IsLetterOrDigit(c) || c == '-').ToArray());
        while (slug.Contains("--"))
            slug = slug.Replace("--", "-");
        return slug.Trim('-');
    }
}
