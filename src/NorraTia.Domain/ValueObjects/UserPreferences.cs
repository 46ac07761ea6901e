/*
 * Holds one user's settings as an immutable record whose property initializers supply the
 * defaults, and converts it to and from a flat string dictionary keyed "Section.Name".
 * FromDictionary reads each key through typed helpers that fall back to a default when the key is
 * missing or its text does not parse. ToDictionary writes the same keys back, so a record survives
 * a round trip through a string store. Custom is carried only on the record, and neither
 * conversion reads or writes it.
 */
using System;
using System.Collections.Generic;

namespace NorraTia.Domain.ValueObjects
{
    /// <summary>
    /// Being a record, instances compare by value, but Custom is a Dictionary and is compared by
    /// reference. Two otherwise equal instances with separately built Custom maps are unequal.
    /// </summary>
    public record UserPreferences
    {
        // General Preferences
        public string DefaultScale { get; init; } = "HO";
        /// <summary>
        /// Each default here is repeated as the fallback argument in FromDictionary. Changing one
        /// without the other makes a fresh instance differ from one read from a dictionary that
        /// lacks the key.
        /// </summary>
        public string PreferredCurrency { get; init; } = "USD";
        public string TimeZone { get; init; } = "America/Chicago";
        public string DateFormat { get; init; } = "MM/dd/yyyy";
        public string TimeFormat { get; init; } = "12h";
        public string MeasurementSystem { get; init; } = "Imperial";

        // Appearance
        public string Theme { get; init; } = "light";
        public bool CompactMode { get; init; } = false;
        /// <summary>
        /// No range is enforced. GetInt accepts any parsable int, so 0 or a negative count from
        /// stored data reaches callers unchanged.
        /// </summary>
        public int ItemsPerPage { get; init; } = 50;
        public bool ShowHints { get; init; } = true;

        // Notifications
        public bool EmailNotifications { get; init; } = true;
        public bool SmsNotifications { get; init; } = false;
        public bool PushNotifications { get; init; } = true;
        public bool NotifyMaintenanceDue { get; init; } = true;
        public bool NotifyValuationChanges { get; init; } = true;
        public bool NotifySocialActivity { get; init; } = true;
        public bool NotifyMarketplaceActivity { get; init; } = true;
        public bool DailyDigest { get; init; } = false;
        public bool NotificationSound { get; init; } = true;

        // Onboarding
        public bool HasCompletedDashboardTour { get; init; } = false;
        /// <summary>
        /// Null until set. ToDictionary stores null as an empty string, and GetDateTime cannot
        /// parse that, so a round trip yields null again.
        /// </summary>
        public DateTime? DashboardTourCompletedAt { get; init; }
        /// <summary>
        /// Empty is the default, and GetValue treats an empty stored value as absent. An empty
        /// version therefore reads back as empty.
        /// </summary>
        public string DashboardTourVersion { get; init; } = string.Empty;

        // Privacy
        public bool PublicProfile { get; init; } = true;
        public bool PublicCollection { get; init; } = false;
        public bool SearchableProfile { get; init; } = false;

        // Photo Privacy
        public bool StripExifData { get; init; } = false;
        public bool PreserveDateTaken { get; init; } = true;

        // Security
        public bool Require2FAForSensitiveOps { get; init; } = false;
        /// <summary>
        /// Parsed with the same unchecked GetInt as ItemsPerPage, so negative stored values pass
        /// through.
        /// </summary>
        public int AutoLogoutMinutes { get; init; } = 0;

        // Inventory
        public string DefaultCondition { get; init; } = "Good";
        public bool AutoGenerateQRCodes { get; init; } = false;
        /// <summary>
        /// GetValue treats an empty stored value as absent, so an empty location stays empty after
        /// a round trip.
        /// </summary>
        public string DefaultLocation { get; init; } = string.Empty;
        public bool ShowManufacturerPartNumbers { get; init; } = true;

        // Barcode
        public string BarcodeScanningMode { get; init; } = "Camera";

        // Exports
        public string DefaultExportFormat { get; init; } = "CSV";
        public bool IncludePhotosInExport { get; init; } = false;
        public bool UseMetricInExports { get; init; } = false;

        // Advanced
        public bool EnableBetaFeatures { get; init; } = false;
        public bool DeveloperMode { get; init; } = false;

        // Custom Settings
        public Dictionary<string, object> Custom { get; init; } = new();

        // ========================================
        // Factory Methods
        // ========================================

        public static UserPreferences CreateDefault() => new();

        public static UserPreferences FromDictionary(Dictionary<string, string> dict)
        {
            // A null or empty map yields the plain defaults without touching the helpers. A map
            // with only unknown keys reaches the same result key by key.
            if (dict == null || dict.Count == 0)
                return CreateDefault();

            // Keys need not match property names: Require2FAForSensitiveOps uses
            // "Security.Require2FA", and BarcodeScanningMode sits under "Inventory". Every key
            // here must be spelled exactly as in ToDictionary, or that setting silently reverts to
            // its default on load.
            return new UserPreferences
            {
                DefaultScale = GetValue(dict, "General.DefaultScale", "HO"),
                PreferredCurrency = GetValue(dict, "General.PreferredCurrency", "USD"),
                TimeZone = GetValue(dict, "General.TimeZone", "America/Chicago"),
                DateFormat = GetValue(dict, "General.DateFormat", "MM/dd/yyyy"),
                TimeFormat = GetValue(dict, "General.TimeFormat", "12h"),
                MeasurementSystem = GetValue(dict, "General.MeasurementSystem", "Imperial"),

                Theme = GetValue(dict, "Appearance.Theme", "light"),
                CompactMode = GetBool(dict, "Appearance.CompactMode", false),
                ItemsPerPage = GetInt(dict, "Appearance.ItemsPerPage", 50),
                ShowHints = GetBool(dict, "Appearance.ShowHints", true),

                EmailNotifications = GetBool(dict, "Notifications.Email", true),
                SmsNotifications = GetBool(dict, "Notifications.SMS", false),
                PushNotifications = GetBool(dict, "Notifications.Push", true),
                NotifyMaintenanceDue = GetBool(dict, "Notifications.MaintenanceDue", true),
                NotifyValuationChanges = GetBool(dict, "Notifications.ValuationChanges", true),
                NotifySocialActivity = GetBool(dict, "Notifications.SocialActivity", true),
                NotifyMarketplaceActivity = GetBool(dict, "Notifications.MarketplaceActivity", true),
                DailyDigest = GetBool(dict, "Notifications.DailyDigest", false),
                NotificationSound = GetBool(dict, "Notifications.Sound", true),

                HasCompletedDashboardTour = GetBool(dict, "Onboarding.DashboardTourCompleted", false),
                DashboardTourCompletedAt = GetDateTime(dict, "Onboarding.DashboardTourCompletedAt", null),
                DashboardTourVersion = GetValue(dict, "Onboarding.DashboardTourVersion", string.Empty),

                PublicProfile = GetBool(dict, "Privacy.PublicProfile", true),
                PublicCollection = GetBool(dict, "Privacy.PublicCollection", false),
                SearchableProfile = GetBool(dict, "Privacy.SearchableProfile", false),

                StripExifData = GetBool(dict, "Photo.StripExifData", false),
                PreserveDateTaken = GetBool(dict, "Photo.PreserveDateTaken", true),

                Require2FAForSensitiveOps = GetBool(dict, "Security.Require2FA", false),
                AutoLogoutMinutes = GetInt(dict, "Security.AutoLogoutMinutes", 0),

                DefaultCondition = GetValue(dict, "Inventory.DefaultCondition", "Good"),
                AutoGenerateQRCodes = GetBool(dict, "Inventory.AutoGenerateQRCodes", false),
                DefaultLocation = GetValue(dict, "Inventory.DefaultLocation", string.Empty),
                ShowManufacturerPartNumbers = GetBool(dict, "Inventory.ShowManufacturerPartNumbers", true),

                BarcodeScanningMode = GetValue(dict, "Inventory.BarcodeScanningMode", "Camera"),

                DefaultExportFormat = GetValue(dict, "Export.DefaultFormat", "CSV"),
                IncludePhotosInExport = GetBool(dict, "Export.IncludePhotos", false),
                UseMetricInExports = GetBool(dict, "Export.UseMetricUnits", false),

                EnableBetaFeatures = GetBool(dict, "Advanced.EnableBetaFeatures", false),
                DeveloperMode = GetBool(dict, "Advanced.DeveloperMode", false)
            };
        }

        /// <summary>
        /// bool.ToString yields "True"/"False", which bool.TryParse accepts. For example,
        /// CompactMode true is stored as "True" and read back as true. Ints are written with the
        /// current culture and read back by int.TryParse with the current culture.
        /// </summary>
        public Dictionary<string, string> ToDictionary()
        {
            // A new dictionary is built on each call, so callers can modify it without affecting
            // the record.
            return new Dictionary<string, string>
            {
                ["General.DefaultScale"] = DefaultScale,
                ["General.PreferredCurrency"] = PreferredCurrency,
                ["General.TimeZone"] = TimeZone,
                ["General.DateFormat"] = DateFormat,
                ["General.TimeFormat"] = TimeFormat,
                ["General.MeasurementSystem"] = MeasurementSystem,

                ["Appearance.Theme"] = Theme,
                ["Appearance.CompactMode"] = CompactMode.ToString(),
                ["Appearance.ItemsPerPage"] = ItemsPerPage.ToString(),
                ["Appearance.ShowHints"] = ShowHints.ToString(),

                ["Notifications.Email"] = EmailNotifications.ToString(),
                ["Notifications.SMS"] = SmsNotifications.ToString(),
                ["Notifications.Push"] = PushNotifications.ToString(),
                ["Notifications.MaintenanceDue"] = NotifyMaintenanceDue.ToString(),
                ["Notifications.ValuationChanges"] = NotifyValuationChanges.ToString(),
                ["Notifications.SocialActivity"] = NotifySocialActivity.ToString(),
                ["Notifications.MarketplaceActivity"] = NotifyMarketplaceActivity.ToString(),
                ["Notifications.DailyDigest"] = DailyDigest.ToString(),
                ["Notifications.Sound"] = NotificationSound.ToString(),

                ["Onboarding.DashboardTourCompleted"] = HasCompletedDashboardTour.ToString(),
                ["Onboarding.DashboardTourCompletedAt"] = DashboardTourCompletedAt?.ToString("O") ?? string.Empty,
                ["Onboarding.DashboardTourVersion"] = DashboardTourVersion,

                ["Privacy.PublicProfile"] = PublicProfile.ToString(),
                ["Privacy.PublicCollection"] = PublicCollection.ToString(),
                ["Privacy.SearchableProfile"] = SearchableProfile.ToString(),

                ["Photo.StripExifData"] = StripExifData.ToString(),
                ["Photo.PreserveDateTaken"] = PreserveDateTaken.ToString(),

                ["Security.Require2FA"] = Require2FAForSensitiveOps.ToString(),
                ["Security.AutoLogoutMinutes"] = AutoLogoutMinutes.ToString(),

                ["Inventory.DefaultCondition"] = DefaultCondition,
                ["Inventory.AutoGenerateQRCodes"] = AutoGenerateQRCodes.ToString(),
                ["Inventory.DefaultLocation"] = DefaultLocation,
                ["Inventory.ShowManufacturerPartNumbers"] = ShowManufacturerPartNumbers.ToString(),

                ["Inventory.BarcodeScanningMode"] = BarcodeScanningMode,

                ["Export.DefaultFormat"] = DefaultExportFormat,
                ["Export.IncludePhotos"] = IncludePhotosInExport.ToString(),
                ["Export.UseMetricUnits"] = UseMetricInExports.ToString(),

                ["Advanced.EnableBetaFeatures"] = EnableBetaFeatures.ToString(),
                ["Advanced.DeveloperMode"] = DeveloperMode.ToString()
            };
        }

        // ========================================
        // Private Helpers
        // ========================================

        private static string GetValue(Dictionary<string, string> dict, string key, string defaultValue)
        {
            // A present but empty value counts as missing. If "Appearance.Theme" maps to "", the
            // result is "light", so a string setting with a non-empty default can never be stored
            // as empty.
            return dict.TryGetValue(key, out var value) && !string.IsNullOrEmpty(value) ? value : defaultValue;
        }

        private static bool GetBool(Dictionary<string, string> dict, string key, bool defaultValue)
        {
            // Any text bool.TryParse rejects, such as "yes" or "1", yields the default rather than
            // an error. For "Notifications.Sound" = "1", the result is true, the default.
            return dict.TryGetValue(key, out var value) && bool.TryParse(value, out var result) ? result : defaultValue;
        }

        private static int GetInt(Dictionary<string, string> dict, string key, int defaultValue)
        {
            // Non-numeric text and numbers beyond int range both fail TryParse and fall back. For
            // example, "abc" or "99999999999" for "Appearance.ItemsPerPage" gives 50.
            return dict.TryGetValue(key, out var value) && int.TryParse(value, out var result) ? result : defaultValue;
        }

        private static DateTime? GetDateTime(Dictionary<string, string> dict, string key, DateTime? defaultValue)
        {
            // Parses with the current culture and default styles, not an exact "O" pattern. A
            // stored value carrying an offset or a trailing Z is converted to local time on read.
            // An empty or unparsable value returns the caller's default, which FromDictionary
            // passes as null.
            return dict.TryGetValue(key, out var value) && DateTime.TryParse(value, out var result) ? result : defaultValue;
        }
    }
}
