/*
 * Sends three reputation changes for one player through one handler and checks the running score
 * and the final tier. The context's tenant and the fake user's OrganizationId are the same
 * organization.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging.Abstractions;
using NorraTia.Application.Features.Moderation.Commands;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities.Moderation;
using NorraTia.Infrastructure.Data;
using static NorraTia.Tests.Application.ScheduledJobTests;
using ChangeType = NorraTia.Application.Features.Moderation.Commands.UpdateReputationCommand.ReputationChangeType;

namespace NorraTia.Tests.Application;

/// <summary>
/// Changing a player's reputation through UpdateReputationCommandHandler on the device-side TenantDbContext (EF InMemory).
/// </summary>
public class UpdateReputationCommandTests
{
    [Fact]
    public async Task Manual_negative_and_positive_points_move_the_score_and_the_tier()
    {
        var (org, player) = (Guid.NewGuid(), Guid.NewGuid());
        using var context = new TenantDbContext(InMemoryTenantContexts.NewDatabase());
        context.SetTenantId(org);
        var handler = new UpdateReputationCommandHandler(context,
            Fake<ICurrentUserService>.With((method, _) => method.Name == "get_OrganizationId" ? org : null), NullLogger<UpdateReputationCommandHandler>.Instance);
        // Each call asserts success and then reads the player's only reputation row, which the
        // first change creates.
        async Task<decimal> Apply(ChangeType type, int points)
        {
            Assert.True((await handler.HandleAsync(new UpdateReputationCommand { UserId = player, ChangeType = type, Points = points }, default)).IsSuccess);
            return (await context.PlayerReputations.SingleAsync()).ReputationScore;
        }

        Assert.Equal(70m, await Apply(ChangeType.ManualAdjustment, -30));
        // The score chains from one change to the next: 70 − 35 = 35, then 35 + 10 = 45, which the
        // last assert places in the Fair tier.
        Assert.Equal(35m, await Apply(ChangeType.NegativeContribution, -35));
        Assert.Equal(45m, await Apply(ChangeType.PositiveContribution, 10));
        Assert.Equal(ReputationTier.Fair, (await context.PlayerReputations.SingleAsync()).ReputationTier);
    }
}
