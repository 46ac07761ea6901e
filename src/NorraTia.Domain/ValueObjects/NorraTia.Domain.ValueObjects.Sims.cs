using System;
using System.Linq;

namespace NorraTia.Domain.ValueObjects
{
    /// <summary>
    /// NPC Personality: Traits assigned
    ///  to each NPC to create unique simulation
    /// scenarios
    /// </summary>
    public class NpcPersonality
    {
        /// <summary>
        /// Inclusive bounds for every trait, so both 0 and 100 are accepted and 101 or -1 are
        /// rejected.
        /// </summary>
        private const int MinScore = 0;
        private const int MaxScore = 100;
        private const int NeutralScore = 50;

        /// <summary>
        /// Tendency toward proceeding despite safety obstacles
        /// Low = cautious, High = cavalier
        /// </summary>
        public int RiskTolerance { get; private set; }

        /// <summary>
        /// Preference for speed versus careful methodology
        /// Low = methodical, High = fast
        /// </summary>
        public int EfficiencyFocus { get; private set; }

        /// <summary>
        /// Adherence to SOP and company policy
        /// Low = aggressively non-compliant, High = rule-bound
        /// </summary>
        public int RuleAdherence { get; private set; }

        /// <summary>
        /// How well the operator operates under pressure
        /// Low = panics easily, High = stays calm
        /// </summary>
        public int StressResistance { get; private set; }

        /// <summary>
        /// How readily the NPC works with others
        /// vs blocking
        /// Low = refuses team, High = collaborative
        /// </summary>
        public int Cooperation { get; private set; }

        /// <summary>
        /// How quickly the NPC adapts to
        ///  new procedures and lessons from training
        /// Low = slow learner, High = fast learner
        /// </summary>
        public int LearningSpeed { get; private set; }

        /// <summary>
        /// The private constructor forces callers through Create or Neutral, and the private
        /// setters keep every trait inside the 0 to 100 range afterwards.
        /// </summary>
        private NpcPersonality() { }

        /// <summary>
        /// Creates a new NPC personality profile with
        /// the specified trait scores.
        /// Each trait must be between 0 and 100.
        /// </summary>
        /// <param name="riskTolerance">Risk tolerance score (0-100).</param>
        /// <param name="efficiencyFocus">Efficiency focus score (0-100).</param>
        /// <param name="ruleAdherence">Rule adherence score (0-100).</param>
        /// <param name="stressResistance">Stress resistance score (0-100).</param>
        /// <param name="cooperation">Cooperation score (0-100).</param>
        /// <param name="learningSpeed">Learning speed score (0-100).</param>
        /// <returns>An <see cref="NpcPersonality"/> instance with the specified traits.</returns>
        public static NpcPersonality Create(
            int riskTolerance,
            int efficiencyFocus,
            int ruleAdherence,
            int stressResistance,
            int cooperation,
            int learningSpeed)
        {
            // Traits are checked one at a time in parameter order, so when several are out of
            // range the exception names only the first, for example riskTolerance before
            // learningSpeed.
            ValidateScore(
                riskTolerance, nameof(
                    riskTolerance));
            ValidateScore(
                efficiencyFocus, nameof(
                    efficiencyFocus));
            ValidateScore(
                ruleAdherence, nameof(
                    ruleAdherence));
            ValidateScore(
                stressResistance, nameof(
                    stressResistance));
            ValidateScore(
                cooperation,
                nameof(cooperation));
            ValidateScore(
                learningSpeed,
                nameof(learningSpeed));

            // Construction happens only after all six checks pass, so a half-valid profile is
            // never returned.
            return new NpcPersonality
            {
                RiskTolerance = riskTolerance,
                EfficiencyFocus = efficiencyFocus,
                RuleAdherence = ruleAdherence,
                StressResistance = stressResistance,
                Cooperation = cooperation,
                LearningSpeed = learningSpeed
            };
        }

        /// <summary>
        /// Creates a neutral personality with all traits at 50.
        /// </summary>
        /// <returns>A neutral <see cref="NpcPersonality"/> instance.</returns>
        public static NpcPersonality Neutral()
        {
            // Routing through Create means the neutral value is checked against the same bounds,
            // so it fails loudly if NeutralScore is ever moved outside MinScore to MaxScore.
            return Create(
                NeutralScore,
                NeutralScore,
                NeutralScore,
                NeutralScore,
                NeutralScore,
                NeutralScore);
        }

        private static void ValidateScore(
            int value,
            string paramName)
        {
            // The exception carries both the parameter name and the rejected value, for example
            // cooperation with 150, so the caller can see which trait failed.
            if (value < MinScore || 
                value > MaxScore)
                throw new ArgumentOutOfRangeException(
                    paramName,
                    value,
                    $"{paramName} must be between "
                    + $"{MinScore} and "
                    + $"{MaxScore}");
        }
    }
}
