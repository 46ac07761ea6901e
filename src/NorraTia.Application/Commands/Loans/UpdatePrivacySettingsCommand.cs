/*
 * Defines the command that carries an organization's four privacy and guest-checkout switches and
 * is answered with a Result<bool>.
 */
using NorraTia.Domain.Entities;
using NorraTia.Application.Common;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Loans;

public class UpdatePrivacySettingsCommand : ICommand<Result<bool>>
{
    public Guid OrganizationId { get; set; }
    public bool IsProfilePublic { get; set; }
    public bool ShowMemberList { get; set; }
    public bool ShowInventory { get; set; }
    public bool AllowGuestCheckouts { get; set; }
}
