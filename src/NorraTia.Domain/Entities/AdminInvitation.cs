/*
 * Tracks an email invitation tied to a subscription plan through its life. Create issues a random
 * token and an expiry, MarkEmailSent and RecordView log delivery and views, and Accept or Revoke
 * end the invitation. Accepted and revoked are final states: Accept, Revoke and ExtendExpiration
 * each refuse to act on them. IsValid and GetStatus derive the current state from the same flags
 * plus the clock.
 */
using NorraTia.SharedKernel;
using System;
using System.Security.Cryptography;

namespace NorraTia.Domain.Entities
{
    public class AdminInvitation : BaseEntity
    {
        public string Email { get; private set; } = string.Empty;
        public Guid SubscriptionPlanId { get; private set; }
        public string? PersonalMessage { get; private set; }
        public string? Source { get; private set; }

        public Guid InvitedBy { get; private set; }
        public string InvitedByName { get; private set; } = string.Empty;
        public string Token { get; private set; } = string.Empty;
        public DateTime ExpiresAt { get; private set; }

        public bool EmailSent { get; private set; }
        public DateTime? EmailSentAt { get; private set; }

        public bool IsAccepted { get; private set; }
        public DateTime? AcceptedAt { get; private set; }
        public Guid? AcceptedByUserId { get; private set; }

        public bool IsRevoked { get; private set; }
        public DateTime? RevokedAt { get; private set; }
        public Guid? RevokedBy { get; private set; }

        public int ViewCount { get; private set; }
        public DateTime? LastViewedAt { get; private set; }
        public virtual SubscriptionPlan SubscriptionPlan { get; private set; } = null!;
        private AdminInvitation() { }


        public static AdminInvitation Create(string email, Guid subscriptionPlanId,Guid invitedBy,string invitedByName, string? personalMessage = null,string? source = null, int expirationDays = 30)
        {
            if (string.IsNullOrWhiteSpace(email))
                throw new ArgumentException("Email is required", nameof(email));

            // Fills 32 bytes from a cryptographic random generator, and their Base64 form is 44
            // characters with the last one padding.
            var tokenBytes = new byte[32];
            using (var rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(tokenBytes);
            }
            // Stripping "+", "/" and "=" leaves only letters and digits, and the first 32 of those
            // become the token.
            var token = Convert.ToBase64String(tokenBytes)
                .Replace("+", "")
                .Replace("/", "")
                .Replace("=", "")
                .Substring(0, 32);

            return new AdminInvitation
            {
                Email = email.ToLowerInvariant().Trim(),
                SubscriptionPlanId = subscriptionPlanId,
                InvitedBy = invitedBy,
                InvitedByName = invitedByName,
                PersonalMessage = personalMessage,
                Source = source,
                Token = token,
                ExpiresAt = DateTime.UtcNow.AddDays(expirationDays),
                EmailSent = false,
                IsAccepted = false,
                IsRevoked = false,
                ViewCount = 0,
                CreatedAt = DateTime.UtcNow
            };
        }

        public void MarkEmailSent()
        {
            EmailSent = true;
            EmailSentAt = DateTime.UtcNow;
            UpdatedAt = DateTime.UtcNow;
        }

        public void RecordView()
        {
            ViewCount++;
            LastViewedAt = DateTime.UtcNow;
            UpdatedAt = DateTime.UtcNow;
        }

        public void Accept(Guid userId)
        {
            if (IsAccepted)
                throw new InvalidOperationException("Invitation has already been accepted");

            if (IsRevoked)
                throw new InvalidOperationException("Invitation has been revoked");

            // The check is strict, so accepting exactly at ExpiresAt still succeeds, which matches
            // the inclusive check in IsValid.
            if (DateTime.UtcNow > ExpiresAt)
                throw new InvalidOperationException("Invitation has expired");

            IsAccepted = true;
            AcceptedAt = DateTime.UtcNow;
            AcceptedByUserId = userId;
            UpdatedAt = DateTime.UtcNow;
        }

        public void Revoke(Guid revokedBy)
        {
            if (IsAccepted)
                throw new InvalidOperationException("Cannot revoke an accepted invitation");

            if (IsRevoked)
                throw new InvalidOperationException("Invitation has already been revoked");

            IsRevoked = true;
            RevokedAt = DateTime.UtcNow;
            RevokedBy = revokedBy;
            UpdatedAt = DateTime.UtcNow;
        }

        public void ExtendExpiration(int additionalDays)
        {
            if (IsAccepted)
                throw new InvalidOperationException("Cannot extend an accepted invitation");

            if (IsRevoked)
                throw new InvalidOperationException("Cannot extend a revoked invitation");

            // The new expiry counts from now, not from the old ExpiresAt. Extending by 7 days
            // gives now plus 7 days even if the old expiry was later, and an invitation that had
            // already expired becomes valid again.
            ExpiresAt = DateTime.UtcNow.AddDays(additionalDays);
            UpdatedAt = DateTime.UtcNow;
        }

        public bool IsValid()
        {
            return !IsAccepted && !IsRevoked && DateTime.UtcNow <= ExpiresAt;
        }

        public string GetStatus()
        {
            // The checks run in priority order. An accepted invitation reads "Accepted" even after
            // its expiry, and an expired one that was never sent reads "Expired" rather than
            // "Pending Send".
            if (IsAccepted)
                return "Accepted";
            if (IsRevoked)
                return "Revoked";
            if (DateTime.UtcNow > ExpiresAt)
                return "Expired";
            if (!EmailSent)
                return "Pending Send";
            return "Pending";
        }
    }
}
