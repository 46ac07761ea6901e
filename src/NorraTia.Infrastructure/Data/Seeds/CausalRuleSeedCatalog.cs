/*
 * Defines the standard causal rules to seed, grouped into four private iterator packs that yield
 * rules through small builders, one per trigger kind. Each builder hand-assembles its trigger-spec
 * JSON string. Behavior trees come from Tree or MaintenanceTree, which are also built by string
 * concatenation. Every builder ends in Build, which creates and activates the rule. All() spreads
 * the packs into one list, and because the packs are iterators, each call to All() runs every
 * Build again and calls CausalRule.Create once per seed. Nothing is cached between calls; the only
 * shared value is the publisher constant.
 */
using NorraTia.Domain.Entities.RailCommand;
using NorraTia.Domain.Enums;
using NorraTia.Domain.Enums.RailCommand;

namespace NorraTia.Infrastructure.Data.Seeds;

/// <summary>
/// Starter-pack of standard <see cref="CausalRule"/> rows seeded across 4 packs (B1–B4):
/// Financial, Incident, Reputation and Equipment.
///
/// A static set of <see cref="CausalRule"/> entities, each built with <see cref="CausalRule.Create"/> and
/// already <see cref="CausalRule.Activate">activated</see> (standard rules ship ready to fire). Most rules'
/// event-tree is a minimal-but-valid Sequence (a Trigger re-emitting the source event under a new,
/// transparent event_type); the scheduled rules carry a cron trigger_spec. Two equipment rules also
/// dispatch a maintenance record.
/// </summary>
public static class CausalRuleSeedCatalog
{
    /// <summary>The publisher_slug every standard seed rule is authored under.</summary>
    public const string Publisher = "PRIDADOR-LLC";

    /// <summary>
    /// All seed rules: the Financial, Incident, Reputation and Equipment packs, in that order.
    /// </summary>
    public static IReadOnlyList<CausalRule> All() =>
    [
        .. Financial(),
        .. Incident(),
        .. Reputation(),
        .. Equipment(),
    ];

    /// <summary>
    /// Ten Financial seeds that mix scheduled, event and accumulator triggers. As an iterator, this
    /// body runs only when All() enumerates it, so a throw from Create surfaces there rather than
    /// at this call.
    /// </summary>
    private static IEnumerable<CausalRule> Financial()
    {
        // The cron string goes through Scheduled unchanged. Read as a standard five-field cron
        // (minute, hour, day-of-month, month, day-of-week), "0 0 1 * *" fires at midnight on the
        // first of every month, the same expression b1-interest-accrual uses below.
        yield return Scheduled("b1-monthly-close", BridgeKind.Financial, "0 0 1 * *",
            Tree("MonthlyClosePosted"), "Monthly close posts the month's revenue + OPEX to the open quarter.");
        // The month list 1,4,7,10 means midnight on the first of January, April, July and October;
        // b3-financial-strength-quarterly uses the identical expression.
        yield return Scheduled("b1-quarterly-pnl", BridgeKind.Financial, "0 0 1 1,4,7,10 *",
            Tree("QuarterlyPnLPosted"), "Quarterly P&L rollup closes the fiscal quarter.");

        // B1.revenue.posted.REVENUE.credit — event-coupled.
        yield return Event("b1-revenue-on-delivery", BridgeKind.Financial, new[] { "ShipmentDelivered" },
            Tree("RevenuePosted"), "Posts waybill revenue when a shipment is delivered.");

        // B1.opex.accrued.EXPENSE.debit — scheduled.
        yield return Scheduled("b1-opex-accrual-daily", BridgeKind.Financial, "0 0 * * *",
            Tree("OpexAccrued"), "Daily operating-expense accrual.");

        // B1.dividend.declared.DIVIDEND.debit — accumulator-posted.
        yield return Accumulator("b1-dividend-declared", BridgeKind.Financial,
            "finance:retained_earnings", 10000000m, "Above",
            Tree("DividendDeclared"), "Declares a dividend when retained earnings cross the board threshold.");

        // Fuel surcharge + demurrage — event-coupled.
        yield return Event("b1-fuel-surcharge", BridgeKind.Financial, new[] { "FuelPriceSpiked" },
            Tree("FuelSurchargeApplied"), "Applies a fuel surcharge expense when fuel prices spike.",
            eraMin: RailroadEra.Modern);
        yield return Event("b1-demurrage-billed", BridgeKind.Financial, new[] { "CarHeldOverFree" },
            Tree("DemurrageBilled"), "Bills demurrage when a car is held beyond free time.");
        // Monthly interest accrual.
        yield return Scheduled("b1-interest-accrual", BridgeKind.Financial, "0 0 1 * *",
            Tree("InterestAccrued"), "Monthly interest expense accrual on outstanding debt.");

        // Era-gated revenue sources.
        yield return Event("b1-grant-subsidy-steam", BridgeKind.Financial, new[] { "MailContractAwarded" },
            Tree("MailRevenuePosted"), "Steam-era mail-contract revenue posting.",
            eraMax: RailroadEra.Transition);
        // Paired with b1-grant-subsidy-steam: that rule sets only an upper era bound and this one
        // only a lower bound. No seed in the catalog sets both bounds.
        yield return Event("b1-intermodal-revenue-modern", BridgeKind.Financial, new[] { "IntermodalLiftCompleted" },
            Tree("IntermodalRevenuePosted"), "Modern intermodal lift revenue posting.",
            eraMin: RailroadEra.Modern);
    }

    /// <summary>
    /// Twenty Incident seeds; all but the last are event-coupled, and the final one is the pack's
    /// only accumulator.
    /// </summary>
    private static IEnumerable<CausalRule> Incident()
    {
        // Detector → incident opens.
        yield return Event("b2-hot-box", BridgeKind.Incident, new[] { "HotBoxDetected" },
            Tree("HotBoxAlert"), "Hot-box detector opens an incident and orders a set-out/inspection.");
        yield return Event("b2-dragging-equipment", BridgeKind.Incident, new[] { "DraggingEquipmentDetected" },
            Tree("InspectionOrdered"), "Dragging-equipment detector triggers an inspection cascade.");
        yield return Event("b2-high-wide", BridgeKind.Incident, new[] { "HighWideClearanceAlert" },
            Tree("ClearanceHold"), "High/wide load exceeds clearance; movement held.");
        yield return Event("b2-slide-fence", BridgeKind.Incident, new[] { "SlideFenceActivated" },
            Tree("SlideFenceAlarm"), "Slide fence activation imposes a restriction.");
        yield return Event("b2-brake-pipe-leak", BridgeKind.Incident, new[] { "BrakePipeLeakDetected" },
            Tree("EmergencyStop"), "Brake-pipe leak puts the train in emergency.");
        yield return Event("b2-signal-indeterminate", BridgeKind.Incident, new[] { "SignalIndeterminate" },
            Tree("TrackWarrantRequested"), "Indeterminate signal requires a track warrant.");
        yield return Event("b2-mow-conflict", BridgeKind.Incident, new[] { "MowWindowConflict" },
            Tree("MovementBlocked"), "MOW work-window conflict blocks movement.");
        yield return Event("b2-weather-storm", BridgeKind.Incident, new[] { "SevereWeatherDeclared" },
            Tree("StormAlert"), "Severe weather imposes slow orders + delays.");
        yield return Event("b2-crew-callout-late", BridgeKind.Incident, new[] { "CrewCalloutLate" },
            Tree("ScheduleAdjusted"), "Late crew callout adjusts the schedule.");
        // CustomerEscalation is also the trigger of b3-customer-escalation-hit, so one such event
        // matches a rule in both the Incident and Reputation packs.
        yield return Event("b2-customer-escalation", BridgeKind.Incident, new[] { "CustomerEscalation" },
            Tree("EscalationLogged"), "Customer escalation logged; cascades to reputation.");
        yield return Event("b2-grade-crossing", BridgeKind.Incident, new[] { "GradeCrossingIncident" },
            Tree("CrossingIncidentLogged"), "Grade-crossing incident opens a reportable chain.");
        yield return Event("b2-broken-rail", BridgeKind.Incident, new[] { "BrokenRailDetected" },
            Tree("BrokenRailAlarm"), "Broken rail detected by track circuit; line blocked.");
        yield return Event("b2-washout", BridgeKind.Incident, new[] { "WashoutReported" },
            Tree("WashoutHold"), "Track washout holds traffic over the affected segment.");

        // Signal indeterminate (CTC + ATC-cab).
        yield return Event("b2-cab-signal-failure", BridgeKind.Incident, new[] { "CabSignalFailure" },
            Tree("CabSignalRestriction"), "Cab-signal failure imposes restricted speed.",
            eraMin: RailroadEra.Transition);
        // eraMin is passed by name so the optional eraMax stays null. Every era-gated seed uses
        // this named-argument form to set a single bound.
        yield return Event("b2-ptc-enforcement", BridgeKind.Incident, new[] { "PtcEnforcementBraking" },
            Tree("PtcEventLogged"), "PTC enforcement braking event logged.", eraMin: RailroadEra.Modern);
        yield return Event("b2-boiler-failure-steam", BridgeKind.Incident, new[] { "BoilerFailure" },
            Tree("BoilerFailureAlarm"), "Steam-era boiler failure sidelines the locomotive.",
            eraMax: RailroadEra.Classic);
        // Every Incident seed uses the single-Trigger Tree, so its JSON carries no dispatch block.
        // The description text is only stored on the rule; nothing in this class reads it.
        yield return Event("b2-derailment", BridgeKind.Incident, new[] { "MajorDerailment" },
            Tree("DerailmentLogged"), "Major derailment opens a critical reportable incident.");
        yield return Event("b2-hazmat-release", BridgeKind.Incident, new[] { "HazmatRelease" },
            Tree("HazmatResponseDispatched"), "Hazmat release dispatches emergency response.",
            eraMin: RailroadEra.Modern);
        yield return Event("b2-trespasser", BridgeKind.Incident, new[] { "TrespasserStrike" },
            Tree("TrespasserIncidentLogged"), "Trespasser strike opens a reportable incident.");

        // Recurring defects → systemic cascade.
        yield return Accumulator("b2-recurring-defect-cascade", BridgeKind.Incident,
            "incident:defect_streak", 3m, "Above",
            Tree("RecurringDefectEscalated"), "A streak of defects on a corridor escalates into a systemic incident.");
    }

    /// <summary>
    /// Twelve Reputation seeds covering all four trigger kinds; this is the only pack that uses
    /// StateCondition.
    /// </summary>
    private static IEnumerable<CausalRule> Reputation()
    {
        // Incident/Commercial → reputation drift (event-coupled).
        yield return Event("b3-safety-event-drift", BridgeKind.Reputation, new[] { "SafetyEventReported" },
            Tree("ReputationDrift"), "Safety event drifts safety reputation down.");
        // Under standard cron numbering, day-of-week 1 fires at midnight every Monday.
        yield return Scheduled("b3-on-time-reward", BridgeKind.Reputation, "0 0 * * 1",
            Tree("ReputationReward"), "Weekly on-time consistency reward to reputation.");

        // Customer escalation hits both service levels.
        yield return Event("b3-customer-escalation-hit", BridgeKind.Reputation, new[] { "CustomerEscalation" },
            Tree("ReputationDrift"), "Customer escalation hits service + on-time reputation.");

        yield return Event("b3-critical-incident-board", BridgeKind.Reputation, new[] { "CriticalIncidentClosed" },
            Tree("BoardConfidenceShaken"), "A critical incident shakes board confidence.");
        // Produces {"accumulatorKey":"reputation:complaints","threshold":5,"direction":"Above"}.
        // The decimal 5m prints unquoted, so threshold is a JSON number while direction is a JSON
        // string.
        yield return Accumulator("b3-complaint-threshold", BridgeKind.Reputation,
            "reputation:complaints", 5m, "Above",
            Tree("LayoutReputationDrift"), "Complaint count crossing threshold drifts reputation.");
        yield return Accumulator("b3-late-interchange", BridgeKind.Reputation,
            "reputation:late_interchanges", 10m, "Above",
            Tree("CarrierReputationDrift"), "Repeated late interchanges hurt a carrier's reputation.");
        // Produces {"condition":{"var":"morale:operations","lt":40}}: the operator string becomes
        // the JSON key and the value becomes its numeric operand.
        yield return StateCondition("b3-low-morale-intervention", BridgeKind.Reputation,
            "morale:operations", "lt", 40m,
            Tree("MoraleInterventionScheduled"), "Low operations morale schedules an intervention.");

        // Media / award / financial-strength / legitimacy events.
        yield return Event("b3-media-incident", BridgeKind.Reputation, new[] { "MediaCoverageNegative" },
            Tree("ReputationDrift"), "Negative media coverage drifts public reputation.");
        // Emitted event types are not unique per rule: ReputationReward comes from three seeds and
        // ReputationDrift from four.
        yield return Event("b3-award-recognition", BridgeKind.Reputation, new[] { "IndustryAwardReceived" },
            Tree("ReputationReward"), "Industry award lifts reputation.");
        yield return Scheduled("b3-financial-strength-quarterly", BridgeKind.Reputation, "0 0 1 1,4,7,10 *",
            Tree("FinancialReputationUpdated"), "Quarterly financial-strength reputation update.");
        yield return Event("b3-regulator-finding", BridgeKind.Reputation, new[] { "RegulatorFindingIssued" },
            Tree("ReputationDrift"), "Regulator finding drifts safety + financial reputation.",
            eraMin: RailroadEra.Transition);
        yield return Event("b3-community-goodwill-steam", BridgeKind.Reputation, new[] { "CommunityEventHosted" },
            Tree("ReputationReward"), "Steam/transition-era community goodwill event lifts reputation.",
            eraMax: RailroadEra.Transition);
    }

    /// <summary>
    /// Twenty Equipment seeds; only the last two go through EventWithMaintenance, so only they
    /// carry a dispatch block in their tree.
    /// </summary>
    private static IEnumerable<CausalRule> Equipment()
    {
        // Accumulator thresholds in this pack range from 1000 to 200000. Every accumulator in the
        // catalog, in any pack, uses direction "Above".
        yield return Accumulator("b4-inspection-due", BridgeKind.Equipment,
            "equipment:hours_since_inspection", 1000m, "Above",
            Tree("InspectionDue"), "Inspection due when service hours cross the interval.");
        yield return Event("b4-shop-entry-bad-order", BridgeKind.Equipment, new[] { "RepairRequired" },
            Tree("BadOrderOpened"), "Repair-required event opens a bad order.");
        yield return Event("b4-maintenance-scheduled", BridgeKind.Equipment, new[] { "MaintenanceWindowOpened" },
            Tree("MaintenanceScheduled"), "Maintenance window schedules a maintenance record.");
        // Lifetime hours and hours since inspection read different accumulator keys, so the 80000
        // and 1000 thresholds are compared against independent counters.
        yield return Accumulator("b4-retirement-lifetime", BridgeKind.Equipment,
            "equipment:lifetime_hours", 80000m, "Above",
            Tree("RetirementRecommended"), "Retirement recommended at lifetime hours.");
        yield return Event("b4-locomotive-service-check", BridgeKind.Equipment, new[] { "LocomotiveServiceCheck" },
            Tree("LocomotiveAssessed"), "Locomotive periodic service check records condition.");
        yield return Event("b4-freight-wheel-defect", BridgeKind.Equipment, new[] { "WheelImpactDetected" },
            Tree("WheelBadOrderOpened"), "Wheel-impact load opens a wheel bad order.");
        yield return Event("b4-passenger-service-check", BridgeKind.Equipment, new[] { "PassengerCarServiced" },
            Tree("PassengerCarAssessed"), "Passenger-car service check records condition.");

        // Wear / reset bridges.
        yield return Accumulator("b4-brake-shoe-wear", BridgeKind.Equipment,
            "equipment:brake_shoe_miles", 50000m, "Above",
            Tree("BrakeShoeReplacementDue"), "Brake-shoe replacement due at wear-mileage.");
        yield return Accumulator("b4-wheel-tread-wear", BridgeKind.Equipment,
            "equipment:wheel_tread_miles", 200000m, "Above",
            Tree("WheelTruingDue"), "Wheel truing due at tread-wear mileage.");
        yield return Event("b4-repair-completed", BridgeKind.Equipment, new[] { "RepairCompleted" },
            Tree("RepairClosed"), "Repair completion records a post-repair condition assessment.");

        // Inspection-criterion-failed bridges.
        yield return Event("b4-air-brake-defect", BridgeKind.Equipment, new[] { "AirBrakeFault" },
            Tree("AirBrakeBadOrderOpened"), "Air-brake fault opens a bad order.");
        yield return Event("b4-coupler-defect", BridgeKind.Equipment, new[] { "CouplerFault" },
            Tree("CouplerBadOrderOpened"), "Coupler/draft-gear fault opens a bad order.");
        yield return Event("b4-bearing-overheat", BridgeKind.Equipment, new[] { "BearingTemperatureHigh" },
            Tree("BearingBadOrderOpened"), "High bearing temperature opens a bearing bad order.");

        // Era-specific inspection schedules + repair paths.
        yield return Scheduled("b4-annual-fra-inspection-modern", BridgeKind.Equipment, "0 0 1 1 *",
            Tree("AnnualInspectionDue"), "Modern annual FRA inspection due.", eraMin: RailroadEra.Modern);
        // Runs monthly at midnight on the first, the same cron as the Financial month-start seeds,
        // but with an upper era bound instead of a lower one.
        yield return Scheduled("b4-boiler-wash-steam", BridgeKind.Equipment, "0 0 1 * *",
            Tree("BoilerWashDue"), "Steam-era monthly boiler wash due.", eraMax: RailroadEra.Classic);
        yield return Accumulator("b4-traction-motor-hours", BridgeKind.Equipment,
            "equipment:traction_motor_hours", 30000m, "Above",
            Tree("TractionMotorOverhaulDue"), "Traction-motor overhaul due at hours.",
            eraMin: RailroadEra.Transition);

        // Generic lifecycle event.
        yield return Event("b4-lifecycle-milestone", BridgeKind.Equipment, new[] { "LifecycleMilestoneReached" },
            Tree("EquipmentLifecycleEvent"), "Generic lifecycle milestone records an event.");

        // Repair-vs-cosmetic distinction.
        yield return Event("b4-cosmetic-repaint", BridgeKind.Equipment, new[] { "RepaintCompleted" },
            Tree("CosmeticConditionUpdated"), "Repaint completion updates cosmetic condition.");

        // Track condition → corrective maintenance (maintenance record dispatched).
        yield return EventWithMaintenance("b4-slow-order-track-maintenance", new[] { "SlowOrderIssued" },
            "TrackMaintenanceOrdered", "Slow order issued — track maintenance ordered on the restricted edge",
            "A track slow order schedules corrective track maintenance (X6 B4 → cost → B1 budget pressure).");
        // Emits the same TrackMaintenanceOrdered event type as the slow-order rule; only the
        // trigger event and the maintenance description differ. Both descriptions contain an em
        // dash, which JSON carries unescaped.
        yield return EventWithMaintenance("b4-track-condition-red-maintenance", new[] { "TrackConditionRed" },
            "TrackMaintenanceOrdered", "Red-TQI segment — corrective track maintenance ordered on the segment",
            "A Red (low-TQI) track-condition segment schedules corrective track maintenance (X6 B4 → cost → B1).");
    }

    /// <summary>
    /// Builds {"eventTypes":["A","B"]} by quoting each name and joining with commas; an empty array
    /// yields {"eventTypes":[]}. Every seed in this catalog passes exactly one event type.
    /// </summary>
    private static CausalRule Event(string slug, BridgeKind bridge, string[] eventTypes, string treeJson,
        string description, RailroadEra? eraMin = null, RailroadEra? eraMax = null)
    {
        // Names are wrapped in quotes without escaping, so an event type must not contain a quote
        // or backslash. EventWithMaintenance repeats this same expression.
        var spec = "{\"eventTypes\":[" + string.Join(",", eventTypes.Select(e => $"\"{e}\"")) + "]}";
        return Build(slug, bridge, TriggerKind.Event, spec, treeJson, description, eraMin, eraMax);
    }

    /// <summary>
    /// windowMinutes is fixed at 5 for every scheduled seed, and cron is placed inside quotes
    /// unescaped. Doubled braces in the interpolated string are literal braces, so "0 0 * * *"
    /// gives {"cron":"0 0 * * *","windowMinutes":5}.
    /// </summary>
    private static CausalRule Scheduled(string slug, BridgeKind bridge, string cron, string treeJson,
        string description, RailroadEra? eraMin = null, RailroadEra? eraMax = null) =>
        Build(slug, bridge, TriggerKind.Scheduled, $"{{\"cron\":\"{cron}\",\"windowMinutes\":5}}", treeJson, description, eraMin, eraMax);

    /// <summary>
    /// direction is a free string passed through as-is; the catalog only ever supplies "Above". The
    /// key is quoted without escaping, just like event types.
    /// </summary>
    private static CausalRule Accumulator(string slug, BridgeKind bridge, string key, decimal threshold,
        string direction, string treeJson, string description, RailroadEra? eraMin = null, RailroadEra? eraMax = null) =>
        Build(slug, bridge, TriggerKind.Accumulator,
            $"{{\"accumulatorKey\":\"{key}\",\"threshold\":{threshold},\"direction\":\"{direction}\"}}",
            treeJson, description, eraMin, eraMax);

    /// <summary>
    /// After {value}, the four closing braces emit two literal closing braces: the first ends the
    /// inner condition object and the second ends the outer spec.
    /// </summary>
    private static CausalRule StateCondition(string slug, BridgeKind bridge, string varPath, string op, decimal value,
        string treeJson, string description, RailroadEra? eraMin = null, RailroadEra? eraMax = null) =>
        Build(slug, bridge, TriggerKind.StateCondition,
            $"{{\"condition\":{{\"var\":\"{varPath}\",\"{op}\":{value}}}}}",
            treeJson, description, eraMin, eraMax);

    /// <summary>A minimal-but-valid Sequence tree: a transparent Trigger that re-emits
    /// <paramref name="emitEventType"/> under a new event_type.</summary>
    private static string Tree(string emitEventType) =>
        "{\"kind\":\"Sequence\",\"children\":[" +
          $"{{\"kind\":\"Trigger\",\"eventType\":\"{emitEventType}\"}}" +
        "]}";

    /// <summary>A Sequence that re-emits the trigger event AND dispatches a MaintenanceRecord
    /// (so the consequence persists, not just the chain event). Used by the event-driven maintenance
    /// rules (B4 → maintenance + cost).</summary>
    private static string MaintenanceTree(string emitEventType, string maintenanceDescription)
    {
        // The human text is escaped for JSON (a quote or backslash would break the tree).
        var safeDescription = maintenanceDescription.Replace("\\", "\\\\").Replace("\"", "\\\"");
        // Unlike Tree, this puts a dispatch object beside children on the Sequence itself rather
        // than adding a child node. maintenanceType is always Inspection, whatever the description
        // says. Backslashes are replaced before quotes so that the backslashes added for quotes
        // are not doubled: a"b becomes a\"b. emitEventType is still inserted unescaped.
        return "{\"kind\":\"Sequence\",\"children\":[" +
                  $"{{\"kind\":\"Trigger\",\"eventType\":\"{emitEventType}\"}}" +
               "],\"dispatch\":{\"action\":\"MaintenanceRecord\"," +
                  "\"maintenanceType\":\"Inspection\"," +
                  $"\"maintenanceDescription\":\"{safeDescription}\"}}}}";
    }

    /// <summary>An event-coupled maintenance-driving rule: re-emits a transparent chain event AND
    /// dispatches a MaintenanceRecord, so the maintenance/cost consequence lands here alongside B4.</summary>
    private static CausalRule EventWithMaintenance(string slug, string[] eventTypes, string emitEventType,
        string maintenanceDescription, string description) =>
        Build(slug, BridgeKind.Equipment, TriggerKind.Event,
            "{\"eventTypes\":[" + string.Join(",", eventTypes.Select(e => $"\"{e}\"")) + "]}",
            MaintenanceTree(emitEventType, maintenanceDescription), description, null, null);

    /// <summary>
    /// Single construction path for every seed: the same publisher, probability 1.0, transparent
    /// visibility and accumulators that are never reset. Changing a default here changes all
    /// seeded rules at once.
    /// </summary>
    private static CausalRule Build(string slug, BridgeKind bridge, TriggerKind trigger, string triggerSpecJson,
        string treeJson, string description, RailroadEra? eraMin, RailroadEra? eraMax)
    {
        // Named arguments fix the mapping to Create's parameters, so several string parameters
        // such as slug, description and the two JSON specs cannot be silently swapped by position.
        var rule = CausalRule.Create(
            slug: slug,
            publisherCode: Publisher,
            bridgeKind: bridge,
            triggerKind: trigger,
            triggerSpecJson: triggerSpecJson,
            behaviorTreeJson: treeJson,
            eraMin: eraMin,
            eraMax: eraMax,
            probability: 1.0m,
            transparency: Transparency.Transparent,
            resetPolicy: AccumulatorResetPolicy.NeverReset,
            description: description);
        // Called on each seed before it leaves Build, so no rule reaches All() without Activate
        // having run. Removing this line would change every pack at once.
        rule.Activate(); // Standard rules ship enabled.
        return rule;
    }
}
