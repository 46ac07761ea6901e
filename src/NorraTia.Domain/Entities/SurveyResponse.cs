/*
 * Stores one user's answer to a feedback survey, or a record that the survey was dismissed. Both
 * factories normalize the survey type first. The type then decides how Create clamps the score,
 * and whether the NPS and CSAT category helpers return a category or "N/A".
 */
using NorraTia.SharedKernel;
using System.ComponentModel.DataAnnotations;

namespace NorraTia.Domain.Entities
{
    /// <summary>
    /// Represents a survey response from a user (NPS, CSAT, etc.)
    /// </summary>
    public class SurveyResponse : BaseEntity, ITenantEntity
    {
        public Guid OrganizationId { get; set; }
        public Guid UserId { get; private set; }
        public string SurveyType { get; private set; } = string.Empty; // nps, csat, ces, custom
        public string? TriggerContext { get; private set; } // feature_discovery, milestone, etc.
        public int Score { get; private set; }
        public string? Verbatim { get; private set; }
        public string? PageUrl { get; private set; }
        public string? FeatureUsed { get; private set; }
        public int? SessionDuration { get; private set; } // in seconds
        public int? TimeToRespond { get; private set; } // in milliseconds
        public bool WasDismissed { get; private set; }
        public DateTime? DismissedAt { get; private set; }
        
        // Navigation properties
        public virtual Organization Organization { get; private set; } = null!;
        
        // EF Core constructor
        private SurveyResponse() { }
        
        // Factory method
        public static SurveyResponse Create(
            Guid organizationId,
            Guid userId,
            string surveyType,
            int score,
            string? verbatim = null,
            string? triggerContext = null,
            string? pageUrl = null,
            string? featureUsed = null,
            int? sessionDuration = null,
            int? timeToRespond = null)
        {
            // SurveyType is assigned in the initializer before SetScore runs below, because the
            // clamping range depends on the normalized type.
            var response = new SurveyResponse
            {
                OrganizationId = organizationId,
                UserId = userId,
                SurveyType = ValidateSurveyType(surveyType),
                TriggerContext = triggerContext,
                PageUrl = pageUrl,
                FeatureUsed = featureUsed,
                SessionDuration = sessionDuration,
                TimeToRespond = timeToRespond,
                WasDismissed = false,
                CreatedAt = DateTime.UtcNow
            };
            
            // For example, an nps score of 12 becomes 10 and a csat score of 0 becomes 1; custom
            // scores are kept unchanged.
            response.SetScore(score);
            // Whitespace around the free-text answer is removed; a null answer stays null.
            response.Verbatim = verbatim?.Trim();
            
            return response;
        }
        
        public static SurveyResponse CreateDismissed(
            Guid organizationId,
            Guid userId,
            string surveyType,
            string? triggerContext = null,
            string? pageUrl = null)
        {
            // Dismissed records store a score of 0 without going through SetScore, so the category
            // helpers read a dismissed nps row as Detractor and a dismissed csat row as
            // Dissatisfied.
            return new SurveyResponse
            {
                OrganizationId = organizationId,
                UserId = userId,
                SurveyType = ValidateSurveyType(surveyType),
                TriggerContext = triggerContext,
                PageUrl = pageUrl,
                Score = 0,
                WasDismissed = true,
                DismissedAt = DateTime.UtcNow,
                CreatedAt = DateTime.UtcNow
            };
        }
        
        private static string ValidateSurveyType(string surveyType)
        {
            var validTypes = new[] { "nps", "csat", "ces", "custom" };
            // Lower-cases the input and maps null or any unknown type to "custom", so "NPS"
            // becomes "nps" and "rating" becomes "custom".
            var normalized = surveyType?.ToLower() ?? "custom";
            return validTypes.Contains(normalized) ? normalized : "custom";
        }
        
        private void SetScore(int score)
        {
            // NPS: 0-10, CSAT: 1-5, CES: 1-7
            Score = SurveyType.ToLower() switch
            {
                "nps" => Math.Clamp(score, 0, 10),
                "csat" => Math.Clamp(score, 1, 5),
                "ces" => Math.Clamp(score, 1, 7),
                _ => score
            };
        }
        
        /// <summary>
        /// Gets the NPS category: Promoter (9-10), Passive (7-8), Detractor (0-6)
        /// </summary>
        public string GetNpsCategory()
        {
            if (SurveyType.ToLower() != "nps") return "N/A";
            
            // Arms are tested from top to bottom, so 9 and 10 are promoters, 7 and 8 are passives,
            // and anything lower, including 0, is a detractor.
            return Score switch
            {
                >= 9 => "Promoter",
                >= 7 => "Passive",
                _ => "Detractor"
            };
        }
        
        /// <summary>
        /// Gets satisfaction category for CSAT
        /// </summary>
        public string GetCsatCategory()
        {
            if (SurveyType.ToLower() != "csat") return "N/A";
            
            // Within the clamped 1 to 5 range, 4 and 5 count as satisfied, 3 as neutral, and 1 or
            // 2 as dissatisfied.
            return Score switch
            {
                >= 4 => "Satisfied",
                3 => "Neutral",
                _ => "Dissatisfied"
            };
        }
    }
}
