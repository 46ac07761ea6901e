using System;
using NorraTia.Domain.Enums;
using NorraTia.Domain.Identity;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities
{
    /// <summary>
    /// Represents a certification exam attempt (Written, Practical, or Oral).
    /// </summary>
    public class CertificationExam : BaseEntity
    {
        /// <summary>
        /// The certificate this exam is for.
        /// </summary>
        public Guid CertificateId { get; private set; }

        /// <summary>
        /// Navigation property to the certificate.
        /// </summary>
        public virtual Certificate Certificate { get; private set; } = null!;

        /// <summary>
        /// The user taking the exam.
        /// </summary>
        public Guid UserId { get; private set; }

        /// <summary>
        /// Navigation property to the user.
        /// </summary>
        public virtual ApplicationUser User { get; private set; } = null!;

        /// <summary>
        /// Type of exam.
        /// </summary>
        public CertificationExamType ExamType { get; private set; }

        /// <summary>
        /// When the exam was started.
        /// </summary>
        public DateTime StartedAt { get; private set; }

        /// <summary>
        /// When the exam was completed.
        /// </summary>
        public DateTime? CompletedAt { get; private set; }

        /// <summary>
        /// Exam status.
        /// </summary>
        public CertificationExamStatus Status { get; private set; }

        /// <summary>
        /// Time limit in minutes (for timed exams).
        /// </summary>
        public int? TimeLimitMinutes { get; private set; }

        /// <summary>
        /// Time spent on the exam in seconds.
        /// </summary>
        public int? TimeSpentSeconds { get; private set; }

        /// <summary>
        /// JSON array of questions presented (for written exams).
        /// </summary>
        public string QuestionsJson { get; private set; } = "[]";

        /// <summary>
        /// JSON array of answers submitted.
        /// </summary>
        public string? AnswersJson { get; private set; }

        /// <summary>
        /// Number of questions presented.
        /// </summary>
        public int TotalQuestions { get; private set; }

        /// <summary>
        /// Number of correct answers.
        /// </summary>
        public int CorrectAnswers { get; private set; }

        /// <summary>
        /// Score percentage.
        /// </summary>
        public decimal? Score { get; private set; }

        /// <summary>
        /// Passing score required.
        /// </summary>
        public decimal PassingScore { get; private set; } = 80.00m;

        /// <summary>
        /// Whether the exam was passed.
        /// </summary>
        public bool? Passed { get; private set; }

        /// <summary>
        /// JSON for practical exam scenarios and evaluations.
        /// </summary>
        public string? ScenariosJson { get; private set; }

        /// <summary>
        /// Number of scenarios presented (for practical exams).
        /// </summary>
        public int ScenarioCount { get; private set; }

        /// <summary>
        /// Scenarios passed (for practical exams).
        /// </summary>
        public int ScenariosPassed { get; private set; }

        /// <summary>
        /// IP address of the exam taker (for proctoring).
        /// </summary>
        public string? IpAddress { get; private set; }

        /// <summary>
        /// User agent string.
        /// </summary>
        public string? UserAgent { get; private set; }

        /// <summary>
        /// Proctor notes.
        /// </summary>
        public string? ProctorNotes { get; private set; }

        /// <summary>
        /// Whether the exam was flagged for review.
        /// </summary>
        public bool FlaggedForReview { get; private set; }

        /// <summary>
        /// Feedback provided to the user.
        /// </summary>
        public string? FeedbackJson { get; private set; }

        /// <summary>
        /// The user who reviewed the exam.
        /// </summary>
        public Guid? ReviewedByUserId { get; private set; }

        /// <summary>
        /// Navigation property to the reviewer.
        /// </summary>
        public virtual ApplicationUser? ReviewedBy { get; private set; }

        /// <summary>
        /// When the exam was reviewed.
        /// </summary>
        public DateTime? ReviewedAt { get; private set; }

        /// <summary>
        /// Which attempt number this is (1st, 2nd attempt, etc.).
        /// </summary>
        public int AttemptNumber { get; private set; } = 1;

        /// <summary>
        /// Parameterless and private so that only the static Start factories build an attempt; the
        /// persistence layer can still materialize rows through it.
        /// </summary>
        private CertificationExam() { }

        /// <summary>
        /// Starts a written exam.
        /// </summary>
        public static CertificationExam StartWrittenExam(
            Guid certificateId,
            Guid userId,
            string questionsJson,
            int totalQuestions,
            decimal passingScore,
            int attemptNumber,
            int? timeLimitMinutes = null,
            string? ipAddress = null,
            string? userAgent = null)
        {
            // Written attempts begin InProgress with no score; Score and Passed stay null until
            // SubmitAnswers or an override sets them, so a null Passed means "not yet graded", not
            // "failed".
            return new CertificationExam
            {
                CertificateId = certificateId,
                UserId = userId,
                ExamType = CertificationExamType.Written,
                Status = CertificationExamStatus.InProgress,
                StartedAt = DateTime.UtcNow,
                QuestionsJson = questionsJson,
                TotalQuestions = totalQuestions,
                PassingScore = passingScore,
                AttemptNumber = attemptNumber,
                TimeLimitMinutes = timeLimitMinutes,
                IpAddress = ipAddress,
                UserAgent = userAgent,
                CreatedAt = DateTime.UtcNow
            };
        }

        /// <summary>
        /// Starts a practical exam.
        /// </summary>
        public static CertificationExam StartPracticalExam(
            Guid certificateId,
            Guid userId,
            string scenariosJson,
            int scenarioCount,
            decimal passingScore,
            int attemptNumber)
        {
            // TotalQuestions mirrors ScenarioCount so that code reading TotalQuestions and
            // CorrectAnswers works for practical exams as for written ones. QuestionsJson keeps
            // its "[]" default here.
            return new CertificationExam
            {
                CertificateId = certificateId,
                UserId = userId,
                ExamType = CertificationExamType.Practical,
                Status = CertificationExamStatus.InProgress,
                StartedAt = DateTime.UtcNow,
                ScenariosJson = scenariosJson,
                ScenarioCount = scenarioCount,
                TotalQuestions = scenarioCount,
                PassingScore = passingScore,
                AttemptNumber = attemptNumber,
                CreatedAt = DateTime.UtcNow
            };
        }

        /// <summary>
        /// Starts an oral exam.
        /// </summary>
        public static CertificationExam StartOralExam(
            Guid certificateId,
            Guid userId,
            decimal passingScore,
            int attemptNumber)
        {
            // An oral exam is treated as a single question: TotalQuestions is 1 and CorrectAnswers
            // becomes 1 or 0 on the result. No time limit is set, so HasTimedOut always returns
            // false for it.
            return new CertificationExam
            {
                CertificateId = certificateId,
                UserId = userId,
                ExamType = CertificationExamType.Oral,
                Status = CertificationExamStatus.InProgress,
                StartedAt = DateTime.UtcNow,
                QuestionsJson = "[]",
                TotalQuestions = 1,
                PassingScore = passingScore,
                AttemptNumber = attemptNumber,
                CreatedAt = DateTime.UtcNow
            };
        }

        /// <summary>
        /// Records the result of an oral exam with the examiner's score.
        /// </summary>
        public void RecordOralResult(bool passed, decimal score, string? examinerNotes, int timeSpentSeconds)
        {
            // The examiner supplies both score and verdict, and they are stored as given; unlike
            // the written and practical paths, Passed is not derived from Score >= PassingScore,
            // so a score below the pass mark can still be recorded as passed.
            Score = score;
            Passed = passed;
            CorrectAnswers = passed ? 1 : 0;
            TimeSpentSeconds = timeSpentSeconds;
            // Examiner notes go into ProctorNotes and overwrite any reason left by an earlier
            // FlagForReview.
            ProctorNotes = examinerNotes;
            Status = CertificationExamStatus.Completed;
            CompletedAt = DateTime.UtcNow;
            UpdatedAt = DateTime.UtcNow;

            // Raised only after every field is set, so handlers see the finished attempt. Each
            // call adds another event; nothing here stops a second completion.
            AddDomainEvent(new CertificationExamCompletedEvent(this));
        }

        /// <summary>
        /// Submits answers for a written exam.
        /// </summary>
        public void SubmitAnswers(string answersJson, int correctAnswers, int timeSpentSeconds)
        {
            AnswersJson = answersJson;
            CorrectAnswers = correctAnswers;
            TimeSpentSeconds = timeSpentSeconds;
            // Score is a percentage of TotalQuestions, e.g. 17 correct of 20 gives 17 / 20 * 100 =
            // 85. The decimal cast comes first to avoid integer division (17 / 20 would be 0).
            // With zero questions the score is 0 rather than a division by zero. correctAnswers is
            // not checked against the total, so values above 100 are possible.
            Score = TotalQuestions > 0 ? (decimal)correctAnswers / TotalQuestions * 100 : 0;
            // Inclusive comparison: a score exactly equal to PassingScore (e.g. 80.00 against the
            // 80.00 default) passes.
            Passed = Score >= PassingScore;
            Status = CertificationExamStatus.Completed;
            CompletedAt = DateTime.UtcNow;
            UpdatedAt = DateTime.UtcNow;

            AddDomainEvent(new CertificationExamCompletedEvent(this));
        }

        /// <summary>
        /// Records practical exam results.
        /// </summary>
        public void RecordScenarioResults(string resultsJson, int scenariosPassed, int timeSpentSeconds)
        {
            // The incoming results replace the scenarios JSON given at start, so the original
            // scenario definitions are no longer kept on the entity.
            ScenariosJson = resultsJson;
            ScenariosPassed = scenariosPassed;
            // CorrectAnswers tracks ScenariosPassed so that the shared counters stay meaningful
            // for practical exams.
            CorrectAnswers = scenariosPassed;
            TimeSpentSeconds = timeSpentSeconds;
            // Same percentage rule as written exams but over ScenarioCount, e.g. 3 of 4 scenarios
            // gives 75, which fails the 80 default. Zero scenarios yields 0.
            Score = ScenarioCount > 0 ? (decimal)scenariosPassed / ScenarioCount * 100 : 0;
            Passed = Score >= PassingScore;
            Status = CertificationExamStatus.Completed;
            CompletedAt = DateTime.UtcNow;
            UpdatedAt = DateTime.UtcNow;

            AddDomainEvent(new CertificationExamCompletedEvent(this));
        }

        /// <summary>
        /// Flags the exam for review.
        /// </summary>
        public void FlagForReview(string? reason = null)
        {
            FlaggedForReview = true;
            // Overwrites existing proctor or examiner notes; calling with no reason clears them to
            // null.
            ProctorNotes = reason;
            UpdatedAt = DateTime.UtcNow;
        }

        /// <summary>
        /// Approves the exam (overrides automatic scoring if needed).
        /// </summary>
        public void Approve(Guid reviewerId, string? feedback = null)
        {
            // Records the reviewer only; Status, Score and Passed are left as they were.
            ReviewedByUserId = reviewerId;
            ReviewedAt = DateTime.UtcNow;
            FeedbackJson = feedback;
            UpdatedAt = DateTime.UtcNow;
        }

        /// <summary>
        /// Invalidates the exam.
        /// </summary>
        public void Invalidate(Guid reviewerId, string reason)
        {
            Status = CertificationExamStatus.Invalidated;
            ReviewedByUserId = reviewerId;
            ReviewedAt = DateTime.UtcNow;
            ProctorNotes = reason;
            // Forces a fail regardless of the computed score; Score itself is kept.
            Passed = false;
            UpdatedAt = DateTime.UtcNow;
        }

        /// <summary>
        /// Marks the exam as abandoned (timed out or user left).
        /// </summary>
        public void Abandon()
        {
            // Only the status and completion time change; any score already recorded stays on the
            // entity.
            Status = CertificationExamStatus.Abandoned;
            CompletedAt = DateTime.UtcNow;
            UpdatedAt = DateTime.UtcNow;
        }

        /// <summary>
        /// Checks if the exam has timed out.
        /// </summary>
        public bool HasTimedOut()
        {
            if (!TimeLimitMinutes.HasValue)
                return false;

            // Elapsed time is measured in UTC against StartedAt, which the factories set with
            // DateTime.UtcNow. It keeps growing after completion, so callers should check Status
            // as well.
            var elapsedMinutes = (DateTime.UtcNow - StartedAt).TotalMinutes;
            // Strictly greater: at exactly the limit the exam has not yet timed out.
            return elapsedMinutes > TimeLimitMinutes.Value;
        }
    }

    /// <summary>
    /// Domain event raised when a certification exam is completed.
    /// </summary>
    public class CertificationExamCompletedEvent : IDomainEvent
    {
        /// <summary>
        /// Holds a reference to the live entity, so handlers see its state at handling time, not a
        /// snapshot from when the event was raised.
        /// </summary>
        public CertificationExam Exam { get; }
        public DateTime OccurredAt { get; }

        public CertificationExamCompletedEvent(CertificationExam exam)
        {
            Exam = exam;
            OccurredAt = DateTime.UtcNow;
        }
    }
}
