using System;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities
{
    /// <summary>
    /// Organization-specific integration configuration (BYOK)
    /// Stores API keys and settings for premium features like Stripe, Gemini, JMRI
    /// </summary>
    public class OrganizationIntegration : BaseEntity, ITenantEntity
    {
        public Guid OrganizationId { get; set; }
        
        /// <summary>
        /// Type of integration: 'stripe', 'gemini', 'jmri', 'webhook', 'api'
        /// </summary>
        public string IntegrationType { get; private set; } = string.Empty;
        
        /// <summary>
        /// Whether this integration is active and can be used
        /// </summary>
        public bool IsEnabled { get; private set; }
        
        /// <summary>
        /// JSON containing API keys and configuration
        /// Format varies by integration type:
        /// - Stripe: { "publishableKey": "", "secretKey": "", "settings": {} }
        /// - Gemini: { "apiKey": "", "settings": { "model": "gemini-pro" } }
        /// - JMRI: { "wifiIp": "", "wifiPort": "", "jmriServerUrl": "" }
        /// </summary>
        public string SettingsJson { get; private set; } = "{}";
        
        /// <summary>
        /// Validation status: 'Pending', 'Valid', 'Invalid'
        /// </summary>
        public string ValidationStatus { get; private set; } = "Pending";
        
        /// <summary>
        /// Last validation timestamp
        /// </summary>
        public DateTime? LastValidatedAt { get; private set; }
        
        /// <summary>
        /// Validation error message (if any)
        /// </summary>
        public string? LastValidationError { get; private set; }
        
        /// <summary>
        /// Last time this integration was used
        /// </summary>
        public DateTime? LastUsedAt { get; private set; }
        
        /// <summary>
        /// Number of times this integration has been used
        /// </summary>
        public int UsageCount { get; private set; }
        
        // Navigation properties
        public virtual Organization Organization { get; private set; } = null!;
        
        // Private constructor for EF Core
        private OrganizationIntegration() { }
        
        /// <summary>
        /// Create a new organization integration
        /// </summary>
        public static OrganizationIntegration Create(
            Guid organizationId,
            string integrationType,
            bool isEnabled,
            string settingsJson)
        {
            if (organizationId == Guid.Empty)
                throw new ArgumentException("Organization ID is required", nameof(organizationId));
            
            if (string.IsNullOrWhiteSpace(integrationType))
                throw new ArgumentException("Integration type is required", nameof(integrationType));
            
            // Validate integration type
            var validTypes = new[] { "stripe", "gemini", "jmri", "webhook", "api" };
            // The type is compared lower-cased and stored lower-cased, so "Stripe" is accepted and
            // saved as "stripe".
            if (!validTypes.Contains(integrationType.ToLower()))
                throw new ArgumentException($"Invalid integration type. Must be one of: {string.Join(", ", validTypes)}", nameof(integrationType));
            
            var integration = new OrganizationIntegration
            {
                OrganizationId = organizationId,
                IntegrationType = integrationType.ToLower(),
                IsEnabled = isEnabled
            };
            
            // A null settings string is stored as "{}" so SettingsJson is never null.
            integration.SettingsJson = settingsJson ?? "{}";
            integration.ValidationStatus = "Pending";
            integration.UsageCount = 0;
            integration.CreatedAt = DateTime.UtcNow;
            integration.UpdatedAt = DateTime.UtcNow;
            
            integration.AddDomainEvent(new OrganizationIntegrationCreatedEvent(integration));
            return integration;
        }
        
        /// <summary>
        /// Update integration settings
        /// </summary>
        public void UpdateSettings(bool isEnabled, string settingsJson)
        {
            // Any settings change sends validation back to Pending, so IsValidAndReady returns
            // false until MarkValidated is called again, even when the integration stays enabled.
            IsEnabled = isEnabled;
            SettingsJson = settingsJson ?? "{}";
            // Reset validation status when settings change
            ValidationStatus = "Pending";
            LastValidationError = null;
            UpdatedAt = DateTime.UtcNow;
            
            AddDomainEvent(new OrganizationIntegrationUpdatedEvent(this));
        }
        
        /// <summary>
        /// Mark integration as validated
        /// </summary>
        public void MarkValidated()
        {
            // This leaves IsEnabled unchanged, so a disabled integration stays unusable after
            // passing validation.
            ValidationStatus = "Valid";
            LastValidatedAt = DateTime.UtcNow;
            LastValidationError = null;
            UpdatedAt = DateTime.UtcNow;
        }
        
        /// <summary>
        /// Mark integration as failed validation
        /// </summary>
        public void MarkValidationFailed(string errorMessage)
        {
            ValidationStatus = "Invalid";
            LastValidatedAt = DateTime.UtcNow;
            LastValidationError = errorMessage;
            // A failed validation also disables the integration. A later MarkValidated does not
            // re-enable it; Enable or UpdateSettings must be called.
            IsEnabled = false;
            UpdatedAt = DateTime.UtcNow;
        }
        
        /// <summary>
        /// Record usage of this integration
        /// </summary>
        public void RecordUsage()
        {
            // The count is a plain int with no overflow check.
            UsageCount++;
            LastUsedAt = DateTime.UtcNow;
            UpdatedAt = DateTime.UtcNow;
        }
        
        /// <summary>
        /// Enable this integration
        /// </summary>
        public void Enable()
        {
            IsEnabled = true;
            UpdatedAt = DateTime.UtcNow;
        }
        
        /// <summary>
        /// Disable this integration
        /// </summary>
        public void Disable()
        {
            IsEnabled = false;
            UpdatedAt = DateTime.UtcNow;
        }
        
        /// <summary>
        /// Check if integration is valid and ready to use
        /// </summary>
        public bool IsValidAndReady()
        {
            // All three must hold: enabled, validated as "Valid", and not soft-deleted.
            return IsEnabled && ValidationStatus == "Valid" && !IsDeleted;
        }
    }

    #region Domain Events
    
    /// <summary>
    /// Fired when a new organization integration is created
    /// </summary>
    public class OrganizationIntegrationCreatedEvent : IDomainEvent
    {
        public OrganizationIntegration Integration { get; }
        public DateTime OccurredAt { get; }
        
        public OrganizationIntegrationCreatedEvent(OrganizationIntegration integration)
        {
            Integration = integration;
            OccurredAt = DateTime.UtcNow;
        }
    }
    
    /// <summary>
    /// Fired when an organization integration is updated
    /// </summary>
    public class OrganizationIntegrationUpdatedEvent : IDomainEvent
    {
        public OrganizationIntegration Integration { get; }
        public DateTime OccurredAt { get; }
        
        public OrganizationIntegrationUpdatedEvent(OrganizationIntegration integration)
        {
            Integration = integration;
            OccurredAt = DateTime.UtcNow;
        }
    }
    
    #endregion
}
