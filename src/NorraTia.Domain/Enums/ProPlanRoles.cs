using System;
using System.Linq;

namespace NorraTia.Domain.Enums
{
    /// <summary>
    /// Constants for Pro plan member roles.
    /// </summary>
    public static class ProPlanRoles
    {
        /// <summary>
        /// Organization owner (procuring account holder).
        /// </summary>
        public const string Owner = "Owner";

        /// <summary>
        /// Administrator with organization management permissions.
        /// </summary>
        public const string Admin = "Admin";

        /// <summary>
        /// Editor with content creation and modification permissions.
        /// </summary>
        public const string Editor = "Editor";

        /// <summary>
        /// Viewer with read-only access.
        /// </summary>
        public const string Viewer = "Viewer";

        /// <summary>
        /// All valid role values.
        /// </summary>
        public static readonly string[] All = { Owner, Admin, Editor, Viewer };

        /// <summary>
        /// Check if a role value is valid.
        /// </summary>
        public static bool IsValid(string role) => All.Contains(role, StringComparer.OrdinalIgnoreCase);
    }
}
