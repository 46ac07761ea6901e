using System.Collections.Generic;
using NorraTia.Domain.Models.ScenarioEngine;

namespace NorraTia.Application.Interfaces
{
    /// <summary>
    /// Service for running branching training scenarios
    /// </summary>
    public interface IScenarioEngineService
    {
        /// <summary>
        /// Load a scenario from JSON definition
        /// </summary>
        ScenarioTemplate LoadScenario(string scenarioJson);

        /// <summary>
        /// Start a new scenario playthrough
        /// </summary>
        ScenarioPlayState StartScenario(ScenarioTemplate scenario);

        /// <summary>
        /// Process player choice and advance scenario
        /// </summary>
        ScenarioPlayState AdvanceScene(ScenarioPlayState state, string choiceId);

        /// <summary>
        /// Check if a choice is available based on world state
        /// </summary>
        bool IsChoiceAvailable(ScenarioPlayState state, ScenarioChoice choice);

        /// <summary>
        /// Interpolate scene text with world state variables
        /// </summary>
        string InterpolateText(string template, Dictionary<string, object> worldState);

        /// <summary>
        /// Evaluate mathematical expression with variables
        /// </summary>
        object EvaluateExpression(string expression, Dictionary<string, object> worldState);

        /// <summary>
        /// Check if scenario has reached an ending
        /// </summary>
        bool IsScenarioComplete(ScenarioPlayState state);

        /// <summary>
        /// Calculate final results and determine ending
        /// </summary>
        ScenarioEnding ResolveEnding(ScenarioPlayState state);

        /// <summary>
        /// Calculate final score from playthrough
        /// </summary>
        ScenarioPlayResult CalculateScore(ScenarioPlayState state);
    }
}
