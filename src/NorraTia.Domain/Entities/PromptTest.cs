/*
 * Records one run of a prompt version against test inputs, moving a string Status from "Pending"
 * through "Running" to "Completed" or "Failed". Create builds the pending record with CreatedAt
 * and UpdatedAt set to the current UTC time. Start, then MarkSuccess or MarkFailure, record the
 * outcome and refresh UpdatedAt. None of these methods reads the current Status, so the caller
 * decides the order in which they run.
 */
using System;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities
{
    /// <summary>
    /// Represents a test execution of a prompt version
    /// </summary>
    public class PromptTest : BaseEntity
    {
        public Guid PromptVersionId { get; set; }
        public virtual PromptVersion PromptVersion { get; set; }

        // Test Configuration
        public string TestName { get; set; } = string.Empty;
        public string? TestImageUrl { get; set; }
        public string? TestParameters { get; set; } // JSON of input parameters
        public string? ExpectedOutput { get; set; }

        // Test Execution
        public string Status { get; set; } = "Pending"; // Pending, Running, Completed, Failed
        public string? ActualOutput { get; set; }
        public string? ParsedResult { get; set; }

        // Performance Metrics
        public bool IsSuccessful { get; set; }
        public string? ValidationErrors { get; set; }
        public int? ProcessingTime { get; set; }
        public int? TokensUsed { get; set; }
        public decimal? Cost { get; set; }
        public string? PerformanceMetrics { get; set; } // JSON format

        // Factory method
        public static PromptTest Create(
            Guid promptVersionId,
            string testName,
            string? testImageUrl = null,
            string? testParameters = null,
            string? expectedOutput = null)
        {
            // Status is set to "Pending" here as well as by the property initializer, and
            // IsSuccessful keeps its default false until a Mark method runs.
            return new PromptTest
            {
                PromptVersionId = promptVersionId,
                TestName = testName,
                TestImageUrl = testImageUrl,
                TestParameters = testParameters,
                ExpectedOutput = expectedOutput,
                Status = "Pending",
                CreatedAt = DateTime.UtcNow,
                UpdatedAt = DateTime.UtcNow
            };
        }

        /// <summary>
        /// Only Status and UpdatedAt change here and no timing is captured, so ProcessingTime comes
        /// from the caller when it calls a Mark method.
        /// </summary>
        public void Start()
        {
            Status = "Running";
            UpdatedAt = DateTime.UtcNow;
        }

        /// <summary>
        /// Stores the output, parsed result and metrics of a passing run and sets IsSuccessful;
        /// ValidationErrors is not touched by this method.
        /// </summary>
        public void MarkSuccess(string actualOutput, string parsedResult, int processingTime, int tokensUsed, decimal cost)
        {
            Status = "Completed";
            IsSuccessful = true;
            ActualOutput = actualOutput;
            ParsedResult = parsedResult;
            ProcessingTime = processingTime;
            TokensUsed = tokensUsed;
            Cost = cost;
            UpdatedAt = DateTime.UtcNow;
        }

        /// <summary>
        /// Failure counterpart of MarkSuccess: it stores validation errors instead of a parsed
        /// result and leaves ParsedResult unchanged, while still recording time, tokens and cost
        /// for the run.
        /// </summary>
        public void MarkFailure(string actualOutput, string validationErrors, int processingTime, int tokensUsed, decimal cost)
        {
            Status = "Failed";
            IsSuccessful = false;
            ActualOutput = actualOutput;
            ValidationErrors = validationErrors;
            ProcessingTime = processingTime;
            TokensUsed = tokensUsed;
            Cost = cost;
            UpdatedAt = DateTime.UtcNow;
        }
    }
}
