/*
 * Reads a user's profile from the database and reports whether training onboarding is finished and
 * which training persona the user has. An empty user ID and a user with no profile give the same
 * answer, not completed with persona Unknown, so callers cannot tell the two apart. Nothing is
 * caught here, so database errors reach the caller.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Training;
using NorraTia.SharedKernel;
namespace NorraTia.Application.Queries.Training;

/// <summary>
/// Gets the training onboarding status for a user.
/// Returns whether the user has completed onboarding and their persona.
/// </summary>
public class GetTrainingOnboardingStatusQuery : IQuery<TrainingOnboardingStatusDto>
{
    /// <summary>
    /// The user ID to check.
    /// </summary>
    public Guid UserId { get; set; }
}

public class GetTrainingOnboardingStatusQueryHandler
    : IQueryHandler<GetTrainingOnboardingStatusQuery, TrainingOnboardingStatusDto>
{
    private readonly IApplicationDbContext _context;
    private readonly ILogger<GetTrainingOnboardingStatusQueryHandler> _logger;

    public GetTrainingOnboardingStatusQueryHandler(
        IApplicationDbContext context,
        ILogger<GetTrainingOnboardingStatusQueryHandler> logger)
    {
        _context = context;
        _logger = logger;
    }

    public async Task<TrainingOnboardingStatusDto> HandleAsync(
        GetTrainingOnboardingStatusQuery query,
        CancellationToken cancellationToken = default)
    {
        // Returns before the database is touched, because no profile can match an empty ID.
        if (query.UserId == Guid.Empty)
        {
            return new TrainingOnboardingStatusDto
            {
                HasCompleted = false,
                Persona = NorraTia.Domain.Enums.TrainingPersona.Unknown
            };
        }

        // The profile is only read, so it is not tracked by the context. FirstOrDefaultAsync has
        // no ordering, so if several profiles shared a user ID, which one is read is not defined.
        var userProfile = await _context.UserProfiles
            .AsNoTracking()
            .FirstOrDefaultAsync(p => p.UserId == query.UserId, cancellationToken);

        if (userProfile == null)
        {
            return new TrainingOnboardingStatusDto
            {
                HasCompleted = false,
                Persona = NorraTia.Domain.Enums.TrainingPersona.Unknown
            };
        }

        // Completion comes from the completion timestamp being set, not from the persona. A
        // profile with a timestamp but persona still Unknown reports HasCompleted true.
        return new TrainingOnboardingStatusDto
        {
            HasCompleted = userProfile.TrainingOnboardingCompletedAt.HasValue,
            Persona = userProfile.TrainingPersona
        };
    }
}
