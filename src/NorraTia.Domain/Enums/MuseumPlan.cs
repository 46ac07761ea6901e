/*
 * Defines string constants and lookup helpers for museum roles and for the dues, volunteer,
 * background-check, shift and membership-tier values attached to people. Each class pairs its
 * named constants with an All array and an IsValid check that ignores case. Most classes add one
 * predicate that groups values into a business state such as good standing or clear to work. The
 * single-status predicates compare with ==, so they expect the exact-cased constant, while the
 * list-based checks ignore case.
 */
using System;
using System.Linq;

namespace NorraTia.Domain.Enums
{
    /// <summary>
    /// Constants for Museum plan roles.
    /// </summary>
    public static class MuseumPlanRoles
    {
        public const string Director = "Director";
        public const string Curator = "Curator";
        public const string Registrar = "Registrar";
        public const string Archivist = "Archivist";
        public const string Educator = "Educator";
        public const string VolunteerCoordinator = "VolunteerCoordinator";
        public const string Staff = "Staff";
        public const string Volunteer = "Volunteer";
        public const string Docent = "Docent";
        public const string Intern = "Intern";
        /// <summary>
        /// All holds the ten role names. PaidStaff, with seven, and VolunteerRoles, with three,
        /// split it with no overlap, so every valid role passes exactly one of IsPaidStaff and
        /// IsVolunteerRole.
        /// </summary>
        public static readonly string[] All = { "Director", "Curator", "Registrar", "Archivist", "Educator", "VolunteerCoordinator", "Staff", "Volunteer", "Docent", "Intern" };
        public static readonly string[] PaidStaff = { "Director", "Curator", "Registrar", "Archivist", "Educator", "VolunteerCoordinator", "Staff" };
        public static readonly string[] VolunteerRoles = { "Volunteer", "Docent", "Intern" };
        /// <summary>
        /// All three role checks ignore case, so "docent" is valid and is a volunteer role; a
        /// string not in the lists, such as "Trustee", fails every check.
        /// </summary>
        public static bool IsValid(string role) => All.Contains(role, StringComparer.OrdinalIgnoreCase);
        public static bool IsPaidStaff(string role) => PaidStaff.Contains(role, StringComparer.OrdinalIgnoreCase);
        public static bool IsVolunteerRole(string role) => VolunteerRoles.Contains(role, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Dues payment status values.
    /// </summary>
    public static class DuesStatus
    {
        public const string Paid = "Paid";
        public const string Unpaid = "Unpaid";
        public const string Grace = "Grace";
        public const string Exempt = "Exempt";
        public const string Pending = "Pending";
        public static readonly string[] All = { "Paid", "Unpaid", "Grace", "Exempt", "Pending" };
        public static bool IsValid(string status) => All.Contains(status, StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Good standing means Paid, Grace or Exempt; Unpaid and Pending do not count. The
        /// comparison is ordinal and case-sensitive, so "paid" passes IsValid above yet returns
        /// false here.
        /// </summary>
        public static bool IsInGoodStanding(string status) => status == Paid || status == Grace || status == Exempt;
    }

    /// <summary>
    /// Volunteer status values.
    /// </summary>
    public static class VolunteerStatus
    {
        public const string Pending = "Pending";
        public const string Active = "Active";
        public const string Inactive = "Inactive";
        public const string Alumni = "Alumni";
        public const string Suspended = "Suspended";
        public static readonly string[] All = { "Pending", "Active", "Inactive", "Alumni", "Suspended" };
        public static bool IsValid(string status) => All.Contains(status, StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Only the exact value Active may log hours; Pending, Inactive, Alumni and Suspended all
        /// return false.
        /// </summary>
        public static bool CanLogHours(string status) => status == Active;
    }

    /// <summary>
    /// Background check status values.
    /// </summary>
    public static class BackgroundCheckStatus
    {
        public const string NotRequired = "NotRequired";
        public const string Pending = "Pending";
        public const string Passed = "Passed";
        public const string Failed = "Failed";
        public const string Expired = "Expired";
        public static readonly string[] All = { "NotRequired", "Pending", "Passed", "Failed", "Expired" };
        public static bool IsValid(string status) => All.Contains(status, StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// A person is clear to work when no check is required or the check passed. Pending, Failed
        /// and Expired return false, as does any differently cased spelling.
        /// </summary>
        public static bool IsClearToWork(string status) => status == NotRequired || status == Passed;
    }

    /// <summary>
    /// Volunteer shift status values.
    /// </summary>
    public static class ShiftStatus
    {
        public const string Scheduled = "Scheduled";
        public const string Confirmed = "Confirmed";
        public const string Completed = "Completed";
        public const string Cancelled = "Cancelled";
        public const string NoShow = "NoShow";
        public static readonly string[] All = { "Scheduled", "Confirmed", "Completed", "Cancelled", "NoShow" };
        public static bool IsValid(string status) => All.Contains(status, StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Scheduled and Confirmed shifts count as upcoming; Completed, Cancelled and NoShow do
        /// not.
        /// </summary>
        public static bool IsUpcoming(string status) => status == Scheduled || status == Confirmed;
    }

    /// <summary>
    /// Member tier values supporting the full member lifecycle.
    /// </summary>
    public static class MembershipTier
    {
        public const string Regular = "Regular";
        public const string Lifetime = "Lifetime";
        public const string Honorary = "Honorary";
        public const string Student = "Student";
        public const string Family = "Family";
        public const string Senior = "Senior";
        public const string Corporate = "Corporate";
        public static readonly string[] All = { "Regular", "Lifetime", "Honorary", "Student", "Family", "Senior", "Corporate" };
        public static bool IsValid(string tier) => All.Contains(tier, StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// The test is negative: it returns true for every string that is not exactly Lifetime or
        /// Honorary. So Regular, Student, Family, Senior and Corporate owe dues, and so would an
        /// unknown tier, null, or "lifetime" in lower case.
        /// </summary>
        public static bool RequiresDues(string tier) => tier != Lifetime && tier != Honorary;
    }
}
