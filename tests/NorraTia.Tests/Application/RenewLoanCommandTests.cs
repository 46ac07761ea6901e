/*
 * Checks who may renew an active loan through RenewLoanCommandHandler: the borrower and a club
 * admin succeed, a plain member is refused, and the stored renewal count ends at 2. The club's
 * policy allows up to five renewals, so the limit is not what stops the third attempt.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging.Abstractions;
using NorraTia.Application.Commands.Loans;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.Domain.Identity;
using NorraTia.Infrastructure.Data;

namespace NorraTia.Tests.Application;

/// <summary>
/// Renewing an equipment loan through RenewLoanCommandHandler on the device-side TenantDbContext (EF InMemory).
/// </summary>
public class RenewLoanCommandTests
{
    [Fact]
    public async Task The_borrower_or_a_club_admin_renews_a_loan_but_another_member_may_not()
    {
        var (borrower, admin, member) = (Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid());
        var club = Organization.Create("Cedar Valley", OrganizationType.Club, "club@example.test");
        using var context = new TenantDbContext(InMemoryTenantContexts.NewDatabase());
        context.SetTenantId(club.Id);
        var boxcar = RollingStock.Create(club.Id, "GN", "Great Northern", RollingStockType.FreightCar, "HO");
        var loan = new EquipmentLoan
        {
            OrganizationId = club.Id, RollingStockId = boxcar.Id, BorrowerId = borrower,
            CheckoutDate = DateTime.UtcNow, DueDate = DateTime.UtcNow.AddDays(7), Status = LoanStatus.Active,
        };
        // Neither the admin nor the member has a user row; only their memberships give them a role
        // in the club.
        context.AddRange(club, boxcar, new ApplicationUser { Id = borrower, UserName = "ann@example.org" }, loan, LoanPolicy.Create(club.Id, maxRenewals: 5),
            OrganizationMembership.Create(admin, club.Id, OrganizationRole.Admin), OrganizationMembership.Create(member, club.Id, OrganizationRole.Member));
        await context.SaveChangesAsync();
        // The borrower has no e-mail address, so no confirmation is sent.
        var handler = new RenewLoanCommandHandler(context, null!, NullLogger<RenewLoanCommandHandler>.Instance);
        async Task<bool> RenewAs(Guid user)
        {
            // Each attempt switches the context's user id, and all three attempts run in turn on
            // the same context and loan.
            context.SetUserId(user);
            return (await handler.HandleAsync(new RenewLoanCommand { LoanId = loan.Id, AdditionalDays = 7 }, default)).IsSuccess;
        }

        Assert.True(await RenewAs(borrower));
        Assert.True(await RenewAs(admin));
        Assert.False(await RenewAs(member));
        // Two successes and one refusal leave RenewalCount at 2, so the refused call must not
        // count as a renewal.
        Assert.Equal(2, (await context.EquipmentLoans.SingleAsync()).RenewalCount);
    }
}
