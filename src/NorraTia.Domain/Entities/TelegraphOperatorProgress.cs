using NorraTia.Domain.Entities;
using NorraTia.Domain.Identity;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

/// <summary>
/// Tracks a user's progress, rank, and statistics for the Train Dispatch Telegraph gamification system.
/// </summary>
public class TelegraphOperatorProgress : BaseEntity
{
    /// <summary>
    /// User who owns this progress record (1:1 relationship)
    /// </summary>
    public Guid UserId { get; set; }
    
    /// <summary>
    /// Navigation property to the user
    /// </summary>
    public virtual ApplicationUser User { get; set; } = null!;
    
    // Activity Counters
    
    /// <summary>
    /// Total number of wires sent (network messages)
    /// </summary>
    public int TotalWiresSent { get; set; }
    
    /// <summary>
    /// Total number of signals given (e.g. from Ghost Train or other signal adapters)
    /// </summary>
    public int TotalSignalsGiven { get; set; }
    
    /// <summary>
    /// Total number of signals received (when receiving operator completes trip using your signal)
    /// </summary>
    public int TotalSignalsReceived { get; set; }
    
    /// <summary>
    /// Total number of platform talk posts
    /// </summary>
    public int TotalPlatformTalkPosts { get; set; }
    
    /// <summary>
    /// Total number of routes published
    /// </summary>
    public int TotalRoutes { get; set; }
    
    /// <summary>
    /// Total number of wire connections made
    /// </summary>
    public int TotalConnections { get; set; }
    
    // Rank System
    
    /// <summary>
    /// Current rank based on wires sent
    /// </summary>
    public OperatorRank OperatorRank { get; set; }
    
    /// <summary>
    /// Date the current rank was achieved
    /// </summary>
    public DateTime? RankAchievedAt { get; set; }
    
    /// <summary>
    /// Wire count required for next rank (null if max rank)
    /// </summary>
    public int? NextRankAt { get; set; }
    
    // Achievements
    
    /// <summary>
    /// JSON array of achievement IDs earned (e.g. ["first_wire", "century_dispatcher", "loop_wizard"])
    /// </summary>
    public string? AchievementsJson { get; set; }
    
    // Streaks
    
    /// <summary>
    /// Current consecutive days of activity
    /// </summary>
    public int CurrentStreak { get; set; }
    
    /// <summary>
    /// Longest streak achieved
    /// </summary>
    public int LongestStreak { get; set; }
    
    /// <summary>
    /// Last date with activity (for streak calculation)
    /// </summary>
    public DateTime? LastActiveDate { get; set; }
    public Guid? ScenarioId { get; private set; }
    
    /// <summary>
    /// Create new default progress record for a user
    /// </summary>
    public static TelegraphOperatorProgress Create(Guid userId)
    {
        // NextRankAt of 10 matches the Trainee branch of UpdateRank. PublicId is the first 8 hex
        // characters of a new GUID, which makes it short but not guaranteed unique.
        return new TelegraphOperatorProgress
        {
            Id = Guid.NewGuid(),
            UserId = userId,
            OperatorRank = OperatorRank.Trainee,
            TotalWiresSent = 0,
            TotalSignalsGiven = 0,
            TotalSignalsReceived = 0,
            TotalPlatformTalkPosts = 0,
            TotalRoutes = 0,
            TotalConnections = 0,
            CurrentStreak = 0,
            LongestStreak = 0,
            NextRankAt = 10, // First rank threshold
            PublicId = Guid.NewGuid().ToString("N")[..8],
            CreatedAt = DateTime.UtcNow
        };
    }
    
    /// <summary>
    /// Increment wires sent counter and check promotion
    /// </summary>
    public void IncrementWiresSent()
    {
        // Only wires sent drive rank and streak. The other counters are plain setters and never
        // trigger either.
        TotalWiresSent++;
        UpdateRank();
        UpdateStreak();
    }
    
    /// <summary>
    /// Update rank based on wires sent
    /// </summary>
    private void UpdateRank()
    {
        // Thresholds run from the highest down, so the first match wins: 120 wires gives Agent
        // with NextRankAt 500, and 5000 or more gives BrassPounder with no next rank.
        var oldRank = OperatorRank;
        
        // Determine new rank based on thresholds
        if (TotalWiresSent >= 5000)
        {
            OperatorRank = OperatorRank.BrassPounder;
            NextRankAt = null; // Max rank
        }
        else if (TotalWiresSent >= 1000)
        {
            OperatorRank = OperatorRank.ChiefDispatcher;
            NextRankAt = 5000;
        }
        else if (TotalWiresSent >= 500)
        {
            OperatorRank = OperatorRank.Dispatcher;
            NextRankAt = 1000;
        }
        else if (TotalWiresSent >= 100)
        {
            OperatorRank = OperatorRank.Agent;
            NextRankAt = 500;
        }
        else if (TotalWiresSent >= 10)
        {
            OperatorRank = OperatorRank.Operator;
            NextRankAt = 100;
        }
        else
        {
            OperatorRank = OperatorRank.Trainee;
            NextRankAt = 10;
        }
        
        // Update rank achieved date if promoted
        if (oldRank != OperatorRank)
        {
            RankAchievedAt = DateTime.UtcNow;
        }
    }
    
    /// <summary>
    /// Update activity streak based on last active date
    /// </summary>
    private void UpdateStreak()
    {
        // Day boundaries are in UTC, so a user's streak day may not match their local calendar
        // day.
        var today = DateTime.UtcNow.Date;
        
        // If no last active date or gap > 1 day, reset streak
        if (!LastActiveDate.HasValue || 
            LastActiveDate.Value.Date < today.AddDays(-1))
        {
            CurrentStreak = 1;
            if (CurrentStreak > LongestStreak)
            {
                LongestStreak = CurrentStreak;
            }
        }
        // If exactly 1 day gap, increment streak
        else if (LastActiveDate.Value.Date == today.AddDays(-1))
        {
            // Active yesterday means the streak grows by one, for example from 4 to 5, and
            // LongestStreak follows it when exceeded.
            CurrentStreak++;
            if (CurrentStreak > LongestStreak)
            {
                LongestStreak = CurrentStreak;
            }
        }
        
        // A second activity on the same day matches neither branch, so the streak stays unchanged
        // but the date is still rewritten.
        LastActiveDate = today;
    }
}
