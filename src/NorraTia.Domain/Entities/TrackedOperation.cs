using System;

namespace NorraTia.Domain.Entities
{
    /// <summary>
    /// Configurable pricing and control for platform-tracked operations.
    /// Tracked operations are server-side actions that consume resources (credits/api calls/storage)
    /// and can be billable depending on configuration.
    /// Examples: ai_inference, web_search, shipping_scan, storage_gb
    /// </summary>
    public class TrackedOperation
    {
        public Guid Id { get; private set; }
        /// <summary>
        /// Code is used in error messages to identify the operation.
        /// </summary>
        public string Code { get; private set; } = string.Empty; // Unique operation identifier
        public string Name { get; private set; } = string.Empty; // Display name (e.g., "AI Inference")
        public string Category { get; private set; } = string.Empty; // ai, search, shipping, storage, api, etc.
        public string? Description { get; private set; } // Human-readable description
        
        // Cost Configuration
        public int CreditCost { get; private set; } // Base cost in credits
        public int CreditCostPerUnit { get; private set; } // Cost per additional unit (for scaling operations)
        /// <summary>
        /// The floor is applied before the ceiling, so if MinCreditCost exceeds MaxCreditCost the
        /// ceiling wins.
        /// </summary>
        public int MinCreditCost { get; private set; } = 0; // Floor cost
        public int? MaxCreditCost { get; private set; } // Ceiling cost (null = no limit)
        
        // Behavior Flags
        public bool IsEnabled { get; private set; } = true; // Globally enable/disable
        public bool IsConfigurable { get; private set; } = true; // Can owner change cost?
        public bool RequiresSubscription { get; private set; } = false; // Available to all or subscriber-only
        public bool IsBillable { get; private set; } = true; // Consumes credits/billing
        
        // Recurring Operations (e.g., storage)
        public bool IsRecurring { get; private set; } = false; // Periodic operation (daily storage, monthly seats)
        public decimal? CreditsPerDay { get; private set; } // Daily cost (for recurring)
        public string? RecurringResourceType { get; private set; } // storage_bytes, api_calls, ops_per_day, etc.
        
        // Implementation
        public string? HandlerTypeName { get; private set; } // Dynamic handler reference (e.g., SecurityReport, ThreatScan)
        public string? IconName { get; private set; } // MudBlazor icon identifier for UI display
        public int DisplayOrder { get; private set; } = 100; // Order in admin UI lists
        
        // Metadata
        public DateTime CreatedAt { get; private set; } = DateTime.UtcNow;
        public DateTime UpdatedAt { get; private set; } = DateTime.UtcNow;
        public string? UpdatedBy { get; private set; } // Admin user who last changed

        /// <summary>
        /// Only a private constructor is shown, so instances come from persistence; no factory
        /// exists in this class.
        /// </summary>
        private TrackedOperation() { }

        /// <summary>
        /// Calculate cost for a single operation invocation with optional quantity multiplier.
        /// </summary>
        public int CalculateCost(int quantity = 1)
        {
            // A disabled or non-billable operation costs 0 and skips the floor, so MinCreditCost
            // does not apply to it.
            if (!IsBillable || !IsEnabled)
                return 0;

            // The per-unit charge covers every unit, including the first: CreditCost 10, per-unit
            // 2, quantity 3 gives 16. Overflow is unchecked, and a zero or negative quantity
            // lowers the cost before the floor is applied.
            int cost = CreditCost + (CreditCostPerUnit * quantity);
            
            if (cost < MinCreditCost)
                cost = MinCreditCost;
                
            if (MaxCreditCost.HasValue && cost > MaxCreditCost.Value)
                cost = MaxCreditCost.Value;
                
            return cost;
        }

        /// <summary>
        /// Update credit cost (for user-configurable operations).
        /// </summary>
        public void UpdateCost(int newCost, string updatedBy)
        {
            // Only the base CreditCost is changed; the per-unit, floor and ceiling values stay as
            // loaded. Negative values are not rejected.
            if (!IsConfigurable)
                throw new InvalidOperationException($"Operation {Code} is not configurable");

            CreditCost = newCost;
            UpdatedBy = updatedBy;
            UpdatedAt = DateTime.UtcNow;
        }

        /// <summary>
        /// Enable/disable operation globally.
        /// </summary>
        public void Enable(string updatedBy)
        {
            IsEnabled = true;
            UpdatedBy = updatedBy;
            UpdatedAt = DateTime.UtcNow;
        }

        public void Disable(string updatedBy)
        {
            IsEnabled = false;
            UpdatedBy = updatedBy;
            UpdatedAt = DateTime.UtcNow;
        }
    }
}
