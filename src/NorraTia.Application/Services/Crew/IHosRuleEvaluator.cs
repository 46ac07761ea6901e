using NorraTia.Domain.Enums;

namespace NorraTia.Application.Services.Crew
{
    /// <summary>
    /// Hours-of-Service (HOS) rule evaluation across railroad eras.
    /// </summary>
    public interface IHosRuleEvaluator
    {
        /// <summary>
        /// Evaluates the hours-of-service rules for an era and the cumulative on-duty minutes of the
        /// current shift.
        /// </summary>
        /// <param name="era">Railroad era.</param>
        /// <param name="onDutyMinutes">Cumulative on-duty minutes.</param>
        HosRuleResult Evaluate(RailroadEra era, double onDutyMinutes);
    }
}
