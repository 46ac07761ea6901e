/*
 * Holds the club plan role names as string constants, with an All list used for validation and an
 * Officers list naming four leadership roles. Both checks compare without regard to case, so
 * "treasurer" counts as valid and as an officer.
 */
using System;
using System.Linq;

namespace NorraTia.Domain.Enums
{
    /// <summary>
    /// Constants for Club plan member roles.
    /// </summary>
    public static class ClubPlanRoles
    {
        public const string President = "President";
        public const string VicePresident = "VicePresident";
        public const string Secretary = "Secretary";
        public const string Treasurer = "Treasurer";
        public const string Moderator = "Moderator";
        public const string Admin = "Admin";
        public const string Member = "Member";
        public const string Guest = "Guest";
        public static readonly string[] All = { "President", "VicePresident", "Secretary", "Treasurer", "Moderator", "Admin", "Member", "Guest" };
        /// <summary>
        /// Officers is a subset of All, so any role that passes IsOfficer also passes IsValid;
        /// Moderator, Admin, Member and Guest are valid but not officers.
        /// </summary>
        public static readonly string[] Officers = { "President", "VicePresident", "Secretary", "Treasurer" };
        public static bool IsValid(string role) => All.Contains(role, StringComparer.OrdinalIgnoreCase);
        public static bool IsOfficer(string role) => Officers.Contains(role, StringComparer.OrdinalIgnoreCase);
    }
}
