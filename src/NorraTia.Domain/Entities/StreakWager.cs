/*
 * Models a bet that a user's streak will last a fixed number of days, with a tiered XP bonus for
 * winning. Place checks the duration and the current streak, looks up the bonus and sets a UTC
 * date window. The wager stays Active until one of ResolveWon, ResolveLost or Cancel moves it to a
 * final state. The read-only helpers compare today's UTC date with that window.
 */
using NorraTia.SharedKernel;
using NorraTia.Domain.Identity;

namespace NorraTia.Domain.Entities
{
    /// <summary>
    /// A streak wager — user bets their current streak on hitting a milestone.
    /// </summary>
    public class StreakWager : BaseEntity
    {
        public Guid UserId { get; private set; }
        public virtual ApplicationUser User { get; private set; } = null!;

        /// <summary>Wager duration in days: 3, 5, 7, 14, or 30</summary>
        public int WagerDays { get; private set; }

        /// <summary>Bonus XP for winning (varies by wager length)</summary>
        public int BonusXp { get; private set; }

        /// <summary>Streak value at time of wager placement</summary>
        public int StreakAtWagerTime { get; private set; }

        public DateTime StartDate { get; private set; }
        public DateTime EndDate { get; private set; }

        public StreakWagerStatus Status { get; private set; }
        public DateTime? ResolvedAt { get; private set; }
        public Guid OrganizationId { get; private set; }
        public int Week { get; private set; }
        public int Year { get; private set; }

        /// <summary>Wager reward tiers</summary>
        public static readonly Dictionary<int, int> WagerRewards = new()
        {
            { 3, 50 },
            { 5, 150 },
            { 7, 300 },
            { 14, 750 },
            { 30, 2000 }
        };

        /// <summary>Get available wager days</summary>
        public static readonly int[] ValidWagerDays = { 3, 5, 7, 14, 30 };

        private StreakWager() { } // EF Core

        /// <summary>
        /// Rejects any duration outside ValidWagerDays and any streak below 1, so each placed wager
        /// has a positive streak snapshot and a bonus from the reward table; for example, 7 days
        /// gives 300 XP.
        /// </summary>
        public static StreakWager Place(Guid userId, int wagerDays, int currentStreak)
        {
            if (!ValidWagerDays.Contains(wagerDays))
            {
                throw new ArgumentException($"Invalid wager duration: {wagerDays}. Must be one of: {string.Join(", ", ValidWagerDays)}");
            }

            if (currentStreak < 1)
            {
                throw new InvalidOperationException("Must have an active streak to place a wager.");
            }

            var bonusXp = WagerRewards.GetValueOrDefault(wagerDays, 50);

            // Both dates are taken at UTC midnight, so a 7-day wager placed at any hour on day D
            // runs from D to D+7.
            return new StreakWager
            {
                UserId = userId,
                WagerDays = wagerDays,
                BonusXp = bonusXp,
                StreakAtWagerTime = currentStreak,
                StartDate = DateTime.UtcNow.Date,
                EndDate = DateTime.UtcNow.Date.AddDays(wagerDays),
                Status = StreakWagerStatus.Active,
                CreatedAt = DateTime.UtcNow
            };
        }

        public void ResolveWon()
        {
            // All three transitions share this guard, so a wager leaves Active at most once; a
            // second resolve or cancel throws instead of overwriting the outcome.
            if (Status != StreakWagerStatus.Active)
            {
                throw new InvalidOperationException($"Cannot resolve wager in {Status} status.");
            }
            Status = StreakWagerStatus.Won;
            ResolvedAt = DateTime.UtcNow;
            UpdatedAt = DateTime.UtcNow;
        }

        public void ResolveLost()
        {
            if (Status != StreakWagerStatus.Active)
            {
                throw new InvalidOperationException($"Cannot resolve wager in {Status} status.");
            }
            Status = StreakWagerStatus.Lost;
            ResolvedAt = DateTime.UtcNow;
            UpdatedAt = DateTime.UtcNow;
        }

        public void Cancel()
        {
            if (Status != StreakWagerStatus.Active)
            {
                throw new InvalidOperationException($"Cannot cancel wager in {Status} status.");
            }
            Status = StreakWagerStatus.Cancelled;
            ResolvedAt = DateTime.UtcNow;
            UpdatedAt = DateTime.UtcNow;
        }

        /// <summary>
        /// Becomes true at UTC midnight of EndDate, so a 7-day wager from D counts as expired from
        /// the start of D+7.
        /// </summary>
        public bool IsExpired() => DateTime.UtcNow.Date >= EndDate;
        /// <summary>
        /// Whole days between today and EndDate, floored at 0 after expiry; with EndDate D+7 and
        /// today D+2 this gives 5.
        /// </summary>
        public int DaysRemaining => Math.Max(0, (EndDate - DateTime.UtcNow.Date).Days);
        public int ProgressPercent
        {
            get
            {
                // Guards the division below when WagerDays holds 0.
                if (WagerDays == 0) return 0;
                var elapsed = (DateTime.UtcNow.Date - StartDate).Days;
                // Truncates after scaling, so 3 elapsed days of 7 gives 300/7 = 42.86, reported as
                // 42; elapsed days past the end are capped at 100.
                return Math.Min(100, (int)((elapsed * 100.0) / WagerDays));
            }
        }
    }
}
