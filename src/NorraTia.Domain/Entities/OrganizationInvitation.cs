/*
 * Models a staff invitation with a random token, an expiry, and the optional plan role and
 * metadata. Create generates the token, serializes any metadata to JSON and sets the expiry, and
 * GetMetadata reads that JSON back. Accept, Decline and Revoke each check the current flags before
 * recording their outcome with a timestamp, and IsValid reports whether the invitation is still
 * open.
 */
using System;
using System.Text.Json;
using System.Collections.Generic;
using NorraTia.SharedKernel;
using NorraTia.Domain.Enums;
using System.Security.Cryptography;

namespace NorraTia.Domain.Entities
{
    /// <summary>
    /// Organization invitation for B2B teams (staff invites with plan roles)
    /// Different from member invitations (friends, clubs, users)
    /// </summary>
    public class OrganizationInvitation : BaseEntity, ITenantEntity
    {
        public Guid OrganizationId { get; set; }
        public string Email { get; private set; } = string.Empty;
        /// <summary>
        /// Set only by Create, from 32 random bytes, and never regenerated.
        /// </summary>
        public string Token { get; private set; } = string.Empty;
        public virtual Organization Organization { get; private set; } = null!;
        public OrganizationRole Role { get; private set; }
        public string? PlanRole { get; private set; }
        public string? Message { get; private set; }
        /// <summary>
        /// Holds the metadata as a JSON string, or null when no entries were supplied.
        /// </summary>
        public string? Metadata { get; private set; }
        public Guid InvitedBy { get; private set; }
        public DateTime ExpiresAt { get; private set; }
        public bool IsAccepted { get; private set; } = false;
        public DateTime? AcceptedAt { get; private set; }
        public bool IsDeclined { get; private set; } = false;
        public DateTime? DeclinedAt { get; private set; }
        public bool IsRevoked { get; private set; } = false;
        public DateTime? RevokedAt { get; private set; }
        public Guid? RevokedBy { get; private set; }
        
        // Required by EF Core
        private OrganizationInvitation() { }
        
        /// <summary>
        /// Only the email is checked. An expirationDays of 0 sets ExpiresAt to the creation moment,
        /// and a negative value creates an invitation that has already expired.
        /// </summary>
        public static OrganizationInvitation Create(
            Guid organizationId,
            string email,
            OrganizationRole role,
            Guid invitedBy,
            string? message = null,
            int expirationDays = 7,
            string? planRole = null,
            Dictionary<string, object>? metadata = null)
        {
            if (string.IsNullOrWhiteSpace(email))
                throw new ArgumentException("Email is required", nameof(email));
            
            // The bytes come from the cryptographic random number generator, not from
            // System.Random.
            var bytes = new byte[32];
            using (var rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(bytes);
            }
            // The 32 bytes encode to 44 Base64 characters ending in one "=". Removing "+", "/" and
            // "=" leaves only letters and digits, and the first 32 of those become the token.
            var token = Convert.ToBase64String(bytes)
                .Replace("+", "")
                .Replace("/", "")
                .Replace("=", "")
                .Substring(0, 32);
            
            // Serialize metadata to JSON string
            string? metadataJson = null;
            // An empty dictionary is stored as null, the same as no dictionary, so GetMetadata
            // returns null in both cases.
            if (metadata != null && metadata.Count > 0)
            {
                metadataJson = JsonSerializer.Serialize(metadata);
            }
            
            // The email is stored lowercased, and the three outcome flags start false.
            return new OrganizationInvitation
            {
                OrganizationId = organizationId,
                Email = email.ToLowerInvariant(),
                Role = role,
                PlanRole = planRole,
                InvitedBy = invitedBy,
                Message = message,
                Metadata = metadataJson,
                Token = token,
                ExpiresAt = DateTime.UtcNow.AddDays(expirationDays),
                IsAccepted = false,
                IsDeclined = false,
                IsRevoked = false,
                CreatedAt = DateTime.UtcNow
            };
        }
        
        /// <summary>
        /// Get metadata as dictionary if stored as JSON
        /// </summary>
        public Dictionary<string, object>? GetMetadata()
        {
            if (string.IsNullOrEmpty(Metadata))
                return null;
            
            try
            {
                // With System.Text.Json, the values come back as JsonElement instances rather than
                // their original types.
                return JsonSerializer.Deserialize<Dictionary<string, object>>(Metadata);
            }
            catch
            {
                // Malformed JSON is reported as null, the same as absent metadata.
                return null;
            }
        }
        
        public void Accept()
        {
            // The checks run in this order, so an invitation that is both accepted and expired
            // reports "already been accepted".
            if (IsAccepted)
                throw new InvalidOperationException("Invitation has already been accepted");
            
            if (IsDeclined)
                throw new InvalidOperationException("Invitation has been declined");
            
            if (IsRevoked)
                throw new InvalidOperationException("Invitation has been revoked");
            
            // Uses a strict comparison, so the invitation can still be accepted at exactly
            // ExpiresAt, in line with the <= test in IsValid.
            if (DateTime.UtcNow > ExpiresAt)
                throw new InvalidOperationException("Invitation has expired");
            
            IsAccepted = true;
            AcceptedAt = DateTime.UtcNow;
            UpdatedAt = DateTime.UtcNow;
        }
        
        public void Decline()
        {
            // Neither revocation nor expiry is checked, so a revoked or expired invitation can
            // still be declined.
            if (IsAccepted)
                throw new InvalidOperationException("Invitation has already been accepted");
            
            if (IsDeclined)
                throw new InvalidOperationException("Invitation has already been declined");
            
            IsDeclined = true;
            DeclinedAt = DateTime.UtcNow;
            UpdatedAt = DateTime.UtcNow;
        }
        
        public void Revoke(Guid revokedBy)
        {
            // Neither a decline nor expiry is checked, so an invitation can end up both declined
            // and revoked.
            if (IsAccepted)
                throw new InvalidOperationException("Cannot revoke an accepted invitation");

            if (IsRevoked)
                throw new InvalidOperationException("Invitation has already been revoked");

            IsRevoked = true;
            RevokedAt = DateTime.UtcNow;
            RevokedBy = revokedBy;
            UpdatedAt = DateTime.UtcNow;
        }

        public bool IsValid()
        {
            // True only while no outcome has been recorded and the current UTC time has not passed
            // ExpiresAt.
            return !IsAccepted && !IsDeclined && !IsRevoked && DateTime.UtcNow <= ExpiresAt;
        }
    }
}
