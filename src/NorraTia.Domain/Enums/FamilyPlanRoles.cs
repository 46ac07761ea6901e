using System;
using System.Linq;

namespace NorraTia.Domain.Enums
{
    /// <summary>
    /// Constants for Family plan member roles.
    /// </summary>
    public static class FamilyPlanRoles
    {
        /// <summary>
        /// Family plan owner (procuring account holder).
        /// </summary>
        public const string Owner = "Owner";

        /// <summary>
        /// Adult family member (18+).
        /// </summary>
        public const string Adult = "Adult";

        /// <summary>
        /// Child family member (under 18).
        /// </summary>
        public const string Child = "Child";

        /// <summary>
        /// All valid role values.
        /// </summary>
        public static readonly string[] All = { Owner, Adult, Child };

        /// <summary>
        /// Check if a role value is valid.
        /// </summary>
        public static bool IsValid(string role) => All.Contains(role, StringComparer.OrdinalIgnoreCase);
    }
}
