/*
 * Invitation outcome codes, implicitly numbered from 0, so the default value is Success.
 */
namespace NorraTia.Application.Commands.Organizations;

public enum InvitationStatus
{
    Success,
    NotFound,
    Expired,
    AlreadyAccepted,
    AlreadyDeclined,
    Revoked,
    AlreadyMember,
    InvalidUser,
    Error
}
