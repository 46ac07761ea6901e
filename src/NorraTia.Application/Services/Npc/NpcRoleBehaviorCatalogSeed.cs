/*
 * Produces the fixed seed rows for the NPC role behaviour catalog, with one NpcRoleBehaviorCatalog
 * for each role and era pairing. Build walks the era arrays role by role and passes each row's
 * literal values to Make. Make adds the settings every row shares (the Cadence JSON and a Novice
 * default skill level) and then calls NpcRoleBehaviorCatalog.Create. Rows come out in a fixed
 * order: Engineer, Conductor, Brakeman, Hostler, Dispatcher, Yardmaster, Trainmaster, and within
 * each role in the order of the era array that role loops over.
 */
using System.Collections.Generic;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;

namespace NorraTia.Application.Services.Npc;

/// <summary>
/// Canonical role × era catalog seed data.
/// 32 rows = 6 roles × 5 eras + 2 steam-only Brakeman rows.
/// </summary>
public static class NpcRoleBehaviorCatalogSeed
{
    /// <summary>The default cadence string used by every seed row.</summary>
    private const string Cadence = "{\"warmupEvery\":25,\"warmupUntilStep\":200,\"steadyEvery\":100}";

    /// <summary>
    /// The order of this array sets the row order for every all-era role, and its five entries give
    /// the five rows per role that the row count relies on.
    /// </summary>
    private static readonly RailroadEra[] AllEras =
    {
        RailroadEra.SteamNineteenthCentury,
        RailroadEra.SteamTwentiethCentury,
        RailroadEra.DieselManual,
        RailroadEra.DieselSemiAuto,
        RailroadEra.DieselFullyAuto,
    };

    /// <summary>
    /// Limits Brakeman to two rows. The risk-aversion choice in that loop gives 0.40 to every entry
    /// that is not SteamNineteenthCentury, so any era added here would also get 0.40.
    /// </summary>
    private static readonly RailroadEra[] SteamEras =
    {
        RailroadEra.SteamNineteenthCentury,
        RailroadEra.SteamTwentiethCentury,
    };

    /// <summary>
    /// This is an iterator, so nothing is created until the sequence is enumerated. Each new
    /// enumeration re-runs every Make call, so a caller that enumerates twice calls
    /// NpcRoleBehaviorCatalog.Create twice for all 32 rows. Materialise the result once, for
    /// example with ToList, if the same objects must be reused.
    /// </summary>
    public static IEnumerable<NpcRoleBehaviorCatalog> Build()
    {
        // ----- Engineer (All Eras) — 5 rows -----
        foreach (var era in AllEras)
        {
            // Here, as for Conductor, Hostler, Yardmaster and Trainmaster, the weights, menu,
            // skills and risk value are the same in every era. Only the era and the interpolated
            // description change, for example "Engineer DieselManual: operating-decisions role."
            yield return Make(
                roleCode: "Engineer",
                era: era,
                authority: NpcAuthorityLevel.Observational,
                riskAversion: 0.45m,
                weightsJson: "{\"riskTolerance\":75,\"efficiencyFocus\":70,\"ruleAdherence\":75,\"stressResistance\":80,\"cooperation\":60,\"learningSpeed\":55}",
                menuJson: "[{\"decisionPoint\":\"approaching_speed_restriction\",\"options\":[\"aggressive_brake\",\"early_brake\",\"request_clarification\"]}]",
                baselineSkillSetJson: "[{\"path\":\"engineer/braking\",\"name\":\"Smooth braking\",\"description\":\"Brake early with a buffer at the marker.\",\"importance\":7},{\"path\":\"engineer/signal-response\",\"name\":\"Signal aspect discipline\",\"description\":\"Match throttle and brake to the displayed aspect.\",\"importance\":8}]",
                description: $"Engineer {era}: operating-decisions role.");
        }

        // ----- Conductor (All Eras) — 5 rows -----
        foreach (var era in AllEras)
        {
            yield return Make(
                roleCode: "Conductor",
                era: era,
                authority: NpcAuthorityLevel.Observational,
                riskAversion: 0.55m,
                weightsJson: "{\"riskTolerance\":50,\"efficiencyFocus\":65,\"ruleAdherence\":85,\"stressResistance\":70,\"cooperation\":80,\"learningSpeed\":60}",
                menuJson: "[{\"decisionPoint\":\"car_paperwork_review\",\"options\":[\"accept_as_listed\",\"flag_discrepancy\",\"hold_for_correction\"]}]",
                baselineSkillSetJson: "[{\"path\":\"conductor/waybill-review\",\"name\":\"Waybill review\",\"description\":\"Reconcile the car list against the waybills before departure.\",\"importance\":8}]",
                description: $"Conductor {era}: coordination + paperwork role.");
        }

        // ----- Brakeman (Eras 1 + 2 only) — 2 rows -----
        foreach (var era in SteamEras)
        {
            // Risk aversion varies by era: SteamNineteenthCentury gets 0.30, and
            // SteamTwentiethCentury, the only other SteamEras entry, gets 0.40.
            yield return Make(
                roleCode: "Brakeman",
                era: era,
                authority: NpcAuthorityLevel.Observational,
                riskAversion: era == RailroadEra.SteamNineteenthCentury ? 0.30m : 0.40m,
                weightsJson: "{\"riskTolerance\":80,\"efficiencyFocus\":55,\"ruleAdherence\":85,\"stressResistance\":88,\"cooperation\":82,\"learningSpeed\":45}",
                menuJson: "[{\"decisionPoint\":\"brake_application\",\"options\":[\"set_brakes_at_signal\",\"ride_for_visibility\",\"request_relief\"]}]",
                baselineSkillSetJson: "[{\"path\":\"brakeman/handbrake\",\"name\":\"Handbrake application\",\"description\":\"Set retainers and handbrakes on the grade per the rulebook.\",\"importance\":9}]",
                description: $"Brakeman {era}: gameplay-pillar manual-brake role (steam eras only).");
        }

        // ----- Hostler (All Eras) — 5 rows -----
        foreach (var era in AllEras)
        {
            yield return Make(
                roleCode: "Hostler",
                era: era,
                authority: NpcAuthorityLevel.Observational,
                riskAversion: 0.55m,
                weightsJson: "{\"riskTolerance\":50,\"efficiencyFocus\":85,\"ruleAdherence\":70,\"stressResistance\":65,\"cooperation\":80,\"learningSpeed\":60}",
                menuJson: "[{\"decisionPoint\":\"locomotive_positioning\",\"options\":[\"spot_for_consist_build\",\"park_for_servicing\",\"return_to_engine_house\"]}]",
                baselineSkillSetJson: "[{\"path\":\"hostler/spotting\",\"name\":\"Engine spotting\",\"description\":\"Position power efficiently for the next outbound.\",\"importance\":6}]",
                description: $"Hostler {era}: yard servicing role.");
        }

        // ----- Dispatcher (All Eras) — 5 rows -----
        foreach (var era in AllEras)
        {
            // The test compares the enum's underlying integers, so it follows RailroadEra's
            // numeric order rather than the AllEras order. DieselSemiAuto itself gets 0.70, as
            // does every era whose value is at least DieselSemiAuto's; eras with smaller values
            // get 0.65.
            yield return Make(
                roleCode: "Dispatcher",
                era: era,
                authority: NpcAuthorityLevel.Decisional,
                riskAversion: (int)era >= (int)RailroadEra.DieselSemiAuto ? 0.70m : 0.65m,
                weightsJson: "{\"riskTolerance\":40,\"efficiencyFocus\":78,\"ruleAdherence\":88,\"stressResistance\":82,\"cooperation\":75,\"learningSpeed\":62}",
                menuJson: "[{\"decisionPoint\":\"meet_arrangement\",\"options\":[\"superior_train_priority\",\"timetable_default\",\"extra_time_buffer\"]}]",
                baselineSkillSetJson: "[{\"path\":\"dispatcher/meet-planning\",\"name\":\"Meet planning\",\"description\":\"Arrange opposing-train meets without fouling the main.\",\"importance\":9}]",
                description: $"Dispatcher {era}: territory-control role.");
        }

        // ----- Yardmaster (All Eras) — 5 rows -----
        foreach (var era in AllEras)
        {
            // Dispatcher, Yardmaster and Trainmaster are seeded with Decisional authority, while
            // Engineer, Conductor, Brakeman and Hostler are Observational.
            yield return Make(
                roleCode: "Yardmaster",
                era: era,
                authority: NpcAuthorityLevel.Decisional,
                riskAversion: 0.55m,
                weightsJson: "{\"riskTolerance\":50,\"efficiencyFocus\":85,\"ruleAdherence\":75,\"stressResistance\":80,\"cooperation\":85,\"learningSpeed\":60}",
                menuJson: "[{\"decisionPoint\":\"classification_priority\",\"options\":[\"priority_train_first\",\"fifo\",\"heaviest_first\"]}]",
                baselineSkillSetJson: "[{\"path\":\"yardmaster/classification\",\"name\":\"Classification strategy\",\"description\":\"Sequence cuts to minimise re-handling on the bowl.\",\"importance\":8}]",
                description: $"Yardmaster {era}: classification-supervision role.");
        }

        // ----- Trainmaster (All Eras) — 5 rows -----
        foreach (var era in AllEras)
        {
            yield return Make(
                roleCode: "Trainmaster",
                era: era,
                authority: NpcAuthorityLevel.Decisional,
                riskAversion: 0.60m,
                weightsJson: "{\"riskTolerance\":45,\"efficiencyFocus\":75,\"ruleAdherence\":85,\"stressResistance\":80,\"cooperation\":85,\"learningSpeed\":75}",
                menuJson: "[{\"decisionPoint\":\"crew_assignment\",\"options\":[\"regular_crew\",\"rest_law_check\",\"extra_board_call\"]}]",
                baselineSkillSetJson: "[{\"path\":\"trainmaster/crew-assignment\",\"name\":\"Crew assignment\",\"description\":\"Assign crews honouring hours-of-service limits.\",\"importance\":7}]",
                description: $"Trainmaster {era}: division operating-supervisor role.");
        }
    }

    /// <summary>
    /// Every row goes through this one method so the shared values stay identical across rows. It
    /// maps the short parameter names onto Create's named arguments: weightsJson to
    /// dimensionWeightsJson, menuJson to decisionMenuOptionsJson and riskAversion to
    /// riskAversionBaseline. It also adds the Cadence string and the Novice skill level, which no
    /// caller can override.
    /// </summary>
    private static NpcRoleBehaviorCatalog Make(
        string roleCode,
        RailroadEra era,
        NpcAuthorityLevel authority,
        decimal riskAversion,
        string weightsJson,
        string menuJson,
        string baselineSkillSetJson,
        string description)
    {
        // Named arguments keep this mapping correct whatever Create's parameter order is. Most
        // arguments are strings, so a positional call could swap two JSON payloads without a
        // compile error.
        return NpcRoleBehaviorCatalog.Create(
            roleCode: roleCode,
            era: era,
            dimensionWeightsJson: weightsJson,
            decisionMenuOptionsJson: menuJson,
            riskAversionBaseline: riskAversion,
            authorityLevel: authority,
            description: description,
            evolutionCadenceJson: Cadence,
            defaultSkillLevel: NpcSkillLevel.Novice,
            baselineSkillSetJson: baselineSkillSetJson);
    }
}
