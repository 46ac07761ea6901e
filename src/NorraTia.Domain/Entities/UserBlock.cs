/*
 * Records that one user has blocked another within an organization. Create refuses self-blocks and
 * leaves BlockType at its default of Full. Any other block type can only be set through the public
 * setter.
 */
namespace NorraTia.Domain.Entities
{
    using NorraTia.Domain.Identity;
    using NorraTia.SharedKernel;

    public class UserBlock : BaseEntity, ITenantEntity
    {
        public Guid OrganizationId { get; set; }
        public Guid BlockerUserId { get; set; }
        public ApplicationUser BlockerUser { get; set; } = null!;
        public Guid BlockedUserId { get; set; }
        public ApplicationUser BlockedUser { get; set; } = null!;
        public string BlockType { get; set; } = "Full";
        public string? Reason { get; set; }

        public static UserBlock Create(Guid blockerUserId, Guid blockedUserId, Guid organizationId, string? reason = null)
        {
            // Compares only the two ids; a block duplicating an existing one is not detected here,
            // and organizationId is not checked.
            if (blockerUserId == blockedUserId)
                throw new InvalidOperationException("A user cannot block themselves");

            return new UserBlock
            {
                BlockerUserId = blockerUserId,
                BlockedUserId = blockedUserId,
                OrganizationId = organizationId,
                Reason = reason,
                CreatedAt = DateTime.UtcNow
            };
        }
    }
}
