/*
 * Defines the organization aggregate, whose state can only be built through three factories and
 * then changed through methods that each stamp UpdatedAt with the current UTC time. Create and
 * CreateHomeOrganization queue a creation event through AddDomainEvent, while CreateMuseum queues
 * none. Slugs are derived once at creation by GenerateSlug or GenerateUniqueSlug and are later
 * changed only by SetSlug or SetClubDetails. Club and museum detail setters refuse organizations
 * of the wrong Type, and the two event classes capture the organization together with the UTC time
 * they were built.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using NorraTia.Domain.Enums;
using NorraTia.Domain.ValueObjects;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities
{
    /// <summary>
    /// Organization entity representing a business customer
    /// </summary>
    public class Organization : BaseEntity
    {
        public string Name { get; private set; } = string.Empty;
        /// <summary>
        /// Derived from Name only at creation; Update and UpdateDetails rename without touching the
        /// slug, so a renamed organization keeps its old slug.
        /// </summary>
        public string Slug { get; private set; } = string.Empty;
        public OrganizationType Type { get; private set; }
        
        // Billing and payment
        public string? StripeCustomerId { get; set; }
        /// <summary>
        /// These Stripe properties have public setters, so assigning them directly skips the
        /// UpdatedAt stamp that SetStripeCustomerId applies.
        /// </summary>
        public string? StripeSubscriptionId { get; set; }
        public Guid? LoanPolicyId { get; set; }
        public string? BillingEmail { get; private set; }
        /// <summary>
        /// Written only by RecordReminderSent, which stores the current UTC time.
        /// </summary>
        public DateTime? LastReminderSentDate { get; private set; }
        /// <summary>
        /// RequestDeletion sets this to now plus 30 days and CancelDeletion sets it back to null;
        /// nothing in this class acts once the date passes.
        /// </summary>
        public DateTime? GracePeriodEndDate { get; private set; }
        
        // Contact info
        public string? Phone { get; private set; }
        public string? Description { get; private set; }
        public string? Website { get; private set; }
        
        // Address (Value Object)
        public Address? Address { get; private set; }
        
        // Scalar address properties
        public string? AddressLine1 { get; private set; }
        /// <summary>
        /// These scalar fields are written by UpdateAddressFields and the string overload of
        /// UpdateAddress, while the Address value object is written only by UpdateAddress(Address);
        /// neither path copies values into the other.
        /// </summary>
        public string? AddressLine2 { get; private set; }
        public string? City { get; private set; }
        public string? State { get; private set; }
        public string? PostalCode { get; private set; }
        public string? Country { get; private set; }
        
        // Status
        public AccountStatus AccountStatus { get; private set; } = AccountStatus.Trialing;
        
        // Contact
        public string Email { get; private set; } = string.Empty;
        
        // Settings
        public OrganizationSettings Settings { get; private set; } = new();
        
        // Metadata
        public Dictionary<string, object> Metadata { get; private set; } = new();
        
        // Home organization flag
        public bool IsHomeOrganization { get; private set; } = false;
        
        /// <summary>
        /// Set together with IsHomeOrganization by CreateHomeOrganization and
        /// MarkAsHomeOrganization; no method here clears either value.
        /// </summary>
        public Guid? HomeOrganizationUserId { get; private set; }
        
        // Operations Module Settings
        public bool HasOperationsModule { get; private set; } = false;
        /// <summary>
        /// Stored as given by EnableOperationsModule and UpdateOperationsTier, and set to null by
        /// DisableOperationsModule.
        /// </summary>
        public string? OperationsTier { get; private set; }
        public DateTime? OperationsStartDate { get; private set; }
        /// <summary>
        /// Null when EnableOperationsModule is called without maxSessions; IncrementSessionCount
        /// never compares the counter against this cap.
        /// </summary>
        public int? MaxOperationsSessions { get; private set; }
        /// <summary>
        /// Set to zero by EnableOperationsModule and ResetMonthlySessionCount; nothing here watches
        /// the calendar, so the monthly reset only happens when a caller invokes one of them.
        /// </summary>
        public int CurrentMonthSessions { get; private set; } = 0; // Track current month usage
        
        public bool IsOperationsClub { get; private set; } = false;

        /// <summary>
        /// Set to 1 by SetClubDetails and then overwritten by UpdateClubMemberCount; it is not
        /// computed from the Members collection.
        /// </summary>
        public int? ClubMemberCount { get; private set; }

        public bool ParticipatesInCompetitions { get; private set; } = false;

        public string? OperationsSettings { get; private set; }

        // Museum-specific properties
        public string? CollectionSizeRollingStock { get; private set; }
        public string? RosterPublic { get; private set; }
        public string? RosterUrl { get; private set; }
        public string? CountSourceUrl { get; private set; }
        public string? MuseumNotes { get; private set; }
        /// <summary>
        /// Written by SetMuseumDetails, which checks the Type, and by UpdateMuseumLocation, which
        /// does not.
        /// </summary>
        public decimal? Latitude { get; private set; }
        public decimal? Longitude { get; private set; }
        public DateTime? LastVerifiedAt { get; private set; }

        // Club Profile Enhancements
        public string? AvatarUrl { get; private set; }
        public string? BannerImageUrl { get; private set; }
        public ClubCategory? ClubCategory { get; private set; }
        public ClubPrivacy? ClubPrivacy { get; private set; }
        public string? MeetingSchedule { get; private set; }
        public string? PrimaryScale { get; private set; }
        public string? PrimaryEra { get; private set; }
        public string? ClubRules { get; private set; }
        public decimal? MembershipFee { get; private set; }
        public string? FeePeriod { get; private set; }
        /// <summary>
        /// Only ever incremented, by IncrementPostCount; no method decrements or resets it.
        /// </summary>
        public int PostCount { get; private set; } = 0;
        public bool IsFeatured { get; private set; } = false;
        public bool IsVerified { get; private set; } = false;
        public DateTime? FoundedDate { get; private set; }
        public Guid? FounderId { get; private set; }
        /// <summary>
        /// These visibility flags have public setters and default to false, and direct assignment
        /// does not stamp UpdatedAt; CreateMuseum starts AllowPublicView at true.
        /// </summary>
        public bool AllowPublicView { get; set; } = false;
        public bool AllowMemberDirectory { get; set; } = false;
        public bool ShowInventoryToMembers { get; set; } = false;
        public bool ShowLoanHistoryToMembers { get; set; } = false;
        public bool RequireApprovalToJoin { get; set; } = false;
        public bool AllowGuestCheckouts { get; set; } = false;

        // Navigation properties
        public virtual ICollection<OrganizationMembership> Members { get; private set; } = new List<OrganizationMembership>();
        public virtual ICollection<RollingStock> Inventory { get; private set; } = new List<RollingStock>();
        public virtual ICollection<Location> Locations { get; private set; } = new List<Location>();
        public virtual ICollection<Layout> Layouts { get; private set; } = new List<Layout>();
        public virtual ICollection<OrganizationSubscription> Subscriptions { get; private set; } = new List<OrganizationSubscription>();
        public virtual OrganizationSubscription ActiveSubscription { get; private set; }
        public virtual ICollection<EquipmentLoan> Loans { get; set; } = new List<EquipmentLoan>();
        public virtual LoanPolicy LoanPolicy { get; set; }
        
        /// <summary>
        /// Marked for the JSON serializer; because it is private, other code has to build instances
        /// through Create, CreateHomeOrganization or CreateMuseum.
        /// </summary>
        [JsonConstructor]
        private Organization() { }
        
        /// <summary>
        /// Factory method to create a new organization
        /// </summary>
        public static Organization Create(
            string name, 
            OrganizationType type, 
            string email, 
            string phone = null!)
        {
            // No arguments are checked; a null name fails inside GenerateSlug when it calls
            // ToLowerInvariant, and phone defaults to null despite its non-nullable type.
            var organization = new Organization
            {
                Name = name,
                Slug = GenerateSlug(name),
                Type = type,
                Email = email,
                Phone = phone,
                CreatedAt = DateTime.UtcNow
            };
            
            // Queued after the initializer runs, so the event holds the fully populated instance,
            // including its slug and CreatedAt.
            organization.AddDomainEvent(new OrganizationCreatedEvent(organization));
            return organization;
        }
        
        /// <summary>
        /// Factory method to create a personal home organization (auto-created for users)
        /// </summary>
        public static Organization CreateHomeOrganization(Guid userId, string userName, string userEmail)
        {
            // Checked before GenerateUniqueSlug runs because that method calls ToLowerInvariant on
            // userName, and a whitespace-only name would otherwise yield a slug made only of
            // dashes and the id suffix.
            if (string.IsNullOrWhiteSpace(userName))
                throw new ArgumentException("User name is required for home organization", nameof(userName));
            
            // For userName "trainfan" the name becomes "trainfan's Collection" and the slug
            // becomes something like "trainfan-3f2a9c1e"; Type is always Personal and the status
            // starts as Trialing.
            var organization = new Organization
            {
                Name = $"{userName}'s Collection",
                Slug = GenerateUniqueSlug(userName, userId),
                Type = OrganizationType.Personal,
                Email = userEmail,
                IsHomeOrganization = true,
                HomeOrganizationUserId = userId,
                AccountStatus = AccountStatus.Trialing,
                CreatedAt = DateTime.UtcNow
            };
            
            organization.AddDomainEvent(new HomeOrganizationCreatedEvent(organization, userId));
            return organization;
        }
        
        /// <summary>
        /// Update organization details
        /// </summary>
        public void Update(string name, string email, string phone, 
            string description = null!, string website = null!)
        {
            // All five fields are overwritten, so passing null for description or website clears
            // them; Type and Slug are left unchanged.
            Name = name;
            Email = email;
            Phone = phone;
            Description = description;
            Website = website;
            UpdatedAt = DateTime.UtcNow;
        }
        
        /// <summary>
        /// Update address fields
        /// </summary>
        public void UpdateAddressFields(string addressLine1, string addressLine2, 
            string city, string state, string postalCode, string country)
        {
            AddressLine1 = addressLine1;
            AddressLine2 = addressLine2;
            City = city;
            State = state;
            PostalCode = postalCode;
            Country = country;
            UpdatedAt = DateTime.UtcNow;
        }
        
        /// <summary>
        /// Set Stripe customer ID after creating customer in Stripe
        /// </summary>
        public void SetStripeCustomerId(string? customerId)
        {
            StripeCustomerId = customerId;
            UpdatedAt = DateTime.UtcNow;
        }
        
        /// <summary>
        /// Update address
        /// </summary>
        public void UpdateAddress(Address? address)
        {
            // Replaces only the Address value object and leaves the scalar address fields alone.
            Address = address;
            UpdatedAt = DateTime.UtcNow;
        }
        
        /// <summary>
        /// Update organization settings
        /// </summary>
        public void UpdateSettings(OrganizationSettings settings)
        {
            // Replaces the whole settings object, whereas UpdateSetting changes a single field.
            Settings = settings;
            UpdatedAt = DateTime.UtcNow;
        }
        
        /// <summary>
        /// Update organization details (name, type, description, website)
        /// </summary>
        public void UpdateDetails(string name, OrganizationType type, 
            string description = null!, string website = null!, string phone = null!)
        {
            Name = name;
            Type = type;
            Description = description;
            Website = website;
            Phone = phone;
            UpdatedAt = DateTime.UtcNow;
        }
        
        /// <summary>
        /// Update a specific setting by key
        /// </summary>
        public void UpdateSetting(string key, object value)
        {
            // Start from the current settings, so only the named key changes
            var currentSettings = Settings;

            // A null value or an unknown key leaves the settings as they are.
            if (value != null)
            {
                // The key is matched case-insensitively, so "TimeZone" and "timezone" both select
                // the first case. For example, UpdateSetting("Currency", "EUR") yields a copy in
                // which only Currency is "EUR".
                switch (key.ToLowerInvariant())
                {
                    case "timezone":
                        // The with expression builds a new settings value, so the previous
                        // Settings instance is not modified in place.
                        currentSettings = currentSettings with { TimeZone = value.ToString()! };
                        break;
                    case "currency":
                        currentSettings = currentSettings with { Currency = value.ToString()! };
                        break;
                }
            }

            // Runs even when the key matched nothing or the value was null, so UpdatedAt is
            // stamped in every case.
            Settings = currentSettings;
            UpdatedAt = DateTime.UtcNow;
        }
        
        /// <summary>
        /// Update organization address fields
        /// </summary>
        public void UpdateAddress(string addressLine1, string addressLine2, 
            string city, string state, string postalCode, string country)
        {
            // Does the same as UpdateAddressFields: it overwrites all six scalar fields, so a null
            // argument clears that field.
            AddressLine1 = addressLine1;
            AddressLine2 = addressLine2;
            City = city;
            State = state;
            PostalCode = postalCode;
            Country = country;
            UpdatedAt = DateTime.UtcNow;
        }
        
        /// <summary>
        /// Update account status
        /// </summary>
        public void UpdateAccountStatus(AccountStatus status)
        {
            // Any status is accepted, with no check of the current one.
            AccountStatus = status;
            UpdatedAt = DateTime.UtcNow;
        }
        
        /// <summary>
        /// Update billing email
        /// </summary>
        public void UpdateBillingEmail(string email)
        {
            BillingEmail = email;
            UpdatedAt = DateTime.UtcNow;
        }
        
        /// <summary>
        /// Mark this organization as a home organization and associate it with a user.
        /// </summary>
        /// <param name="userId">The user ID who owns this home organization</param>
        public void MarkAsHomeOrganization(Guid userId)
        {
            // Unlike CreateHomeOrganization, this leaves Type and Slug as they are.
            IsHomeOrganization = true;
            HomeOrganizationUserId = userId;
            UpdatedAt = DateTime.UtcNow;
        }
        
        /// <summary>
        /// Enable operations module with specified tier
        /// </summary>
        public void EnableOperationsModule(string tier, int? maxSessions = null)
        {
            // Calling this again restarts the module: the start date moves to now, the session
            // counter goes back to zero, and a null maxSessions replaces any earlier cap.
            HasOperationsModule = true;
            OperationsTier = tier;
            OperationsStartDate = DateTime.UtcNow;
            MaxOperationsSessions = maxSessions;
            CurrentMonthSessions = 0;
            UpdatedAt = DateTime.UtcNow;
        }
        
        /// <summary>
        /// Disable operations module
        /// </summary>
        public void DisableOperationsModule()
        {
            // Only the flag and the tier are cleared; MaxOperationsSessions, OperationsStartDate
            // and CurrentMonthSessions keep their values.
            HasOperationsModule = false;
            OperationsTier = null;
            UpdatedAt = DateTime.UtcNow;
        }
        
        /// <summary>
        /// Increment session count for current month
        /// </summary>
        public void IncrementSessionCount()
        {
            CurrentMonthSessions++;
            UpdatedAt = DateTime.UtcNow;
        }
        
        /// <summary>
        /// Reset monthly session count
        /// </summary>
        public void ResetMonthlySessionCount()
        {
            CurrentMonthSessions = 0;
            UpdatedAt = DateTime.UtcNow;
        }
        
        /// <summary>
        /// Update operations tier
        /// </summary>
        public void UpdateOperationsTier(string tier, int? maxSessions = null)
        {
            // Unlike EnableOperationsModule, an omitted maxSessions keeps the existing cap. For
            // example, with a cap of 50, UpdateOperationsTier("pro") leaves it at 50, while
            // passing 100 replaces it.
            OperationsTier = tier;
            if (maxSessions.HasValue)
            {
                MaxOperationsSessions = maxSessions;
            }
            UpdatedAt = DateTime.UtcNow;
        }

        /// <summary>
        /// Record that a past due reminder email was sent
        /// </summary>
        public void RecordReminderSent()
        {
            LastReminderSentDate = DateTime.UtcNow;
            UpdatedAt = DateTime.UtcNow;
        }

        /// <summary>
        /// Request account deletion (starts 30-day grace period)
        /// </summary>
        public void RequestDeletion()
        {
            // Suspends the account at once; a call made at 10:00 UTC on a given day sets the grace
            // end to 10:00 UTC thirty days later. Calling it again pushes the date forward.
            AccountStatus = AccountStatus.Suspended;
            GracePeriodEndDate = DateTime.UtcNow.AddDays(30);
            UpdatedAt = DateTime.UtcNow;
        }
        
        /// <summary>
        /// Cancel deletion request
        /// </summary>
        public void CancelDeletion()
        {
            // The status always becomes Active, whatever it was before RequestDeletion; an
            // organization that was Trialing comes back as Active.
            AccountStatus = AccountStatus.Active;
            GracePeriodEndDate = null;
            UpdatedAt = DateTime.UtcNow;
        }

        // ==================== Club Profile Methods ====================

        /// <summary>
        /// Update the slug
        /// </summary>
        public void SetSlug(string slug)
        {
            // Only lowercases the value, so spaces and punctuation pass through unchanged, unlike
            // GenerateSlug.
            Slug = slug.ToLowerInvariant();
            UpdatedAt = DateTime.UtcNow;
        }

        /// <summary>
        /// Set club category and privacy settings (only for Club type organizations)
        /// </summary>
        public void SetClubDetails(ClubCategory category, ClubPrivacy privacy, string slug, Guid creatorId)
        {
            // The guard runs before any assignment, so an organization of another type is left
            // untouched when it throws.
            if (Type != OrganizationType.Club)
                throw new InvalidOperationException("SetClubDetails can only be called on Club type organizations");

            ClubCategory = category;
            ClubPrivacy = privacy;
            Slug = slug.ToLowerInvariant();
            FounderId = creatorId;
            FoundedDate = DateTime.UtcNow;
            // Calling this again resets FoundedDate to now and the member count to 1, and replaces
            // the founder.
            ClubMemberCount = 1; // Creator is first member
            UpdatedAt = DateTime.UtcNow;
        }

        /// <summary>
        /// Update club-specific settings
        /// </summary>
        public void UpdateClubSettings(
            string? meetingSchedule = null,
            string? primaryScale = null,
            string? primaryEra = null,
            string? clubRules = null,
            decimal? membershipFee = null,
            string? feePeriod = null)
        {
            // A null argument means the field is left unchanged, so these fields cannot be cleared
            // here; an empty string does overwrite them.
            if (meetingSchedule != null) MeetingSchedule = meetingSchedule;
            if (primaryScale != null) PrimaryScale = primaryScale;
            if (primaryEra != null) PrimaryEra = primaryEra;
            if (clubRules != null) ClubRules = clubRules;
            if (membershipFee.HasValue) MembershipFee = membershipFee;
            if (feePeriod != null) FeePeriod = feePeriod;
            UpdatedAt = DateTime.UtcNow;
        }

        /// <summary>
        /// Set club branding (avatar and banner images)
        /// </summary>
        public void SetClubBranding(string? avatarUrl, string? bannerImageUrl)
        {
            // Both fields are always overwritten, so null removes the image.
            AvatarUrl = avatarUrl;
            BannerImageUrl = bannerImageUrl;
            UpdatedAt = DateTime.UtcNow;
        }

        /// <summary>
        /// Set organization as featured
        /// </summary>
        public void SetFeatured(bool featured)
        {
            IsFeatured = featured;
            UpdatedAt = DateTime.UtcNow;
        }

        /// <summary>
        /// Mark organization as verified
        /// </summary>
        public void SetVerified(bool verified)
        {
            IsVerified = verified;
            UpdatedAt = DateTime.UtcNow;
        }

        /// <summary>
        /// Increment post count
        /// </summary>
        public void IncrementPostCount()
        {
            PostCount++;
            UpdatedAt = DateTime.UtcNow;
        }

        /// <summary>
        /// Update club member count
        /// </summary>
        public void UpdateClubMemberCount(int count)
        {
            ClubMemberCount = count;
            UpdatedAt = DateTime.UtcNow;
        }

        // ==================== Museum-Specific Methods ====================

        /// <summary>
        /// Set museum-specific details
        /// </summary>
        public void SetMuseumDetails(
            string? collectionSizeRollingStock,
            string? rosterPublic,
            string? rosterUrl,
            string? countSourceUrl,
            string? museumNotes,
            decimal? latitude,
            decimal? longitude,
            DateTime? lastVerifiedAt)
        {
            // The guard comes before any assignment, so a failed call changes nothing; every
            // argument, including null, then overwrites its field.
            if (Type != OrganizationType.Museum)
                throw new InvalidOperationException("SetMuseumDetails can only be called on Museum type organizations");

            CollectionSizeRollingStock = collectionSizeRollingStock;
            RosterPublic = rosterPublic;
            RosterUrl = rosterUrl;
            CountSourceUrl = countSourceUrl;
            MuseumNotes = museumNotes;
            Latitude = latitude;
            Longitude = longitude;
            LastVerifiedAt = lastVerifiedAt;
            UpdatedAt = DateTime.UtcNow;
        }

        /// <summary>
        /// Update museum coordinates
        /// </summary>
        public void UpdateMuseumLocation(decimal latitude, decimal longitude)
        {
            // No Type check is made here, unlike SetMuseumDetails.
            Latitude = latitude;
            Longitude = longitude;
            UpdatedAt = DateTime.UtcNow;
        }

        /// <summary>
        /// Mark museum as verified (last checked for data accuracy)
        /// </summary>
        public void MarkMuseumVerified()
        {
            // Records the current UTC time as the last check; it does not touch IsVerified.
            LastVerifiedAt = DateTime.UtcNow;
            UpdatedAt = DateTime.UtcNow;
        }

        /// <summary>
        /// Factory method to create a museum organization
        /// </summary>
        public static Organization CreateMuseum(
            string name,
            string city,
            string country,
            string? email = null,
            string? collectionSize = null,
            string? rosterPublic = null,
            string? rosterUrl = null,
            string? notes = null)
        {
            // No domain event is queued, unlike the other two factories. When email is null, a
            // fallback is built from the lowercased name with its spaces removed, under an info
            // mailbox with an .org ending. AllowPublicView starts as true.
            return new Organization
            {
                Name = name,
                Slug = GenerateSlug(name),
                Type = OrganizationType.Museum,
                Email = email ?? $"info@{name.ToLowerInvariant().Replace(" ", "")}.org",
                City = city,
                Country = country,
                CollectionSizeRollingStock = collectionSize,
                RosterPublic = rosterPublic,
                RosterUrl = rosterUrl,
                MuseumNotes = notes,
                AllowPublicView = true,
                CreatedAt = DateTime.UtcNow
            };
        }
        
        private static string GenerateSlug(string name)
        {
            // The replacements run in order, so "Smith & Sons Organization" becomes "smith and
            // sons organization", then "smith and sons org", and finally "smith-and-sons-org".
            // Other punctuation is kept, and nothing checks whether the slug is already taken.
            return name.ToLowerInvariant()
                .Replace("&", "and")
                .Replace("'", "")
                .Replace(".", "")
                .Replace("organization", "org")
                .Replace(" ", "-");
        }
        
        private static string GenerateUniqueSlug(string userName, Guid userId)
        {
            // Uses the same steps as GenerateSlug but without the "organization" to "org" step.
            var baseSlug = userName.ToLowerInvariant()
                .Replace("&", "and")
                .Replace("'", "")
                .Replace(".", "")
                .Replace(" ", "-");
            
            // Add userId suffix to ensure uniqueness
            var userIdSuffix = userId.ToString().Substring(0, 8); // First 8 chars of GUID
            
            // Guid.ToString() uses the hyphenated form, so the first 8 characters are the hex
            // digits before the first hyphen; an id starting "3f2a9c1e-" gives a suffix of
            // "3f2a9c1e".
            return $"{baseSlug}-{userIdSuffix}";
        }
    }
    
    /// <summary>
    /// Domain event for organization creation
    /// </summary>
    public class OrganizationCreatedEvent : IDomainEvent
    {
        public Organization Organization { get; }
        public DateTime OccurredAt { get; }
        
        public OrganizationCreatedEvent(Organization organization)
        {
            Organization = organization;
            // Fixed when the factory builds the event, not when the event is later handled.
            OccurredAt = DateTime.UtcNow;
        }
    }
    
    /// <summary>
    /// Domain event for home organization creation
    /// </summary>
    public class HomeOrganizationCreatedEvent : IDomainEvent
    {
        public Organization Organization { get; }
        public Guid UserId { get; }
        public DateTime OccurredAt { get; }
        
        public HomeOrganizationCreatedEvent(Organization organization, Guid userId)
        {
            Organization = organization;
            // Repeats the value stored in the organization's HomeOrganizationUserId, so a handler
            // does not have to read it from the entity.
            UserId = userId;
            OccurredAt = DateTime.UtcNow;
        }
    }
}
