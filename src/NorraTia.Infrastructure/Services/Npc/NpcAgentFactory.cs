/*
 * Creates randomized NPC personas for an organization and saves them through the application
 * database context. Experience is drawn first, from the model tier the persona type assigns to the
 * role; the skill level and the backstory are then derived from that value. The name is drawn from
 * era-specific lists, and the personality and shift are drawn independently. Every random choice
 * uses the one _random field, so the values produced depend on the order of calls. Single creation
 * saves once per NPC; batch creation adds every NPC and then saves once.
 */
using NorraTia.Application.Common;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.Domain.ValueObjects;

namespace NorraTia.Infrastructure.Services.Npc;

/// <summary>
/// Implementation of INpcAgentFactory for creating NPC personas.
/// </summary>
public class NpcAgentFactory : INpcAgentFactory
{
    /// <summary>
    /// Used only to add personas to NpcPersonas and to save changes.
    /// </summary>
    private readonly IApplicationDbContext _context;
    /// <summary>
    /// One Random per factory instance, shared by the name, experience, backstory, personality,
    /// shift and origin generators.
    /// </summary>
    private readonly Random _random = new();

    // Era-appropriate first names
    private static readonly string[] SteamEraFirstNames = 
    [
        "William", "James", "John", "Henry", "Thomas", "Charles", "George", "Frank",
        "Robert", "Edward", "Albert", "Walter", "Harold", "Arthur", "Fred", "Ernest",
        "Mary", "Helen", "Margaret", "Ruth", "Dorothy", "Frances", "Mildred", "Elizabeth"
    ];

    /// <summary>
    /// Used only when the era is Transition.
    /// </summary>
    private static readonly string[] TransitionEraFirstNames = 
    [
        "Robert", "James", "John", "William", "Richard", "Donald", "Thomas", "Charles",
        "Kenneth", "Ronald", "George", "Edward", "Joseph", "Raymond", "Harold", "Carl",
        "Mary", "Patricia", "Barbara", "Betty", "Dorothy", "Ruth", "Margaret", "Virginia"
    ];

    /// <summary>
    /// Also the fallback list for any era that is neither Steam nor Transition.
    /// </summary>
    private static readonly string[] ModernEraFirstNames = 
    [
        "Michael", "Christopher", "Matthew", "David", "James", "John", "Robert", "Daniel",
        "Joseph", "William", "Brian", "Kevin", "Mark", "Steven", "Jason", "Timothy",
        "Jessica", "Jennifer", "Amanda", "Sarah", "Stephanie", "Michelle", "Elizabeth", "Nicole",
        "Maria", "Rosa", "Carmen", "Jose", "Carlos", "Miguel", "Juan", "Antonio"
    ];

    /// <summary>
    /// Shared by every era; the last name is drawn independently of the first name.
    /// </summary>
    private static readonly string[] LastNames = 
    [
        "O'Brien", "Murphy", "Sullivan", "Walsh", "Kelly", "Ryan", "Connor", "Fitzgerald",
        "Johnson", "Williams", "Brown", "Jones", "Miller", "Davis", "Garcia", "Rodriguez",
        "Wilson", "Martinez", "Anderson", "Taylor", "Thomas", "Jackson", "White", "Harris",
        "Thompson", "Moore", "Young", "Allen", "King", "Wright", "Scott", "Hill",
        "Kowalski", "Nowak", "Schmidt", "Mueller", "Rossi", "Bianchi", "Petrov", "Volkov"
    ];

    public NpcAgentFactory(IApplicationDbContext context)
    {
        _context = context;
    }

    /// <summary>
    /// Creates a new NPC with generated attributes.
    /// </summary>
    public async Task<NpcPersona> CreateNpcAsync(
        Guid organizationId,
        NpcRole role,
        RailroadEra era,
        CancellationToken cancellationToken = default)
    {
        // Experience must come before the skill level and the backstory, because both are computed
        // from it.
        var name = GenerateName(era);
        var experience = GenerateExperience(role);
        var skillLevel = DetermineSkillLevel(experience);
        var modelTier = NpcPersona.GetDefaultModelTierForRole(role);
        var trafficLevel = NpcPersona.GetTrafficLevelForRole(role);
        var backstory = GenerateBackstory(role, era, experience);
        var personality = GeneratePersonality();
        var (shiftStart, shiftEnd) = GenerateShiftHours();

        // Backstory, personality and shift hours are not passed to Create; the setters below apply
        // them.
        var npc = NpcPersona.Create(
            organizationId, name, role, modelTier, skillLevel, trafficLevel, era, experience, null, null);

        npc.SetBackstory(backstory);
        npc.SetPersonality(personality);
        npc.SetShiftHours(shiftStart, shiftEnd);

        // The persona is added and then saved at once, so each call to this method commits its own
        // save.
        _context.NpcPersonas.Add(npc);
        await _context.SaveChangesAsync(cancellationToken);

        return npc;
    }

    /// <summary>
    /// Creates multiple NPCs to fill required roles.
    /// </summary>
    public async Task<List<NpcPersona>> CreateNpcBatchAsync(
        Guid organizationId,
        RailroadEra era,
        IEnumerable<NpcRole> requiredRoles,
        CancellationToken cancellationToken = default)
    {
        // Builds each NPC the same way CreateNpcAsync does, but nothing is saved until after the
        // loop.
        var npcs = new List<NpcPersona>();

        // A role that appears more than once yields a separate NPC each time; an empty sequence
        // still reaches the save and returns an empty list.
        foreach (var role in requiredRoles)
        {
            var name = GenerateName(era);
            var experience = GenerateExperience(role);
            var skillLevel = DetermineSkillLevel(experience);
            var modelTier = NpcPersona.GetDefaultModelTierForRole(role);
            var trafficLevel = NpcPersona.GetTrafficLevelForRole(role);
            var backstory = GenerateBackstory(role, era, experience);
            var personality = GeneratePersonality();
            var (shiftStart, shiftEnd) = GenerateShiftHours();

            var npc = NpcPersona.Create(
                organizationId, name, role, modelTier, skillLevel, trafficLevel, era, experience, null, null);

            npc.SetBackstory(backstory);
            npc.SetPersonality(personality);
            npc.SetShiftHours(shiftStart, shiftEnd);

            _context.NpcPersonas.Add(npc);
            npcs.Add(npc);
        }

        // One save commits the whole batch; if it throws, the exception propagates and no list is
        // returned.
        await _context.SaveChangesAsync(cancellationToken);

        return npcs;
    }

    /// <summary>
    /// Generates an era-appropriate name.
    /// </summary>
    public string GenerateName(RailroadEra era)
    {
        // Any era other than Steam or Transition uses the modern list.
        var firstNames = era switch
        {
            RailroadEra.Steam => SteamEraFirstNames,
            RailroadEra.Transition => TransitionEraFirstNames,
            _ => ModernEraFirstNames
        };

        // Next(n) returns 0 to n-1, so every entry in each list can be chosen.
        var firstName = firstNames[_random.Next(firstNames.Length)];
        var lastName = LastNames[_random.Next(LastNames.Length)];

        return $"{firstName} {lastName}";
    }

    /// <summary>
    /// Generates a backstory based on role and experience.
    /// </summary>
    public string GenerateBackstory(NpcRole role, RailroadEra era, int yearsExperience)
    {
        // The start year is an era base year plus a random offset, minus the years of experience.
        // For example, Steam with an offset of 10 and 20 years of experience gives 1920 + 10 - 20
        // = 1910.
        var startYear = era switch
        {
            RailroadEra.Steam => 1920 + (_random.Next(30)) - yearsExperience,
            RailroadEra.Transition => 1950 + (_random.Next(20)) - yearsExperience,
            _ => 1980 + (_random.Next(40)) - yearsExperience
        };

        var roleDescription = GetRoleDescription(role);
        var origin = GetRandomOrigin();

        // Only the Steam template uses GetEntryPosition; every template ends with a random origin
        // sentence.
        return era switch
        {
            RailroadEra.Steam => 
                $"Started on the railroad in {startYear} as a {GetEntryPosition(role)}. " +
                $"Worked way up to {roleDescription} over {yearsExperience} years. {origin}",
            RailroadEra.Transition =>
                $"Hired in {startYear} during the transition from steam to diesel. " +
                $"Has seen tremendous changes in {yearsExperience} years as a {roleDescription}. {origin}",
            _ =>
                $"Joined the railroad in {startYear}. " +
                $"Now a {roleDescription} with {yearsExperience} years of experience. {origin}"
        };
    }

    /// <summary>
    /// Generates random personality trait values.
    /// </summary>
    public NpcPersonality GeneratePersonality()
    {
        // Each of the six trait values is drawn independently; Next(41) yields 0 to 40.
        return NpcPersonality.Create(
            30 + _random.Next(41), // 30-70 range for variety
            30 + _random.Next(41),
            30 + _random.Next(41),
            30 + _random.Next(41),
            30 + _random.Next(41),
            30 + _random.Next(41));
    }

    #region Private Methods

    private int GenerateExperience(NpcRole role)
    {
        // Different roles have different experience distributions
        var tier = NpcPersona.GetDefaultModelTierForRole(role);
        
        // Uses the same role-to-tier mapping that CreateNpcAsync uses for the model tier, so
        // experience follows the NPC's tier. Any tier other than the two named falls to the last
        // arm.
        return tier switch
        {
            NpcModelTier.FoundationModel => 15 + _random.Next(25), // 15-39 years for management
            NpcModelTier.SLM => 5 + _random.Next(20),               // 5-24 years for operations/support
            _ => 1 + _random.Next(15)                               // 1-15 years for ground crew
        };
    }

    /// <summary>
    /// The arms are checked in order, so each threshold is an exclusive upper bound. For example, 4
    /// gives Apprentice, 10 gives Expert and 20 gives Master. With the experience ranges above, the
    /// FoundationModel tier (15 to 39 years) only yields Expert or Master, and the last arm (1 to
    /// 15 years) never yields Master.
    /// </summary>
    private static NpcSkillLevel DetermineSkillLevel(int yearsExperience)
    {
        return yearsExperience switch
        {
            < 2 => NpcSkillLevel.Novice,
            < 5 => NpcSkillLevel.Apprentice,
            < 10 => NpcSkillLevel.Journeyman,
            < 20 => NpcSkillLevel.Expert,
            _ => NpcSkillLevel.Master
        };
    }

    /// <summary>
    /// Returns a start and end time of day. The last pattern has an end earlier than its start
    /// because it runs past midnight, and the third ends at 24 hours rather than 0.
    /// </summary>
    private (TimeSpan shiftStart, TimeSpan shiftEnd) GenerateShiftHours()
    {
        // Common shift patterns
        var shifts = new[]
        {
            (TimeSpan.FromHours(0), TimeSpan.FromHours(8)),  // Midnight - 8am
            (TimeSpan.FromHours(8), TimeSpan.FromHours(16)), // 8am - 4pm
            (TimeSpan.FromHours(16), TimeSpan.FromHours(24)),// 4pm - Midnight
            (TimeSpan.FromHours(7), TimeSpan.FromHours(15)), // 7am - 3pm (office hours)
            (TimeSpan.FromHours(15), TimeSpan.FromHours(23)),// 3pm - 11pm
            (TimeSpan.FromHours(23), TimeSpan.FromHours(7))  // 11pm - 7am
        };

        // The array is rebuilt on every call, and each pattern is equally likely.
        return shifts[_random.Next(shifts.Length)];
    }

    /// <summary>
    /// Any role not listed falls back to its enum name through ToString.
    /// </summary>
    private static string GetRoleDescription(NpcRole role) => role switch
    {
        NpcRole.DispatcherChief => "Chief Train Dispatcher",
        NpcRole.Dispatcher => "Train Dispatcher",
        NpcRole.Trainmaster => "Division Superintendent",
        NpcRole.Yardmaster => "Yardmaster",
        NpcRole.Engineer => "Locomotive Engineer",
        NpcRole.Conductor => "Conductor",
        NpcRole.SwitchmanTower => "Tower Operator",
        NpcRole.Carman => "Car Inspector",
        NpcRole.Mechanic => "Locomotive Mechanic",
        NpcRole.GroundSwitchman => "Switchman",
        NpcRole.Hostler => "Engine Hostler",
        NpcRole.Rear_Brakeman => "Brakeman",
        NpcRole.Telegraph => "Telegrapher",
        NpcRole.StationAgent => "Station Agent",
        _ => role.ToString()
    };

    /// <summary>
    /// The starting job named in Steam-era backstories; any role not listed gets "section hand".
    /// </summary>
    private static string GetEntryPosition(NpcRole role) => role switch
    {
        NpcRole.DispatcherChief or NpcRole.Dispatcher => "telegrapher's helper",
        NpcRole.Trainmaster => "trainmaster",
        NpcRole.Yardmaster => "yard clerk",
        NpcRole.Engineer => "fireman",
        NpcRole.Conductor or NpcRole.Brakeman => "brakeman",
        NpcRole.SwitchmanTower => "interlocking helper",
        NpcRole.Carman => "car shop laborer",
        NpcRole.Hostler => "engine wiper",
        _ => "section hand"
    };

    /// <summary>
    /// Picks one of ten sentences with equal chance, to close the backstory.
    /// </summary>
    private string GetRandomOrigin()
    {
        var origins = new[]
        {
            "Third generation railroader.",
            "First in the family to work on the railroad.",
            "Learned the trade from an uncle who was a hogger.",
            "Started right out of high school.",
            "Came over from another railroad.",
            "Worked steam before transitioning to diesel.",
            "Known for handling the toughest runs.",
            "Has a reputation for being unflappable under pressure.",
            "Mentored many of the younger folks on the roster.",
            "Still tells stories about the old days."
        };

        return origins[_random.Next(origins.Length)];
    }

    #endregion
}
