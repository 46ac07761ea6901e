using System;
using System.Collections.Generic;

namespace NorraTia.Domain.ValueObjects
{
    /// <summary>
    /// Organization-level settings that control
    /// NorraTia features and defaults
    /// </summary>
    public record OrganizationSettings
    {
        public string DefaultScale
        {
            get; init;
        } = "HO";

        public string Currency
        {
            get; init;
        } = "USD";

        public string TimeZone
        {
            get; init;
        } = 
            "America/Chicago";

        public bool PublicGalleryEnabled
        {
            get; init;
        }

        /// <summary>
        /// Feature flags for enabling/disabling
        /// specific NorraTia capabilities
        /// </summary>
        public Dictionary<string, bool> FeatureFlags
        {
            // Key lookups are case-sensitive because the dictionary uses the default string
            // comparer. A record copy made with a with expression shares this same dictionary
            // instance.
            get; init;
        } = 
            new Dictionary<string, bool>();

        /// <summary>
        /// Creates default organization settings with
        /// standard values for all properties.
        /// </summary>
        /// <returns>An <see cref="OrganizationSettings"/>
        /// instance with default values.</returns>
        public static OrganizationSettings Default()
        {
            // Returns the property initializers unchanged: HO scale, USD, America/Chicago, gallery
            // off and no feature flags.
            return new OrganizationSettings();
        }

        /// <summary>
        /// Checks whether a specific feature is enabled
        /// in the organization settings.
        /// </summary>
        /// <param name="featureName">The name of the
        /// feature to check.</param>
        /// <returns>True if the feature is enabled; 
        /// otherwise false.</returns>
        public bool IsFeatureEnabled(
            string featureName)
        {
            // A missing key counts as disabled, so only a flag explicitly stored as true turns a
            // feature on. A null featureName throws from the dictionary lookup instead of
            // returning false.
            return FeatureFlags.TryGetValue(
                featureName,
                out var enabled) && enabled;
        }
    }
}
