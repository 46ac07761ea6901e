namespace NorraTia.Domain.Entities
{
    using NorraTia.Domain.Identity;
    using NorraTia.SharedKernel;
    using System.Text.Json;

    /// <summary>
    /// Persists a user's customized dashboard layout including widget positions and enabled widgets.
    /// </summary>
    public class UserDashboardLayout : BaseEntity
    {
        /// <summary>
        /// User ID who owns this layout
        /// </summary>
        public Guid UserId { get; private set; }

        /// <summary>
        /// Organization ID for multi-tenancy
        /// </summary>
        public Guid OrganizationId { get; private set; }

        /// <summary>
        /// Serialized grid layout configuration (JSON)
        /// </summary>
        public string LayoutData { get; private set; } = string.Empty;

        /// <summary>
        /// Serialized array of active widget IDs (JSON)
        /// Limits users to max 12 active widgets
        /// </summary>
        public string ActiveWidgets { get; private set; } = string.Empty;

        // Navigation properties
        public virtual ApplicationUser? User { get; set; }
        public virtual Organization? Organization { get; set; }

        private UserDashboardLayout() { }

        /// <summary>
        /// Factory method to create a new dashboard layout
        /// </summary>
        public static UserDashboardLayout Create(
            Guid userId,
            Guid organizationId,
            string layoutData,
            List<string> activeWidgets)
        {
            var layout = new UserDashboardLayout
            {
                UserId = userId,
                OrganizationId = organizationId,
                LayoutData = layoutData,
                ActiveWidgets = JsonSerializer.Serialize(activeWidgets),
                CreatedAt = DateTime.UtcNow
            };

            layout.Validate();
            return layout;
        }

        /// <summary>
        /// Updates the layout configuration
        /// </summary>
        public void UpdateLayout(string layoutData, List<string> activeWidgets)
        {
            LayoutData = layoutData;
            ActiveWidgets = JsonSerializer.Serialize(activeWidgets);
            UpdatedAt = DateTime.UtcNow;

            Validate();
        }

        /// <summary>
        /// Adds a widget to the active widgets list
        /// </summary>
        public void AddWidget(string widgetId)
        {
            var widgets = GetActiveWidgetsList();
            if (!widgets.Contains(widgetId))
            {
                if (widgets.Count >= 12)
                    throw new ArgumentException("Cannot have more than 12 active widgets", nameof(widgetId));

                widgets.Add(widgetId);
                ActiveWidgets = JsonSerializer.Serialize(widgets);
                UpdatedAt = DateTime.UtcNow;
            }
        }

        /// <summary>
        /// Removes a widget from the active widgets list
        /// </summary>
        public void RemoveWidget(string widgetId)
        {
            var widgets = GetActiveWidgetsList();
            if (widgets.Remove(widgetId))
            {
                ActiveWidgets = JsonSerializer.Serialize(widgets);
                UpdatedAt = DateTime.UtcNow;
            }
        }

        /// <summary>
        /// Gets the list of active widget IDs
        /// </summary>
        public List<string> GetActiveWidgetsList()
        {
            try
            {
                return JsonSerializer.Deserialize<List<string>>(ActiveWidgets) ?? new List<string>();
            }
            catch
            {
                return new List<string>();
            }
        }

        /// <summary>
        /// Validates the dashboard layout
        /// </summary>
        private void Validate()
        {
            if (UserId == Guid.Empty)
                throw new ArgumentException("UserId cannot be empty", nameof(UserId));

            if (OrganizationId == Guid.Empty)
                throw new ArgumentException("OrganizationId cannot be empty", nameof(OrganizationId));

            if (string.IsNullOrWhiteSpace(LayoutData))
                throw new ArgumentException("LayoutData cannot be empty", nameof(LayoutData));

            if (string.IsNullOrWhiteSpace(ActiveWidgets))
                throw new ArgumentException("ActiveWidgets cannot be empty", nameof(ActiveWidgets));

            // Validate JSON format
            try
            {
                JsonDocument.Parse(LayoutData);
            }
            catch (JsonException ex)
            {
                throw new ArgumentException("LayoutData must be valid JSON", nameof(LayoutData), ex);
            }

            try
            {
                var widgets = JsonSerializer.Deserialize<List<string>>(ActiveWidgets);
                if (widgets == null)
                    throw new ArgumentException("ActiveWidgets must be a valid JSON array", nameof(ActiveWidgets));

                // At most 12 widgets. With 13 it throws.
                if (widgets.Count > 12)
                    throw new ArgumentException("Cannot have more than 12 active widgets", nameof(ActiveWidgets));
            }
            catch (JsonException ex)
            {
                throw new ArgumentException("ActiveWidgets must be a valid JSON array", nameof(ActiveWidgets), ex);
            }
        }
    }
}
