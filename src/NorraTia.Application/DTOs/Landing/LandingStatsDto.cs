/*
 * Carries the counts shown on a landing page, plus five founding-member slot groups that each
 * report used against total.
 */
namespace NorraTia.Application.DTOs.Landing;

public class FoundingMemberSlots
{
    public int Used { get; set; }
    public int Total { get; set; }
    /// <summary>
    /// Renders as used/total, so 3 used of 10 gives "3/10".
    /// </summary>
    public string DisplayText => $"{Used}/{Total}";
    /// <summary>
    /// Casting Total to double avoids integer division: 3 of 10 gives 30.0, and a Total of zero
    /// returns 0 instead of dividing by zero.
    /// </summary>
    public double PercentageUsed => Total > 0 ? (Used / (double)Total) * 100 : 0;
}

public class LandingStatsDto
{
    public int TotalVisitors { get; set; }
    public int ActiveVisitors { get; set; }
    public int TotalUsers { get; set; }
    public int TotalOrganizations { get; set; }
    public int TotalMuseums { get; set; }
    public int TotalPosts { get; set; }
    /// <summary>
    /// Each slot group is created up front, so a newly built instance has no null groups.
    /// </summary>
    public FoundingMemberSlots CollectorSlots { get; set; } = new();
    public FoundingMemberSlots FamilySlots { get; set; } = new();
    public FoundingMemberSlots ProSlots { get; set; } = new();
    public FoundingMemberSlots ClubSlots { get; set; } = new();
    public FoundingMemberSlots MuseumSlots { get; set; } = new();
}
