/*
 * Models one user's membership in one organization: the role, the status, the billing and
 * item-access flags, and optional family, union, civic, staff and volunteer fields. Instances come
 * only from Create or CreateHomeOrganizationMembership, because every setter is private. Later
 * changes go through the instance methods, and most of them also stamp UpdatedAt; some queue a
 * domain event through AddDomainEvent, inherited from BaseEntity. Home-organization memberships
 * cannot be ended or lose billing access, and CanLeave reports the same rule. Permission checks
 * combine a fixed list per role from GetRolePermissions with the per-member CustomPermissions
 * list. The event classes at the end carry the membership reference, change details and their own
 * UTC timestamp.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using NorraTia.SharedKernel;
using NorraTia.Domain.Enums;
using NorraTia.Domain.Identity;

namespace NorraTia.Domain.Entities
{
    public class OrganizationMembership : BaseEntity
    {
        // ========== Domain Properties (Strongly-Typed Foreign Keys) ==========

        public Guid UserId { get; private set; }
        public Guid OrganizationId { get; private set; }
        public OrganizationRole Role { get; private set; }
        /// <summary>
        /// Only Suspend, Activate and EndMembership change Status, and Removed is terminal for the
        /// first two because both throw on it.
        /// </summary>
        public MemberStatus Status { get; private set; } = MemberStatus.Active;
        public string? PlanRole { get; private set; }
        /// <summary>
        /// All three permission methods compare entries case-insensitively, so the list never gains
        /// two entries that differ only in casing, and the stored casing is whatever was added
        /// first.
        /// </summary>
        public List<string> CustomPermissions { get; private set; } = new();
        public bool IsPrimary { get; private set; }
        public bool IsHomeOrganization { get; private set; }
        public bool CanManageBilling { get; private set; }
        /// <summary>
        /// CanViewFinancials and CanDeleteItems start true and change only through
        /// ConfigureFamilyMember.
        /// </summary>
        public bool CanViewFinancials { get; private set; } = true;
        public bool CanDeleteItems { get; private set; } = true;
        public bool NotificationsEnabled { get; private set; } = true;
        /// <summary>
        /// JoinedAt is written once in Create, and no method here changes it afterwards.
        /// </summary>
        public DateTime JoinedAt { get; private set; }
        /// <summary>
        /// InvitedAt and InvitedById are set together in Create, and only when an inviter id is
        /// passed.
        /// </summary>
        public DateTime? InvitedAt { get; private set; }
        public Guid? InvitedById { get; private set; }
        public bool ReceivesBillingAlerts { get; private set; }
        public DateTime? EndedAt { get; private set; }
        /// <summary>
        /// EndReason is shared: Suspend writes the suspension reason, Activate clears it, and
        /// EndMembership overwrites it with the leaving reason.
        /// </summary>
        public string? EndReason { get; private set; }
        public string? Title { get; private set; }
        public string? Department { get; private set; }
        public string? Notes { get; private set; }

        // Consumer plan extensions
        public bool ParentalControlsEnabled { get; private set; }         // Family member parental controls
        public string? OfficerTitle { get; private set; }                   // Union officer position
        public string? DuesStatus { get; private set; }                     // Union dues payment status
        public DateTime? DuesPaidThrough { get; private set; }              // Union dues paid through date
        /// <summary>
        /// IsPaidUp starts true and changes only through SetPaidStatus.
        /// </summary>
        public bool IsPaidUp { get; private set; } = true;                  // Civic membership dues paid
        public string? MembershipTier { get; private set; }                 // Civic membership tier level
        /// <summary>
        /// PostCount and CommentCount only ever increase here, each by one per Increment call.
        /// </summary>
        public int PostCount { get; private set; }                          // Civic forum post count
        public int CommentCount { get; private set; }                       // Civic forum comment count
        public string? AdminNotes { get; private set; }                     // Admin notes on member

        // Staff/Volunteer extensions
        public string? EmployeeId { get; private set; }
        public DateTime? HireDate { get; private set; }
        public Guid? SupervisorId { get; private set; }
        public Guid? DepartmentId { get; private set; }
        public bool IsVolunteer { get; private set; }
        public string? VolunteerStatus { get; private set; }
        public DateTime? VolunteerStartDate { get; private set; }
        /// <summary>
        /// RegisterAsVolunteer resets TotalVolunteerHours to zero, and AddVolunteerHours only adds
        /// positive amounts after that.
        /// </summary>
        public decimal TotalVolunteerHours { get; private set; }
        public string? BackgroundCheckStatus { get; private set; }
        public DateTime? BackgroundCheckDate { get; private set; }
        /// <summary>
        /// A null AccessExpiresAt means access never expires, which IsAccessExpired treats as not
        /// expired.
        /// </summary>
        public DateTime? AccessExpiresAt { get; private set; }
        /// <summary>
        /// LastActivityAt is the one field whose setter, RecordActivity, leaves UpdatedAt
        /// untouched.
        /// </summary>
        public DateTime? LastActivityAt { get; private set; }

        /// <summary>
        /// Supervisor is typed as another membership, while ConfigureStaffMember writes only the
        /// SupervisorId value.
        /// </summary>
        public virtual OrganizationMembership? Supervisor { get; private set; }

        // Navigation properties - REAL relationships
        public virtual NorraTia.Domain.Identity.ApplicationUser User { get; private set; } = null!;
        /// <summary>
        /// Create sets only the id fields, so these navigation properties stay at their
        /// null-forgiving default until something outside this class fills them.
        /// </summary>
        public virtual Organization Organization { get; private set; } = null!;
        public virtual NorraTia.Domain.Identity.ApplicationUser? InvitedBy { get; private set; }



        // JSON constructor for EF Core
        [JsonConstructor]
        private OrganizationMembership() : base() { }

        // Factory method following DDD principles
        public static OrganizationMembership Create(
            Guid userId,
            Guid organizationId,
            OrganizationRole role,
            bool isPrimary = false,
            bool isHomeOrganization = false,
            bool canManageBilling = false,
            Guid? invitedById = null)
        {
            // Each timestamp comes from its own DateTime.UtcNow call, so JoinedAt, InvitedAt and
            // CreatedAt can differ by a few ticks. The role is not validated.
            var membership = new OrganizationMembership
            {
                UserId = userId,
                OrganizationId = organizationId,
                Role = role,
                IsPrimary = isPrimary,
                IsHomeOrganization = isHomeOrganization,
                CanManageBilling = canManageBilling,
                JoinedAt = DateTime.UtcNow,
                InvitedAt = invitedById.HasValue ? DateTime.UtcNow : null,
                InvitedById = invitedById,
                CreatedAt = DateTime.UtcNow
            };

            // The event is queued only after every field is set, and it holds this same instance.
            membership.AddDomainEvent(new UserJoinedOrganizationEvent(membership));

            return membership;
        }

        /// <summary>
        /// No inviter is passed, so InvitedAt and InvitedById stay null for home memberships.
        /// </summary>
        public static OrganizationMembership CreateHomeOrganizationMembership(
            Guid userId,
            Guid organizationId)
        {
            // Create as owner with special privileges
            return Create(
                userId,
                organizationId,
                OrganizationRole.Owner,
                isPrimary: true,
                isHomeOrganization: true,
                canManageBilling: true
            );
        }

        // Domain methods - this is where the magic happens
        public void UpdateRole(OrganizationRole newRole)
        {
            // The old role is captured before it is overwritten so the event can carry both
            // values. The event is raised even when newRole equals the current role.
            var oldRole = Role;
            Role = newRole;
            UpdatedAt = DateTime.UtcNow;

            AddDomainEvent(new UserRoleChangedEvent(this, oldRole, newRole));
        }

        /// <summary>
        /// Only this instance changes; any other membership the same user has keeps its own
        /// IsPrimary value.
        /// </summary>
        public void SetAsPrimary()
        {
            IsPrimary = true;
            UpdatedAt = DateTime.UtcNow;
        }

        public void UnsetAsPrimary()
        {
            IsPrimary = false;
            UpdatedAt = DateTime.UtcNow;
        }

        /// <summary>
        /// Sets the home, primary and billing flags but not Role, and raises no event. No method
        /// here clears IsHomeOrganization again.
        /// </summary>
        public void DesignateAsHomeOrganization()
        {
            IsHomeOrganization = true;
            IsPrimary = true;
            CanManageBilling = true;
            UpdatedAt = DateTime.UtcNow;
        }

        /// <summary>
        /// If "inventory.read" is already present, adding "Inventory.Read" changes nothing, and
        /// UpdatedAt is left alone.
        /// </summary>
        public void AddPermission(string permission)
        {
            if (!CustomPermissions.Contains(permission, StringComparer.OrdinalIgnoreCase))
            {
                CustomPermissions.Add(permission);
                UpdatedAt = DateTime.UtcNow;
            }
        }

        public void RemovePermission(string permission)
        {
            // RemoveAll drops every case variant of the permission, and the timestamp moves only
            // if at least one entry was removed.
            if (CustomPermissions.RemoveAll(p =>
                p.Equals(permission, StringComparison.OrdinalIgnoreCase)) > 0)
            {
                UpdatedAt = DateTime.UtcNow;
            }
        }

        /// <summary>
        /// Checks run in order: Owner role, then the role list, then custom permissions. For
        /// example, a Viewer with a custom "inventory.write" gets true from the last step. Status
        /// and AccessExpiresAt are not consulted.
        /// </summary>
        public bool HasPermission(string permission)
        {
            // Owners have all permissions
            if (Role == OrganizationRole.Owner)
                return true;

            // Check role permissions
            var rolePermissions = GetRolePermissions(Role);
            if (rolePermissions.Contains(permission, StringComparer.OrdinalIgnoreCase))
                return true;

            // Check custom permissions
            return CustomPermissions.Contains(permission, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A second Suspend on an already suspended member overwrites EndReason with the new
        /// reason. No event is raised.
        /// </summary>
        public void Suspend(string reason)
        {
            // Among roles, only the Owner role is blocked. A home-organization member whose role was changed
            // away from Owner can be suspended.
            if (Role == OrganizationRole.Owner)
                throw new InvalidOperationException("Cannot suspend the owner of an organization.");

            if (Status == MemberStatus.Removed)
                throw new InvalidOperationException("Cannot suspend a removed membership.");

            Status = MemberStatus.Suspended;
            EndReason = reason;
            UpdatedAt = DateTime.UtcNow;
        }

        /// <summary>
        /// Works from Active or Suspended alike and clears the suspension reason.
        /// </summary>
        public void Activate()
        {
            if (Status == MemberStatus.Removed)
                throw new InvalidOperationException("Cannot reactivate a removed membership.");

            Status = MemberStatus.Active;
            EndReason = null;
            UpdatedAt = DateTime.UtcNow;
        }

        /// <summary>
        /// The home check runs before any field changes, so a home membership is left untouched
        /// when it throws. A repeat call on a removed membership overwrites EndedAt and queues
        /// another event.
        /// </summary>
        public void EndMembership(string reason)
        {
            if (IsHomeOrganization)
                throw new InvalidOperationException("Cannot leave home organization. Home organizations are permanent per ADR-0060.");

            EndedAt = DateTime.UtcNow;
            EndReason = reason;
            Status = MemberStatus.Removed;
            UpdatedAt = DateTime.UtcNow;

            AddDomainEvent(new MembershipEndedEvent(this, reason));
        }

        public void GrantBillingAccess()
        {
            // Granting is idempotent: the event is raised only on the false-to-true transition.
            if (!CanManageBilling)
            {
                CanManageBilling = true;
                UpdatedAt = DateTime.UtcNow;
                AddDomainEvent(new BillingAccessGrantedEvent(this));
            }
        }

        public void RevokeBillingAccess()
        {
            // The home check comes first, so a home membership throws even if its billing flag is
            // already false.
            if (IsHomeOrganization)
                throw new InvalidOperationException("Cannot revoke billing access from home organization owner.");

            if (CanManageBilling)
            {
                CanManageBilling = false;
                UpdatedAt = DateTime.UtcNow;
                AddDomainEvent(new BillingAccessRevokedEvent(this));
            }
        }

        /// <summary>
        /// Mirrors the guard in EndMembership, so callers can test this first instead of catching
        /// its exception.
        /// </summary>
        public bool CanLeave()
        {
            return !IsHomeOrganization;
        }

        public void EnableBillingAlerts()
        {
            ReceivesBillingAlerts = true;
            UpdatedAt = DateTime.UtcNow;
        }

        public void DisableBillingAlerts()
        {
            ReceivesBillingAlerts = false;
            UpdatedAt = DateTime.UtcNow;
        }

        public void UpdatePosition(string? title, string? department)
        {
            Title = title;
            Department = department;
            UpdatedAt = DateTime.UtcNow;
        }

        public void UpdateNotes(string? notes)
        {
            Notes = notes;
            UpdatedAt = DateTime.UtcNow;
        }

        /// <summary>
        /// Updates the plan-specific role.
        /// </summary>
        public void UpdatePlanRole(string? planRole)
        {
            PlanRole = planRole;
            UpdatedAt = DateTime.UtcNow;
        }

        /// <summary>
        /// Configures a family member with consumer plan permissions.
        /// </summary>
        public void ConfigureFamilyMember(
            bool parentalControlsEnabled,
            bool canViewFinancials,
            bool canDeleteItems)
        {
            ParentalControlsEnabled = parentalControlsEnabled;
            CanViewFinancials = canViewFinancials;
            CanDeleteItems = canDeleteItems;
            UpdatedAt = DateTime.UtcNow;
        }

        /// <summary>
        /// Updates parental control settings for this family member.
        /// </summary>
        public void SetParentalControls(bool enabled)
        {
            ParentalControlsEnabled = enabled;
            UpdatedAt = DateTime.UtcNow;
        }

        /// <summary>
        /// Assigns an officer position to a union member.
        /// </summary>
        public void AssignOfficerPosition(string officerTitle)
        {
            // Replacing an existing title raises only OfficerAssignedEvent, not
            // OfficerRemovedEvent for the previous title.
            OfficerTitle = officerTitle;
            UpdatedAt = DateTime.UtcNow;
            AddDomainEvent(new OfficerAssignedEvent(this, officerTitle));
        }

        /// <summary>
        /// Removes the officer position from this member.
        /// </summary>
        public void RemoveOfficerPosition()
        {
            // The old title is kept so the removal event can report it; when no title was set, no
            // event is raised.
            var oldTitle = OfficerTitle;
            OfficerTitle = null;
            UpdatedAt = DateTime.UtcNow;
            if (oldTitle != null)
            {
                AddDomainEvent(new OfficerRemovedEvent(this, oldTitle));
            }
        }

        /// <summary>
        /// Updates union dues status.
        /// </summary>
        public void UpdateDuesStatus(string status, DateTime? paidThrough = null)
        {
            DuesStatus = status;
            // A null paidThrough keeps the previous DuesPaidThrough, so this method cannot clear
            // that date.
            if (paidThrough.HasValue)
            {
                DuesPaidThrough = paidThrough;
            }
            UpdatedAt = DateTime.UtcNow;
        }

        /// <summary>
        /// Sets the membership tier for civic membership type.
        /// </summary>
        public void SetMembershipTier(string tier)
        {
            MembershipTier = tier;
            UpdatedAt = DateTime.UtcNow;
        }

        /// <summary>
        /// Toggles notification preferences for this membership.
        /// </summary>
        public void SetNotificationsEnabled(bool enabled)
        {
            NotificationsEnabled = enabled;
            UpdatedAt = DateTime.UtcNow;
        }

        /// <summary>
        /// Increments the post count for civic forum participation.
        /// </summary>
        public void IncrementPostCount()
        {
            PostCount++;
            UpdatedAt = DateTime.UtcNow;
        }

        /// <summary>
        /// Increments the comment count for civic forum participation.
        /// </summary>
        public void IncrementCommentCount()
        {
            CommentCount++;
            UpdatedAt = DateTime.UtcNow;
        }

        /// <summary>
        /// Updates civic member's paid status.
        /// </summary>
        public void SetPaidStatus(bool isPaidUp)
        {
            IsPaidUp = isPaidUp;
            UpdatedAt = DateTime.UtcNow;
        }

        /// <summary>
        /// Updates admin notes on the member.
        /// </summary>
        public void UpdateAdminNotes(string? notes)
        {
            AdminNotes = notes;
            UpdatedAt = DateTime.UtcNow;
        }

        /// <summary>
        /// Configures staff-specific fields for a staff member.
        /// </summary>
        public void ConfigureStaffMember(
            string? employeeId,
            DateTime? hireDate,
            Guid? supervisorId,
            Guid? departmentId)
        {
            EmployeeId = employeeId;
            HireDate = hireDate;
            SupervisorId = supervisorId;
            DepartmentId = departmentId;
            UpdatedAt = DateTime.UtcNow;
        }

        /// <summary>
        /// Registers this member as a volunteer.
        /// </summary>
        public void RegisterAsVolunteer(string status = "Pending")
        {
            // Calling this again on an existing volunteer resets the start date and the hour total
            // to zero. IsVolunteer is never set back to false here.
            IsVolunteer = true;
            VolunteerStatus = status;
            VolunteerStartDate = DateTime.UtcNow;
            TotalVolunteerHours = 0m;
            UpdatedAt = DateTime.UtcNow;
            AddDomainEvent(new VolunteerRegisteredEvent(this));
        }

        /// <summary>
        /// Updates volunteer status.
        /// </summary>
        public void UpdateVolunteerStatus(string status)
        {
            // oldStatus is null if the member was never registered, which is why the event's
            // OldStatus is nullable.
            var oldStatus = VolunteerStatus;
            VolunteerStatus = status;
            UpdatedAt = DateTime.UtcNow;
            AddDomainEvent(new VolunteerStatusChangedEvent(this, oldStatus, status));
        }

        /// <summary>
        /// Adds volunteer hours to the running total.
        /// </summary>
        public void AddVolunteerHours(decimal hours)
        {
            // Zero is rejected along with negative values. A decimal sum too large to represent
            // throws OverflowException.
            if (hours <= 0)
                throw new ArgumentException("Hours must be positive", nameof(hours));

            TotalVolunteerHours += hours;
            UpdatedAt = DateTime.UtcNow;
        }

        /// <summary>
        /// Updates background check status.
        /// </summary>
        public void UpdateBackgroundCheck(string status, DateTime? checkDate = null)
        {
            BackgroundCheckStatus = status;
            // With no checkDate, the check is dated at the moment of the call.
            BackgroundCheckDate = checkDate ?? DateTime.UtcNow;
            UpdatedAt = DateTime.UtcNow;
        }

        /// <summary>
        /// Sets access expiration for temporary access/contractors.
        /// </summary>
        public void SetAccessExpiration(DateTime? expiresAt)
        {
            AccessExpiresAt = expiresAt;
            UpdatedAt = DateTime.UtcNow;
        }

        /// <summary>
        /// Checks if access has expired.
        /// </summary>
        public bool IsAccessExpired()
        {
            // The comparison is strict, so an expiry exactly equal to the current time still
            // counts as unexpired. The value is compared against UTC now.
            return AccessExpiresAt.HasValue && AccessExpiresAt.Value < DateTime.UtcNow;
        }

        /// <summary>
        /// Records activity for last-activity tracking.
        /// </summary>
        public void RecordActivity()
        {
            LastActivityAt = DateTime.UtcNow;
        }

        private static List<string> GetRolePermissions(OrganizationRole role)
        {
            // A new list is built on every call. HasPermission never reaches the Owner "*" entry
            // because it returns early for owners. Admin adds inventory.delete, members.invite and
            // settings.write to the Member list, Viewer keeps only the two read permissions, and
            // any other role gets an empty list.
            return role switch
            {
                OrganizationRole.Owner => new List<string> { "*" }, // Owner has all permissions
                OrganizationRole.Admin => new List<string> {
                    "inventory.read", "inventory.write", "inventory.delete",
                    "members.read", "members.invite", "settings.read", "settings.write"
                },
                OrganizationRole.Member => new List<string> {
                    "inventory.read", "inventory.write",
                    "members.read", "settings.read"
                },
                OrganizationRole.Viewer => new List<string> {
                    "inventory.read", "members.read"
                },
                _ => new List<string>()
            };
        }
    }

    // Domain events specific to memberships
    public class UserJoinedOrganizationEvent : IDomainEvent
    {
        public OrganizationMembership Membership { get; }
        public DateTime OccurredAt { get; }

        /// <summary>
        /// Each event stores a reference to the membership, not a copy, so handlers see the
        /// membership's state at the time they read it. OccurredAt comes from a separate clock
        /// read, not from the entity's timestamps.
        /// </summary>
        public UserJoinedOrganizationEvent(OrganizationMembership membership)
        {
            Membership = membership;
            OccurredAt = DateTime.UtcNow;
        }
    }

    public class UserRoleChangedEvent : IDomainEvent
    {
        public OrganizationMembership Membership { get; }
        public OrganizationRole OldRole { get; }
        public OrganizationRole NewRole { get; }
        public DateTime OccurredAt { get; }

        public UserRoleChangedEvent(OrganizationMembership membership,
            OrganizationRole oldRole, OrganizationRole newRole)
        {
            Membership = membership;
            OldRole = oldRole;
            NewRole = newRole;
            OccurredAt = DateTime.UtcNow;
        }
    }

    public class MembershipEndedEvent : IDomainEvent
    {
        public OrganizationMembership Membership { get; }
        public string Reason { get; }
        public DateTime OccurredAt { get; }

        public MembershipEndedEvent(OrganizationMembership membership, string reason)
        {
            Membership = membership;
            Reason = reason;
            OccurredAt = DateTime.UtcNow;
        }
    }

    public class BillingAccessGrantedEvent : IDomainEvent
    {
        public OrganizationMembership Membership { get; }
        public DateTime OccurredAt { get; }

        public BillingAccessGrantedEvent(OrganizationMembership membership)
        {
            Membership = membership;
            OccurredAt = DateTime.UtcNow;
        }
    }

    public class BillingAccessRevokedEvent : IDomainEvent
    {
        public OrganizationMembership Membership { get; }
        public DateTime OccurredAt { get; }

        public BillingAccessRevokedEvent(OrganizationMembership membership)
        {
            Membership = membership;
            OccurredAt = DateTime.UtcNow;
        }
    }

    public class OfficerAssignedEvent : IDomainEvent
    {
        public OrganizationMembership Membership { get; }
        public string OfficerTitle { get; }
        public DateTime OccurredAt { get; }

        public OfficerAssignedEvent(OrganizationMembership membership, string officerTitle)
        {
            Membership = membership;
            OfficerTitle = officerTitle;
            OccurredAt = DateTime.UtcNow;
        }
    }

    public class OfficerRemovedEvent : IDomainEvent
    {
        public OrganizationMembership Membership { get; }
        public string FormerTitle { get; }
        public DateTime OccurredAt { get; }

        public OfficerRemovedEvent(OrganizationMembership membership, string formerTitle)
        {
            Membership = membership;
            FormerTitle = formerTitle;
            OccurredAt = DateTime.UtcNow;
        }
    }

    public class VolunteerRegisteredEvent : IDomainEvent
    {
        public OrganizationMembership Membership { get; }
        public DateTime OccurredAt { get; }

        public VolunteerRegisteredEvent(OrganizationMembership membership)
        {
            Membership = membership;
            OccurredAt = DateTime.UtcNow;
        }
    }

    public class VolunteerStatusChangedEvent : IDomainEvent
    {
        public OrganizationMembership Membership { get; }
        public string? OldStatus { get; }
        public string NewStatus { get; }
        public DateTime OccurredAt { get; }

        /// <summary>
        /// oldStatus is null when the membership had no volunteer status before the change.
        /// </summary>
        public VolunteerStatusChangedEvent(OrganizationMembership membership, string? oldStatus, string newStatus)
        {
            Membership = membership;
            OldStatus = oldStatus;
            NewStatus = newStatus;
            OccurredAt = DateTime.UtcNow;
        }
    }
}
