/*
 * Head-to-head quiz challenge between two organizations, stored as a string-status state machine.
 * Create starts it as Pending with a 24-hour ExpiresAt. Accept, AcceptByOpponent or Decline move
 * it out of Pending. Each side then submits results independently, and whichever submission
 * arrives second sees the other side's completion timestamp and calls DetermineWinner. Expire and
 * Cancel set their status unconditionally.
 */
using System;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities
{
    /// <summary>
    /// Represents a head-to-head training challenge between organizations.
    /// </summary>
    public class TrainingChallenge : BaseEntity, ITenantEntity
    {
        public Guid OrganizationId { get; set; }
        public Guid ChallengerId { get; private set; } // Organization starting challenge
        public Guid? OpponentId { get; private set; } // Organization being challenged (null for open challenges)
        
        public Guid? CertificationDefinitionId { get; private set; } // Specific cert or null for general
        
        public string Status { get; private set; } = "Pending"; // Pending, Accepted, Declined, Expired, ChallengerDone, OpponentDone, Completed, Cancelled
        public string ChallengeType { get; private set; } = "HeadToHead";
        public int QuestionCount { get; private set; } = 5;
        public int TimeLimitSeconds { get; private set; } = 30;
        
        public string? QuestionsJson { get; private set; } // Serialized list of question GUIDs shared by both
        
        // Results (populated when completed)
        public int? ChallengerScore { get; private set; }
        public int? OpponentScore { get; private set; }
        public int? ChallengerCorrectCount { get; private set; }
        public int? OpponentCorrectCount { get; private set; }
        public int? ChallengerTimeMs { get; private set; } // Total time taken by challenger
        public int? OpponentTimeMs { get; private set; } // Total time taken by opponent
        
        public Guid? WinnerId { get; private set; } // null for draw
        public bool IsDraw { get; private set; }
        
        public int? XpRewardChallenger { get; private set; }
        public int? XpRewardOpponent { get; private set; }
        
        public DateTime? ChallengerCompletedAt { get; private set; }
        public DateTime? OpponentCompletedAt { get; private set; }
        public DateTime? ExpiresAt { get; private set; } // For pending challenges
        public DateTime? CompletedAt { get; private set; }

        // Navigation
        public virtual CertificationDefinition? CertificationDefinition { get; set; }

        private TrainingChallenge() { }

        public static TrainingChallenge Create(
            Guid organizationId,
            Guid challengerId,
            Guid? opponentId,
            Guid? certificationDefinitionId,
            int questionCount = 5,
            int timeLimitSeconds = 30,
            string? questionsJson = null)
        {
            // Both branches yield "Pending", so open and targeted challenges start in the same
            // state. ExpiresAt is only recorded, and nothing in this class compares it to the
            // clock.
            return new TrainingChallenge
            {
                OrganizationId = organizationId,
                ChallengerId = challengerId,
                OpponentId = opponentId,
                CertificationDefinitionId = certificationDefinitionId,
                Status = opponentId.HasValue ? "Pending" : "Pending",
                QuestionCount = questionCount,
                TimeLimitSeconds = timeLimitSeconds,
                QuestionsJson = questionsJson,
                ExpiresAt = DateTime.UtcNow.AddHours(24),
                CreatedAt = DateTime.UtcNow
            };
        }

        /// <summary>
        /// Accept leaves OpponentId unchanged. AcceptByOpponent is the path that fills in an open
        /// challenge's opponent.
        /// </summary>
        public void Accept()
        {
            if (Status != "Pending")
                throw new InvalidOperationException("Challenge can only be accepted when pending.");
            Status = "Accepted";
            UpdatedAt = DateTime.UtcNow;
        }

        /// <summary>
        /// The only self-challenge guard is here. Any existing OpponentId is overwritten by the
        /// accepting organization.
        /// </summary>
        public void AcceptByOpponent(Guid opponentId)
        {
            if (Status != "Pending")
                throw new InvalidOperationException("Challenge can only be accepted when pending.");
            if (opponentId == ChallengerId)
                throw new InvalidOperationException("Cannot challenge yourself.");
            OpponentId = opponentId;
            Status = "Accepted";
            UpdatedAt = DateTime.UtcNow;
        }

        public void Decline()
        {
            if (Status != "Pending")
                throw new InvalidOperationException("Challenge can only be declined when pending.");
            Status = "Declined";
            UpdatedAt = DateTime.UtcNow;
        }

        /// <summary>
        /// No status check is made, so results are stored even if the challenge was never accepted.
        /// The completion timestamps, not the status, decide the outcome. If the opponent finished
        /// first, this call completes the challenge; otherwise it parks it in ChallengerDone.
        /// </summary>
        public void SubmitChallengerResults(int correctCount, int score, int timeMs)
        {
            ChallengerCorrectCount = correctCount;
            ChallengerScore = score;
            ChallengerTimeMs = timeMs;
            ChallengerCompletedAt = DateTime.UtcNow;
            UpdatedAt = DateTime.UtcNow;
            
            if (OpponentCompletedAt.HasValue)
                DetermineWinner();
            else
                Status = "ChallengerDone";
        }

        /// <summary>
        /// This mirrors SubmitChallengerResults. If the challenger already has a completion time,
        /// both results are present and the winner is decided now; otherwise the status becomes
        /// OpponentDone.
        /// </summary>
        public void SubmitOpponentResults(int correctCount, int score, int timeMs)
        {
            OpponentCorrectCount = correctCount;
            OpponentScore = score;
            OpponentTimeMs = timeMs;
            OpponentCompletedAt = DateTime.UtcNow;
            UpdatedAt = DateTime.UtcNow;
            
            if (ChallengerCompletedAt.HasValue)
                DetermineWinner();
            else
                Status = "OpponentDone";
        }

        /// <summary>
        /// There is no guard on the current status, so this overwrites any state, including
        /// Completed.
        /// </summary>
        public void Expire()
        {
            Status = "Expired";
            UpdatedAt = DateTime.UtcNow;
        }

        /// <summary>
        /// This is unconditional like Expire, and it leaves any recorded results and winner
        /// untouched.
        /// </summary>
        public void Cancel()
        {
            Status = "Cancelled";
            UpdatedAt = DateTime.UtcNow;
        }

        /// <summary>
        /// XP values are stored as given and are not derived from the scores or the winner here.
        /// </summary>
        public void SetXpRewards(int challengerXp, int opponentXp)
        {
            XpRewardChallenger = challengerXp;
            XpRewardOpponent = opponentXp;
            UpdatedAt = DateTime.UtcNow;
        }

        /// <summary>
        /// Score decides first, and elapsed time breaks ties. For example, scores 80 and 80 with
        /// times 45000 ms and 52000 ms make the challenger the winner. If both scores and times are
        /// equal, IsDraw is set and WinnerId stays null.
        /// </summary>
        private void DetermineWinner()
        {
            Status = "Completed";
            CompletedAt = DateTime.UtcNow;

            // A missing score counts as 0, so a side with no recorded score loses to any positive
            // score.
            var challengerFinalScore = ChallengerScore ?? 0;
            var opponentFinalScore = OpponentScore ?? 0;

            if (challengerFinalScore > opponentFinalScore)
            {
                WinnerId = ChallengerId;
            }
            else if (opponentFinalScore > challengerFinalScore)
            {
                WinnerId = OpponentId;
            }
            else
            {
                // Scores tied — check time as tiebreaker
                var challengerTime = ChallengerTimeMs ?? int.MaxValue;
                // A missing time counts as int.MaxValue, so in a score tie a side with no time
                // loses to one with any time. If both times are missing, the result is a draw.
                var opponentTime = OpponentTimeMs ?? int.MaxValue;

                if (challengerTime < opponentTime)
                    WinnerId = ChallengerId;
                else if (opponentTime < challengerTime)
                    WinnerId = OpponentId;
                else
                    IsDraw = true;
            }
        }
    }
}
