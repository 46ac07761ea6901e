/*
 * Records a moderation sanction against a user, from a warning up to a network ban, together with
 * its duration, restrictions, appeal state and revocation state. Create treats a missing end date
 * as permanent and derives the scope from the ban type. IsCurrentlyActive then decides from the
 * active and revoked flags, permanence and the end date. Appeal, UpdateAppealStatus, Revoke,
 * Extend and MakePermanent change that state, and an approved appeal revokes the ban. Every
 * property is publicly settable, so these rules hold only when callers go through the methods.
 */
namespace NorraTia.Domain.Entities
{
    using NorraTia.Domain.Enums;
    using NorraTia.Domain.Identity;
    using NorraTia.SharedKernel;

    public class UserBan : BaseEntity, ITenantEntity
    {
        public Guid OrganizationId { get; set; }
        public virtual Organization Organization { get; set; } = null!;

        public Guid UserId { get; set; }
        public virtual ApplicationUser User { get; set; } = null!;

        public string Reason { get; set; } = string.Empty;
        public BanType BanType { get; set; }
        public BanScope Scope { get; set; }
        public string? Details { get; set; }

        public DateTime StartDate { get; set; }
        public DateTime? EndDate { get; set; }
        public bool IsPermanent { get; set; }

        public Guid IssuedBy { get; set; }
        public virtual ApplicationUser IssuedByUser { get; set; } = null!;
        public DateTime IssuedAt { get; set; }

        public Guid? RelatedReportId { get; set; }
        public virtual ContentReport? RelatedReport { get; set; }

        public string? RelatedContentIds { get; set; }
        public string? RestrictedFeatures { get; set; }

        /// <summary>
        /// By default a new ban allows reading and denies commenting, posting, messaging, buying
        /// and selling. Create does not adjust these flags by ban type, so even a Warning starts
        /// with these defaults.
        /// </summary>
        public bool IsActive { get; set; } = true;
        public bool CanRead { get; set; } = true;
        public bool CanComment { get; set; }
        public bool CanPost { get; set; }
        public bool CanMessage { get; set; }
        public bool CanPurchase { get; set; }
        public bool CanSell { get; set; }

        public bool IsAppealable { get; set; } = true;
        public bool HasAppealed { get; set; }
        public DateTime? AppealDate { get; set; }
        public string? AppealReason { get; set; }
        public AppealStatus? AppealStatus { get; set; }

        public bool IsRevoked { get; set; }
        public DateTime? RevokedAt { get; set; }
        public Guid? RevokedBy { get; set; }
        public virtual ApplicationUser? RevokedByUser { get; set; }
        public string? RevocationReason { get; set; }

        public bool BlockNewAccounts { get; set; } = true;
        public string? BannedIpAddresses { get; set; }
        public string? BannedDeviceIds { get; set; }

        public int ViolationCount { get; set; } = 1;
        public string? PreviousBanIds { get; set; }
        public string? Metadata { get; set; }

        /// <summary>
        /// OrganizationId is not set here and keeps its default unless the caller assigns it.
        /// </summary>
        public static UserBan Create(Guid userId, Guid issuedBy, BanType banType, string reason, DateTime? endDate = null)
        {
            // A null endDate makes the ban permanent. An end date seven days ahead gives
            // IsPermanent false, even when banType is PermanentBan.
            return new UserBan
            {
                Id = SequentialGuid.NewGuid(),
                UserId = userId,
                IssuedBy = issuedBy,
                BanType = banType,
                Reason = reason,
                StartDate = DateTime.UtcNow,
                EndDate = endDate,
                IsPermanent = endDate == null,
                IssuedAt = DateTime.UtcNow,
                Scope = DetermineScope(banType),
                CreatedAt = DateTime.UtcNow
            };
        }

        private static BanScope DetermineScope(BanType banType)
        {
            // Any ban type not listed falls back to account scope.
            return banType switch
            {
                BanType.Warning => BanScope.None,
                BanType.FeatureRestriction => BanScope.Feature,
                BanType.ContentRestriction => BanScope.Content,
                BanType.CommunicationBan => BanScope.Communication,
                BanType.MarketplaceBan => BanScope.Marketplace,
                BanType.TemporarySuspension => BanScope.Account,
                BanType.PermanentBan => BanScope.Platform,
                BanType.IpBan => BanScope.Network,
                _ => BanScope.Account
            };
        }

        public bool IsCurrentlyActive()
        {
            if (!IsActive || IsRevoked) return false;

            if (IsPermanent) return true;

            if (EndDate.HasValue)
                return EndDate.Value > DateTime.UtcNow;

            // A non-permanent ban without an end date counts as inactive.
            return false;
        }

        public void Revoke(Guid revokedByUserId, string reason)
        {
            IsRevoked = true;
            RevokedAt = DateTime.UtcNow;
            RevokedBy = revokedByUserId;
            RevocationReason = reason;
            IsActive = false;
            UpdatedAt = DateTime.UtcNow;
        }

        public void Appeal(string reason)
        {
            // Appeals on a non-appealable ban are ignored without error; a repeated appeal
            // overwrites the earlier date and reason.
            if (!IsAppealable) return;

            HasAppealed = true;
            AppealDate = DateTime.UtcNow;
            AppealReason = reason;
            AppealStatus = Enums.AppealStatus.Pending;
            UpdatedAt = DateTime.UtcNow;
        }

        public void UpdateAppealStatus(AppealStatus status)
        {
            AppealStatus = status;

            if (status == Enums.AppealStatus.Approved)
            {
                // Revokes with Guid.Empty as the revoker, because no approving user is passed in.
                Revoke(Guid.Empty, "Appeal approved");
            }

            UpdatedAt = DateTime.UtcNow;
        }

        public void Extend(TimeSpan extension)
        {
            // Permanent bans are never extended. With an end date, the extension is added to it:
            // an end date tomorrow plus seven days ends in eight days. Without one, the extension
            // counts from now, and a negative TimeSpan shortens the ban.
            if (IsPermanent) return;

            if (EndDate.HasValue)
            {
                EndDate = EndDate.Value.Add(extension);
            }
            else
            {
                EndDate = DateTime.UtcNow.Add(extension);
            }

            UpdatedAt = DateTime.UtcNow;
        }

        public void MakePermanent()
        {
            // Revocation is not checked, so a revoked ban made permanent still reports inactive
            // from IsCurrentlyActive.
            IsPermanent = true;
            EndDate = null;
            UpdatedAt = DateTime.UtcNow;
        }
    }
}
