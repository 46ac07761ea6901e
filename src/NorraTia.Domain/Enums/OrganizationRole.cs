/*
 * Lists the roles a member can hold in an organization.
 */
namespace NorraTia.Domain.Enums;

public enum OrganizationRole
{
    /// <summary>
    /// Owner is 0, so an unset role reads as Owner, not None.
    /// </summary>
    Owner = 0,
    Admin = 1,
    Clerk = 2,
    Member = 3,
    Viewer = 4,
    None = 5,
    Manager = 6,
    Driver = 7,
    Editor = 8,
    RailroadAdmin = 9,
    RailroadOwner = 10,
    Moderator = 11,
    Staff = 12,
    Inspector = 13,
    Buyer = 14
}
