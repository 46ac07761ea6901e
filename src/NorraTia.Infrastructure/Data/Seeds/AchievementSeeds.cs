/*
 * Builds the default set of achievement definitions for one organization as Achievement objects,
 * for a caller to save. Twenty entries are created in seven category strings: Sessions, Streaks,
 * Points, DailyPuzzles, Certifications, Founding and Social. Each entry pairs a unique code with a
 * small criteria string whose type key names the measure. Most entries also carry one threshold
 * key (count, days, points, rank or level). Nothing here reads or writes the database.
 */
using NorraTia.Domain.Entities;

namespace NorraTia.Infrastructure.Data.Seeds;

/// <summary>
/// Static and stateless, so every call builds its definitions from scratch and no instances are
/// shared between organizations.
/// </summary>
public static class AchievementSeeds
{
    /// <summary>
    /// A new list and new entity objects are created on each call, so the caller may change or
    /// filter them freely. Every entry gets the same organizationId, and calling twice for one
    /// organization yields two separate sets with the same codes. Three criteria have no threshold
    /// key at all: daily_puzzle_perfect, certification_all_types and founding_member. Rewards in
    /// the Sessions ladder run 100, 250, 500 and 1000 for 1, 10, 50 and 100 sessions.
    /// FOUNDING_MEMBER is tier 5 for 5000 points, the same reward as STREAK_100, but passes false
    /// for the final flag. The "Special" group comment covers two entries in different categories,
    /// Founding and Social.
    /// </summary>
    public static List<Achievement> GetDefaultAchievements(Guid organizationId)
    {
        // Arguments per entry are code, name, description, category, reward points, a criteria
        // string, organization, tier from 1 to 5, and a flag. The criteria strings use single
        // quotes, which AchievementProgressService reads as double quotes. Within a category the
        // tier rises with the threshold and the reward, for example STREAK_3 is tier 1 for 150 and
        // STREAK_100 is tier 5 for 5000. Tiers are not contiguous: Streaks skips 3 and Points uses
        // 1, 3 and 5. Only STREAK_100 and POINTS_100000 pass true for the final flag.
        return new List<Achievement>
        {
            // Session Milestones
            Achievement.Create("FIRST_SESSION", "Getting Started", "Complete your first operations session",
                "Sessions", 100, "{'type':'session_count','count':1}", organizationId, 1, false),
            Achievement.Create("SESSION_10", "Operator", "Complete 10 operations sessions",
                "Sessions", 250, "{'type':'session_count','count':10}", organizationId, 2, false),
            Achievement.Create("SESSION_50", "Veteran Operator", "Complete 50 operations sessions",
                "Sessions", 500, "{'type':'session_count','count':50}", organizationId, 3, false),
            Achievement.Create("SESSION_100", "Master Operator", "Complete 100 operations sessions",
                "Sessions", 1000, "{'type':'session_count','count':100}", organizationId, 4, false),
            
            // Streaks
            Achievement.Create("STREAK_3", "On a Roll", "Maintain a 3-day streak",
                "Streaks", 150, "{'type':'current_streak','days':3}", organizationId, 1, false),
            Achievement.Create("STREAK_7", "Week Warrior", "Maintain a 7-day streak",
                "Streaks", 300, "{'type':'current_streak','days':7}", organizationId, 2, false),
            Achievement.Create("STREAK_30", "Monthly Dedication", "Maintain a 30-day streak",
                "Streaks", 1000, "{'type':'current_streak','days':30}", organizationId, 4, false),
            Achievement.Create("STREAK_100", "Legend", "Maintain a 100-day streak",
                "Streaks", 5000, "{'type':'current_streak','days':100}", organizationId, 5, true),
            
            // Points
            Achievement.Create("POINTS_1000", "Rising Star", "Earn 1,000 total points",
                "Points", 100, "{'type':'total_points','points':1000}", organizationId, 1, false),
            Achievement.Create("POINTS_10000", "Point Master", "Earn 10,000 total points",
                "Points", 500, "{'type':'total_points','points':10000}", organizationId, 3, false),
            Achievement.Create("POINTS_100000", "Elite Operator", "Earn 100,000 total points",
                "Points", 2500, "{'type':'total_points','points':100000}", organizationId, 5, true),
            
            // Daily Puzzles
            Achievement.Create("DAILY_FIRST", "Puzzle Solver", "Complete your first daily puzzle",
                "DailyPuzzles", 100, "{'type':'daily_puzzle_count','count':1}", organizationId, 1, false),
            Achievement.Create("DAILY_7", "Puzzle Enthusiast", "Complete 7 daily puzzles",
                "DailyPuzzles", 250, "{'type':'daily_puzzle_count','count':7}", organizationId, 2, false),
            Achievement.Create("DAILY_FIRST_PLACE", "Speed Demon", "Finish #1 on a daily puzzle leaderboard",
                "DailyPuzzles", 500, "{'type':'daily_puzzle_rank','rank':1}", organizationId, 3, false),
            Achievement.Create("DAILY_PERFECT", "Perfectionist", "Complete a puzzle in optimal moves and time",
                "DailyPuzzles", 750, "{'type':'daily_puzzle_perfect'}", organizationId, 4, false),
            
            // Certification
            Achievement.Create("CERT_FIRST", "Certified", "Earn your first operator certification",
                "Certifications", 200, "{'type':'certification_count','count':1}", organizationId, 1, false),
            Achievement.Create("CERT_ALL_TYPES", "Jack of All Trades", "Earn certifications in all operator roles",
                "Certifications", 1000, "{'type':'certification_all_types'}", organizationId, 4, false),
            Achievement.Create("CERT_LEVEL_10", "Master Certified", "Reach level 10 in any certification",
                "Certifications", 1500, "{'type':'certification_level','level':10}", organizationId, 5, false),
            
            // Special
            Achievement.Create("FOUNDING_MEMBER", "Founding Member", "One of the first 500 members of NorraTia",
                "Founding", 5000, "{'type':'founding_member'}", organizationId, 5, false),
            Achievement.Create("SOCIAL_SHARE_FIRST", "Show and Tell", "Share your first achievement",
                "Social", 50, "{'type':'social_share','count':1}", organizationId, 1, false)
        };
    }
}
