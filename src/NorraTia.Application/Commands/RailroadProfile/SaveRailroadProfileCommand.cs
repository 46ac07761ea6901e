/*
 * Saves the current tenant's railroad profile as an upsert. The handler loads the live profile for
 * the organization, or creates and adds one if none exists. It then overwrites every field from
 * the command and saves once. The outcome is a Result carrying the profile Id, with failures
 * returned as messages instead of thrown.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.RailroadProfile;

public class SaveRailroadProfileCommand : ICommand<Result<Guid>>
{
    // RailroadName lives on Organization; this field syncs to Organization on save
    public string RailroadName { get; set; } = string.Empty;

    // Profile fields
    public string? Tagline { get; set; }
    public string? Description { get; set; }
    public string? PrimaryScale { get; set; }
    public string? Era { get; set; }
    public string? Region { get; set; }
    public string? Prototype { get; set; }
    public string? Theme { get; set; }
    public string? LayoutSize { get; set; }
    public string? LayoutStyle { get; set; }
    public string? ConstructionStatus { get; set; }
    public string? ControlSystem { get; set; }
    public string? SpecialFeatures { get; set; }

    // Public visibility controls
    public bool IsPublic { get; set; } = false;
    /// <summary>
    /// Every field, these flags included, is passed to Update on each save, so a caller must send
    /// the full set; a flag left out arrives as false.
    /// </summary>
    public bool AcceptVisitors { get; set; } = false;
    public bool ShowInDirectory { get; set; } = false;

    // Contact / online
    public string? Website { get; set; }
    public string? YouTubeChannel { get; set; }
}

public class SaveRailroadProfileCommandHandler : ICommandHandler<SaveRailroadProfileCommand, Result<Guid>>
{
    private readonly IApplicationDbContext _context;

    public SaveRailroadProfileCommandHandler(IApplicationDbContext context)
    {
        _context = context;
    }

    public async Task<Result<Guid>> HandleAsync(SaveRailroadProfileCommand command, CancellationToken cancellationToken = default)
    {
        try
        {
            // Without a tenant this throws, and the general catch below turns it into the failure
            // "Failed to save railroad profile: No organization context".
            var organizationId = _context.CurrentTenantId
                ?? throw new InvalidOperationException("No organization context");

            // Get or create profile for this org
            var profile = await _context.RailroadProfiles
                .FirstOrDefaultAsync(p => p.OrganizationId == organizationId && p.DeletedAt == null, cancellationToken);

            if (profile == null)
            {
                // A new profile gets the name here and again from Update below. Add runs before
                // Update, so the single save inserts the row with the updated values.
                profile = NorraTia.Domain.Entities.RailroadProfile.Create(organizationId, command.RailroadName);
                await _context.RailroadProfiles.AddAsync(profile, cancellationToken);
            }

            // Update all fields (also syncs RailroadName to Organization via Update())
            profile.Update(
                railroadName: command.RailroadName,
                tagline: command.Tagline,
                description: command.Description,
                primaryScale: command.PrimaryScale,
                era: command.Era,
                region: command.Region,
                prototype: command.Prototype,
                theme: command.Theme,
                layoutSize: command.LayoutSize,
                layoutStyle: command.LayoutStyle,
                constructionStatus: command.ConstructionStatus,
                controlSystem: command.ControlSystem,
                specialFeatures: command.SpecialFeatures,
                isPublic: command.IsPublic,
                acceptVisitors: command.AcceptVisitors,
                showInDirectory: command.ShowInDirectory,
                website: command.Website,
                youTubeChannel: command.YouTubeChannel);

            await _context.SaveChangesAsync(cancellationToken);

            // The Id is read after saving, so it is the stored profile's Id in both the existing
            // and the new case.
            return Result<Guid>.Success(profile.Id);
        }
        catch (ArgumentException ex)
        {
            // Argument errors are returned with their own message, while any other exception gets
            // the "Failed to save railroad profile: " prefix. This catch must stay before the
            // general one for the compiler to accept it.
            return Result<Guid>.Failure(ex.Message);
        }
        catch (Exception ex)
        {
            return Result<Guid>.Failure("Failed to save railroad profile: " + ex.Message);
        }
    }
}
