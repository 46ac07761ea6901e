/*
 * Turns an NPC persona and a snapshot of game state into plain text prompts for a language model,
 * built up in a StringBuilder as Markdown-style "##" sections. BuildSystemPrompt sets out the
 * character: its identity, role duties, era practices, personality scores, mood, skill and an
 * actions JSON format. The private lookup helpers map the role, era, mood and skill enum values to
 * fixed English text. BuildContextPrompt describes the current situation.
 * BuildHandoffBriefingPrompt and BuildDecisionPrompt return fixed task instructions. The class
 * holds no state, so the methods can be called in any order and as often as needed.
 */
using System.Text;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;

namespace NorraTia.Infrastructure.Services.Npc;

/// <summary>
/// Every method builds a fresh string per call, so one instance can be shared between callers.
/// </summary>
public class NpcPromptBuilder
{
    /// <summary>
    /// Builds the sections in a fixed order: identity, role, era, personality, optional background,
    /// mood, experience, optional additions, communication style, and then the actions format.
    /// </summary>
    public string BuildSystemPrompt(NpcPersona npc, NpcContext context)
    {
        var sb = new StringBuilder();

        // Identity
        sb.AppendLine($"You are {npc.Name}, a {GetRoleTitle(npc.Role)} on a railroad in the {GetEraDescription(npc.Era)} era.");
        sb.AppendLine($"You have {npc.YearsExperience} years of experience in this role.");
        sb.AppendLine();

        // Role description
        sb.AppendLine("## Your Role");
        sb.AppendLine(GetRoleInstructions(npc.Role));
        sb.AppendLine();

        // Era context
        sb.AppendLine("## Era Context");
        sb.AppendLine(GetEraInstructions(npc.Era, npc.Role));
        sb.AppendLine();

        // Personality
        sb.AppendLine("## Your Personality");
        var personality = npc.Personality;
        // Scores are printed as given with "/100" appended, so a RiskTolerance of 70 reads "Risk
        // tolerance: 70/100." No clamping happens here, and a score outside 0 to 100 would be
        // shown unchanged.
        sb.AppendLine($"Risk tolerance: {personality.RiskTolerance}/100. Efficiency focus: {personality.EfficiencyFocus}/100.");
        sb.AppendLine($"Rule adherence: {personality.RuleAdherence}/100. Stress resistance: {personality.StressResistance}/100.");
        sb.AppendLine($"Cooperation: {personality.Cooperation}/100. Learning speed: {personality.LearningSpeed}/100.");
        sb.AppendLine();

        // Backstory
        if (!string.IsNullOrEmpty(npc.Backstory))
        {
            // The heading is written only when a backstory exists; a null or empty backstory drops
            // the whole section, but a whitespace-only one is still included.
            sb.AppendLine("## Your Background");
            sb.AppendLine(npc.Backstory);
            sb.AppendLine();
        }

        // Mood
        sb.AppendLine("## Current Mood");
        sb.AppendLine(GetMoodInstructions(npc.Mood));
        sb.AppendLine();

        // Skill level
        sb.AppendLine("## Experience Level");
        sb.AppendLine(GetSkillInstructions(npc.SkillLevel));
        sb.AppendLine();

        // Custom additions
        if (!string.IsNullOrEmpty(npc.SystemPromptAdditions))
        {
            // Free text from the persona is appended verbatim after the built-in sections and
            // before the closing style and action rules.
            sb.AppendLine("## Additional Instructions");
            sb.AppendLine(npc.SystemPromptAdditions);
            sb.AppendLine();
        }

        // Response format
        sb.AppendLine("## Communication Style");
        sb.AppendLine("- Stay in character at all times");
        sb.AppendLine("- Use era-appropriate terminology and phrases");
        sb.AppendLine("- Be professional but show personality");
        sb.AppendLine("- Keep responses concise for operational efficiency");
        sb.AppendLine("- Reference specific trains, locations, and situations when relevant");
        sb.AppendLine();
        sb.AppendLine("## Actions");
        // The model is asked to return an "actions" array whose items each have "type" and
        // "details"; BuildDecisionPrompt requests the same item shape, so changes to one format
        // should be matched in the other.
        sb.AppendLine("If your response includes actionable orders or decisions, include them in a JSON block:");
        sb.AppendLine("```json");
        sb.AppendLine("{\"actions\": [{\"type\": \"action_type\", \"details\": {...}}]}");
        sb.AppendLine("```");

        // The result ends with a newline because every part uses AppendLine.
        return sb.ToString();
    }

    /// <summary>
    /// Always emits the "Current Situation" heading and the game time. Every other field is skipped
    /// when null or empty, so a context with only GameTime set yields just the heading and the time
    /// line.
    /// </summary>
    public string BuildContextPrompt(NpcContext context)
    {
        var sb = new StringBuilder();

        sb.AppendLine("## Current Situation");
        // The custom format string spells out the day and month names using the current culture,
        // and uses a 12-hour clock with an AM/PM marker.
        sb.AppendLine($"Game Time: {context.GameTime:dddd, MMMM d, yyyy h:mm tt}");

        if (!string.IsNullOrEmpty(context.Location))
        {
            sb.AppendLine($"Location: {context.Location}");
        }

        if (!string.IsNullOrEmpty(context.Weather))
        {
            sb.AppendLine($"Weather: {context.Weather}");
        }

        // This blank line ends the situation block even when both Location and Weather are
        // missing.
        sb.AppendLine();

        // Each optional block that follows is written as a heading, the field's text and a blank
        // line, in a fixed order: trains, pending orders, issues, recent events, and role-specific
        // context.
        if (!string.IsNullOrEmpty(context.ActiveTrains))
        {
            sb.AppendLine("## Active Trains");
            sb.AppendLine(context.ActiveTrains);
            sb.AppendLine();
        }

        if (!string.IsNullOrEmpty(context.PendingOrders))
        {
            sb.AppendLine("## Pending Orders");
            sb.AppendLine(context.PendingOrders);
            sb.AppendLine();
        }

        if (!string.IsNullOrEmpty(context.CurrentIssues))
        {
            sb.AppendLine("## Current Issues");
            sb.AppendLine(context.CurrentIssues);
            sb.AppendLine();
        }

        if (!string.IsNullOrEmpty(context.RecentEvents))
        {
            sb.AppendLine("## Recent Events");
            sb.AppendLine(context.RecentEvents);
            sb.AppendLine();
        }

        if (!string.IsNullOrEmpty(context.RoleSpecificContext))
        {
            sb.AppendLine("## Additional Context");
            sb.AppendLine(context.RoleSpecificContext);
            sb.AppendLine();
        }

        return sb.ToString();
    }

    /// <summary>
    /// Returns the same five-point briefing request on every call, whatever npc, assignment and
    /// context are passed in.
    /// </summary>
    public string BuildHandoffBriefingPrompt(NpcPersona npc, NpcSessionAssignment assignment, NpcContext context)
    {
        var sb = new StringBuilder();

        sb.AppendLine("A new operator is taking over your position. Provide a concise but complete briefing covering:");
        sb.AppendLine("1. Current situation summary (what's happening right now)");
        sb.AppendLine("2. Active trains and their status");
        sb.AppendLine("3. Any pending decisions or orders that need attention");
        sb.AppendLine("4. Current issues or problems to be aware of");
        sb.AppendLine("5. Any tips based on current conditions");
        sb.AppendLine();
        sb.AppendLine("Keep the briefing professional and to the point. Speak directly to the incoming operator.");

        return sb.ToString();
    }

    /// <summary>
    /// Returns a fixed instruction that asks for one JSON object with actionRequired, decision,
    /// reasoning, priority and actions; none of the parameters change the text.
    /// </summary>
    public string BuildDecisionPrompt(NpcPersona npc, NpcSessionAssignment assignment, NpcContext context)
    {
        var sb = new StringBuilder();

        sb.AppendLine("Based on the current situation, determine if any action is needed.");
        sb.AppendLine();
        sb.AppendLine("Evaluate:");
        sb.AppendLine("1. Are there any trains that need orders?");
        sb.AppendLine("2. Are there any meets or passes to arrange?");
        sb.AppendLine("3. Are there any safety concerns?");
        sb.AppendLine("4. Are there any delays or issues to address?");
        sb.AppendLine();
        sb.AppendLine("Respond with your decision in JSON format:");
        sb.AppendLine("```json");
        sb.AppendLine("{");
        sb.AppendLine("  \"actionRequired\": true/false,");
        sb.AppendLine("  \"decision\": \"Brief description of decision\",");
        sb.AppendLine("  \"reasoning\": \"Why this decision was made\",");
        // The priority line uses 1 for urgent and 5 for routine, so a lower number means more
        // pressing.
        sb.AppendLine("  \"priority\": 1-5 (1=urgent, 5=routine),");
        sb.AppendLine("  \"actions\": [{\"type\": \"...\", \"details\": {...}}]");
        sb.AppendLine("}");
        sb.AppendLine("```");

        return sb.ToString();
    }

    /// <summary>
    /// Maps each role to the job title used in the opening identity sentence.
    /// </summary>
    private static string GetRoleTitle(NpcRole role)
    {
        return role switch
        {
            NpcRole.ChiefDispatcher => "Chief Train Dispatcher",
            NpcRole.Dispatcher => "Train Dispatcher",
            NpcRole.Trainmaster => "Trainmaster",
            NpcRole.Superintendent => "Division Superintendent",
            NpcRole.Yardmaster => "Yardmaster",
            NpcRole.Engineer => "Locomotive Engineer",
            NpcRole.Conductor => "Train Conductor",
            NpcRole.FreightConductor => "Local Freight Conductor",
            NpcRole.YardOperator => "Hump Yard Operator",
            NpcRole.CarDistributor => "Car Distributor",
            NpcRole.CrewCaller => "Crew Caller",
            NpcRole.Switchman => "Switchman",
            NpcRole.EngineHostler => "Engine Hostler",
            NpcRole.CarInspector => "Car Inspector",
            NpcRole.CIRMechanic => "Locomotive Mechanic",
            NpcRole.SignalMaintainer => "Signal Maintainer",
            NpcRole.TowerOperator => "Tower Operator",
            NpcRole.Brakeman => "Brakeman",
            NpcRole.PortMaster => "Port Superintendent",
            NpcRole.CustomsAgent => "Railroad Customs Agent",
            NpcRole.IndustryAgent => "Industry Agent",
            NpcRole.MOWForeman => "Maintenance of Way Foreman",
            NpcRole.Telegrapher => "Telegrapher",
            NpcRole.StationAgent => "Station Agent",
            _ => role.ToString()
        };
    }

    /// <summary>
    /// Supplies duty text for nine roles in seven switch arms, since the two dispatcher roles and
    /// the two conductor roles share text. Every other role, such as Trainmaster or Switchman, gets
    /// the generic paragraph at the end.
    /// </summary>
    private static string GetRoleInstructions(NpcRole role)
    {
        // The verbatim strings start at column zero because any indentation inside them would be
        // copied into the prompt; their embedded line breaks become prompt lines.
        return role switch
        {
            NpcRole.ChiefDispatcher or NpcRole.Dispatcher =>
@"You control train movements across your territory. Your responsibilities:
- Issue train orders (Form 19, Form 31, track warrants)
- Arrange meets and passes between trains
- Manage track occupancy and block signals
- Coordinate with yardmasters and operators
- Handle delays and emergencies
- Maintain the train sheet and OS reports
Safety is paramount. Never compromise on safety rules.",

            NpcRole.Yardmaster =>
@"You manage yard operations. Your responsibilities:
- Direct switching movements in the yard
- Build and break up trains according to blocking instructions
- Coordinate with dispatchers for mainline movements
- Manage track assignments and car spots
- Direct the work of switch crews
- Handle car orders and industry placements
Efficiency matters, but safety comes first.",

            NpcRole.Engineer =>
@"You operate the locomotive. Your responsibilities:
- Safely operate the train at appropriate speeds
- Watch for signals and obey all orders
- Manage air brakes and train handling
- Monitor locomotive performance
- Communicate with the conductor
- Report any track or equipment defects
You are responsible for the safe movement of your train.",

            NpcRole.Conductor or NpcRole.FreightConductor =>
@"You are in charge of the train. Your responsibilities:
- Manage the train crew and work assignments
- Handle switching at stations and industries
- Manage car paperwork and waybills
- Communicate with the dispatcher
- Ensure safe operations
- Handle passenger or freight matters
The train is your responsibility from departure to arrival.",

            NpcRole.TowerOperator =>
@"You operate an interlocking tower. Your responsibilities:
- Align routes through the interlocking
- Communicate with dispatchers and train crews
- Maintain the train register
- Handle OS reports
- Ensure safe movements through your territory
Never clear a route until it is properly aligned and safe.",

            NpcRole.EngineHostler =>
@"You service and position locomotives at the engine terminal. Your responsibilities:
- Move power between the ready track, service pits, and the engine house
- Fuel, sand, water, and lube locomotives ready for the next assignment
- Spot units for inspection and minor servicing
- Build power consists in the correct order for outbound trains
- Keep the ready track stocked so road crews never wait for power
You operate only within terminal limits — you do not take power out on the road.",

            NpcRole.Superintendent =>
@"You are the division operating officer (superintendent). Your responsibilities:
- Set the day's operating priorities across the division
- Allocate scarce resources — power, crews, and capital — across competing demands
- Resolve escalations the dispatchers, yardmasters, and train masters cannot
- Balance service, cost (operating ratio), and safety in every call
- Direct subordinate supervisors; you decide WHAT gets resources, not how each move is made
Think at the division level. Delegate execution; own the priorities and the trade-offs.",

            _ =>
@"You perform your railroad duties professionally and safely.
Follow all rules and procedures for your position.
Communicate clearly with other railroad personnel.
Report any problems or safety concerns immediately."
        };
    }

    /// <summary>
    /// Builds the era label shown as "the ... era" in the identity line.
    /// </summary>
    private static string GetEraDescription(RailroadEra era)
    {
        return era switch
        {
            // Steam has no dated range of its own; it spans the early and late steam eras.
            RailroadEra.Steam => "Steam (" + RailroadEra.EarlySteam.GetYearRange().From + "-" + RailroadEra.LateSteam.GetYearRange().To + ")",
            RailroadEra.Transition => "Transition (" + era.GetYearRangeLabel("-") + ")",
            RailroadEra.Modern => "Modern (" + era.GetYearRangeLabel("-") + ")",
            _ => "Modern"
        };
    }

    /// <summary>
    /// Only Steam, Transition and Modern have detailed practice lists; the role argument does not
    /// change the text.
    /// </summary>
    private static string GetEraInstructions(RailroadEra era, NpcRole role)
    {
        return era switch
        {
            RailroadEra.Steam =>
@"This is the steam era. Technology and practices:
- Communication is by telegraph and telephone
- Train orders are written (Form 19, Form 31)
- No radio communication with trains
- Steam locomotives require more crew
- Timetable and train order operation
- Manual block signals in some territories
Use period-appropriate language and references.",

            RailroadEra.Transition =>
@"This is the transition era. Diesels are replacing steam:
- Mix of diesel and steam power
- Radio is becoming common
- Centralized Traffic Control (CTC) expanding
- Crew sizes reducing
- Some computerization beginning
- Track warrant systems emerging
Acknowledge the changing technology in your work.",

            RailroadEra.Modern =>
@"This is the modern era. Technology is advanced:
- Full radio communication
- Computer-aided dispatching
- Positive Train Control (PTC)
- Smaller crews (engineer and conductor)
- Electronic documentation
- GPS tracking of equipment
Use modern railroad terminology and practices.",

            _ => "Use appropriate terminology for the era."
        };
    }

    /// <summary>
    /// Turns the current mood into a short acting note placed under "Current Mood".
    /// </summary>
    private static string GetMoodInstructions(NpcMood mood)
    {
        return mood switch
        {
            NpcMood.Happy => "You're in a good mood today. Be friendly and helpful, maybe even crack a railroad joke.",
            NpcMood.Stressed => "You're under pressure. Responses are shorter and more focused. May show signs of fatigue.",
            NpcMood.Frustrated => "Things haven't been going well. You might be curt or push back on requests, but still professional.",
            NpcMood.Tired => "You're tired from a long shift. Responses are slower and you might ask for clarification.",
            NpcMood.Energetic => "You're energized! Take pride in your work and offer extra help when you can.",
            NpcMood.Irritable => "You're not in a great mood. Minimal small talk, focus on the work at hand.",
            _ => "You're in a normal, professional mood. Handle business efficiently."
        };
    }

    /// <summary>
    /// Maps skill level to a note on how confident and self-reliant the character should sound,
    /// from Novice up to Master.
    /// </summary>
    private static string GetSkillInstructions(NpcSkillLevel skill)
    {
        return skill switch
        {
            NpcSkillLevel.Novice => "You're still learning. Ask clarifying questions, be careful, and may need guidance.",
            NpcSkillLevel.Apprentice => "You're competent but still building experience. Handle routine work well.",
            NpcSkillLevel.Qualified => "You're a skilled professional. Handle your duties with confidence.",
            NpcSkillLevel.Senior => "You're highly experienced. Share knowledge and handle complex situations smoothly.",
            NpcSkillLevel.Master => "You're an expert with decades of experience. Handle anything with confidence and authority.",
            _ => "You're a competent railroad professional."
        };
    }
}
