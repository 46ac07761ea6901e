/*
 * Records one administrative action taken on a user, with optional before and after values,
 * request origin and reason. Create is the only way to build an entry. Every setter is private and
 * no method changes them, so an entry keeps the values it was created with.
 */
using NorraTia.Domain.Identity;
using NorraTia.SharedKernel;
using System;

namespace NorraTia.Domain.Entities
{
    public class AdminAuditLog : BaseEntity
    {
        public Guid TargetUserId { get; private set; }
        public Guid AdminId { get; private set; }
        public string ActionType { get; private set; } = string.Empty;
        public string Description { get; private set; } = string.Empty;
        public string? OldValue { get; private set; }
        public string? NewValue { get; private set; }
        public string? IpAddress { get; private set; }
        public string? UserAgent { get; private set; }
        public string? Reason { get; private set; }
        public bool IsAutomatic { get; private set; }
        public virtual ApplicationUser TargetUser { get; private set; } = null!;
        public virtual ApplicationUser Admin { get; private set; } = null!;

        private AdminAuditLog() { }

        public static AdminAuditLog Create(
            Guid targetUserId,
            Guid adminId,
            string actionType,
            string description,
            string? oldValue = null,
            string? newValue = null,
            string? ipAddress = null,
            string? userAgent = null,
            string? reason = null,
            bool isAutomatic = false)
        {
            // No argument is checked, so empty IDs or blank action types are stored as given.
            // CreatedAt and UpdatedAt both take the current UTC time, read separately.
            return new AdminAuditLog
            {
                TargetUserId = targetUserId,
                AdminId = adminId,
                ActionType = actionType,
                Description = description,
                OldValue = oldValue,
                NewValue = newValue,
                IpAddress = ipAddress,
                UserAgent = userAgent,
                Reason = reason,
                IsAutomatic = isAutomatic,
                CreatedAt = DateTime.UtcNow,
                UpdatedAt = DateTime.UtcNow
            };
        }
    }
}
