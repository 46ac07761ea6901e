/*
 * Carries an organization id and a required LoanPolicy; handling it yields a Result wrapping a
 * Guid.
 */
using NorraTia.Application.Common;
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Organizations;

public class UpdateLoanPolicyCommand : ICommand<Result<Guid>>
{
    public Guid OrganizationId { get; set; }
    public required LoanPolicy Policy { get; set; }
}
