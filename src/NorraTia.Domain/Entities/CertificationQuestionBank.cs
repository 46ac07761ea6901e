using System;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities
{
    /// <summary>
    /// Represents a question in the certification question bank for exams and knowledge checks.
    /// </summary>
    public class CertificationQuestionBank : BaseEntity
    {
        /// <summary>
        /// The certification definition this question belongs to.
        /// </summary>
        public Guid CertificationDefinitionId { get; private set; }

        /// <summary>
        /// Optional module ID if this is a knowledge check for a specific module.
        /// </summary>
        public Guid? ModuleId { get; private set; }

        /// <summary>
        /// The question text.
        /// </summary>
        public string QuestionText { get; private set; } = string.Empty;

        /// <summary>
        /// Type of question (SingleChoice, MultipleChoice, TrueFalse).
        /// </summary>
        public QuestionType QuestionType { get; private set; }

        /// <summary>
        /// JSON array of options for choice questions.
        /// </summary>
        public string OptionsJson { get; private set; } = "[]";

        /// <summary>
        /// JSON object indicating the correct answer(s).
        /// </summary>
        public string CorrectAnswerJson { get; private set; } = "{}";

        /// <summary>
        /// Explanation shown after answering.
        /// </summary>
        public string? ExplanationText { get; private set; }

        /// <summary>
        /// Difficulty level of the question.
        /// </summary>
        public QuestionDifficulty Difficulty { get; private set; } = QuestionDifficulty.Medium;

        /// <summary>
        /// Points awarded for correct answer.
        /// </summary>
        public int Points { get; private set; } = 1;

        /// <summary>
        /// Navigation property to the certification definition.
        /// </summary>
        public virtual CertificationDefinition CertificationDefinition { get; private set; } = null!;

        /// <summary>
        /// Navigation property to the module (if any).
        /// </summary>
        public virtual CertificationModule? Module { get; private set; }

        /// <summary>
        /// Category for organizing questions.
        /// </summary>
        public string? Category { get; private set; }

        /// <summary>
        /// Tags as comma-separated values.
        /// </summary>
        public string? Tags { get; private set; }

        /// <summary>
        /// Era this question relates to (for historical context).
        /// </summary>
        public string? Era { get; private set; }

        /// <summary>
        /// Optional image URL for the question.
        /// </summary>
        public string? ImageUrl { get; private set; }

        /// <summary>
        /// Optional audio URL for the question.
        /// </summary>
        public string? AudioUrl { get; private set; }

        /// <summary>
        /// Whether this question is active for use in exams.
        /// </summary>
        public bool IsActive { get; private set; } = true;

        /// <summary>
        /// Number of times this question has been used.
        /// </summary>
        public int TimesUsed { get; private set; }

        /// <summary>
        /// Number of times answered correctly.
        /// </summary>
        public int TimesCorrect { get; private set; }

        /// <summary>
        /// Average time in seconds to answer this question.
        /// </summary>
        public decimal? AverageTimeSeconds { get; private set; }

        /// <summary>
        /// Type of exam this question is for.
        /// </summary>
        public QuestionExamType ExamType { get; private set; }

        /// <summary>
        /// Private so questions are created through the typed factories.
        /// </summary>
        private CertificationQuestionBank() { }

        /// <summary>
        /// Creates a single-choice question.
        /// </summary>
        public static CertificationQuestionBank CreateSingleChoice(
            Guid certificationDefinitionId,
            string questionText,
            string optionsJson,
            string correctAnswerJson,
            string? explanationText = null,
            QuestionDifficulty difficulty = QuestionDifficulty.Medium)
        {
            // Only single-choice questions reject blank text; the other factories store whatever
            // text they are given.
            if (string.IsNullOrWhiteSpace(questionText))
                throw new ArgumentException("Question text is required", nameof(questionText));

            return new CertificationQuestionBank
            {
                CertificationDefinitionId = certificationDefinitionId,
                QuestionText = questionText,
                QuestionType = QuestionType.SingleChoice,
                OptionsJson = optionsJson,
                CorrectAnswerJson = correctAnswerJson,
                ExplanationText = explanationText,
                Difficulty = difficulty,
                ExamType = QuestionExamType.Written,
                CreatedAt = DateTime.UtcNow
            };
        }

        /// <summary>
        /// Creates a multiple-choice question.
        /// </summary>
        public static CertificationQuestionBank CreateMultipleChoice(
            Guid certificationDefinitionId,
            string questionText,
            string optionsJson,
            string correctAnswerJson,
            string? explanationText = null,
            QuestionDifficulty difficulty = QuestionDifficulty.Medium)
        {
            // Option and answer JSON are stored unvalidated; their shape is left to the caller.
            return new CertificationQuestionBank
            {
                CertificationDefinitionId = certificationDefinitionId,
                QuestionText = questionText,
                QuestionType = QuestionType.MultipleChoice,
                OptionsJson = optionsJson,
                CorrectAnswerJson = correctAnswerJson,
                ExplanationText = explanationText,
                Difficulty = difficulty,
                ExamType = QuestionExamType.Written,
                CreatedAt = DateTime.UtcNow
            };
        }

        /// <summary>
        /// Creates a true/false question.
        /// </summary>
        public static CertificationQuestionBank CreateTrueFalse(
            Guid certificationDefinitionId,
            string questionText,
            bool correctAnswer,
            string? explanationText = null,
            QuestionDifficulty difficulty = QuestionDifficulty.Easy)
        {
            // Options are fixed in the order True, False. The answer is written as a JSON boolean:
            // bool.ToString gives "True"/"False", and lower-casing produces valid JSON, e.g.
            // {"answer": true}.
            return new CertificationQuestionBank
            {
                CertificationDefinitionId = certificationDefinitionId,
                QuestionText = questionText,
                QuestionType = QuestionType.TrueFalse,
                OptionsJson = "[\"True\", \"False\"]",
                CorrectAnswerJson = $"{{\"answer\": {correctAnswer.ToString().ToLower()}}}",
                ExplanationText = explanationText,
                Difficulty = difficulty,
                ExamType = QuestionExamType.Written,
                CreatedAt = DateTime.UtcNow
            };
        }

        /// <summary>
        /// Creates a knowledge check question for a module.
        /// </summary>
        public static CertificationQuestionBank CreateKnowledgeCheck(
            Guid certificationDefinitionId,
            Guid moduleId,
            string questionText,
            QuestionType questionType,
            string optionsJson,
            string correctAnswerJson,
            string? explanationText = null)
        {
            // The only factory that sets ModuleId and marks the question as a KnowledgeCheck;
            // difficulty is fixed at Medium.
            return new CertificationQuestionBank
            {
                CertificationDefinitionId = certificationDefinitionId,
                ModuleId = moduleId,
                QuestionText = questionText,
                QuestionType = questionType,
                OptionsJson = optionsJson,
                CorrectAnswerJson = correctAnswerJson,
                ExplanationText = explanationText,
                Difficulty = QuestionDifficulty.Medium,
                ExamType = QuestionExamType.KnowledgeCheck,
                CreatedAt = DateTime.UtcNow
            };
        }

        /// <summary>
        /// Updates the categorization of the question.
        /// </summary>
        public void SetCategorization(string? category, string? tags, string? era)
        {
            Category = category;
            Tags = tags;
            Era = era;
            UpdatedAt = DateTime.UtcNow;
        }

        /// <summary>
        /// Sets media URLs for the question.
        /// </summary>
        public void SetMedia(string? imageUrl, string? audioUrl)
        {
            ImageUrl = imageUrl;
            AudioUrl = audioUrl;
            UpdatedAt = DateTime.UtcNow;
        }

        /// <summary>
        /// Updates the points for the question.
        /// </summary>
        public void SetPoints(int points)
        {
            Points = points;
            UpdatedAt = DateTime.UtcNow;
        }

        /// <summary>
        /// Records that this question was used in an exam.
        /// </summary>
        public void RecordUsage(bool answeredCorrectly, decimal timeSeconds)
        {
            // The counter is raised before the average is recomputed; the formula below depends on
            // TimesUsed already including this answer.
            TimesUsed++;
            if (answeredCorrectly)
                TimesCorrect++;

            // Update running average of time
            if (AverageTimeSeconds.HasValue)
            {
                // Restores the previous total and folds in the new time, e.g. an average of 20
                // over 3 uses plus a 40-second answer gives (20 * 3 + 40) / 4 = 25.
                AverageTimeSeconds = (AverageTimeSeconds.Value * (TimesUsed - 1) + timeSeconds) / TimesUsed;
            }
            else
            {
                // The first recorded time becomes the average directly, which avoids multiplying a
                // null value.
                AverageTimeSeconds = timeSeconds;
            }

            UpdatedAt = DateTime.UtcNow;
        }

        /// <summary>
        /// Calculates the success rate for this question.
        /// </summary>
        public decimal GetSuccessRate()
        {
            // An unused question reports 0 rather than dividing by zero, so 0 can mean either
            // "never used" or "never answered correctly".
            if (TimesUsed <= 0) return 0;
            // Percentage, e.g. 3 correct out of 4 uses gives 75. The decimal cast prevents integer
            // division.
            return (decimal)TimesCorrect / TimesUsed * 100;
        }

        /// <summary>
        /// Activates the question.
        /// </summary>
        public void Activate()
        {
            IsActive = true;
            UpdatedAt = DateTime.UtcNow;
        }

        /// <summary>
        /// Deactivates the question.
        /// </summary>
        public void Deactivate()
        {
            IsActive = false;
            UpdatedAt = DateTime.UtcNow;
        }
    }
}
