using NorraTia.Domain.Enums;
using NorraTia.Domain.ValueObjects;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

/// <summary>
/// NPC persona — a railroad staff member with a personality, role, and model tier
/// </summary>
public class NpcPersona : BaseEntity, ITenantEntity
{
    /// <summary>
    /// Organization this persona belongs to
    /// </summary>
    public Guid OrganizationId { get; set; }

    /// <summary>
    /// Display name (e.g., "Dave", "Marcus", "Earl")
    /// </summary>
    public string Name { get; private set; } = string.Empty;

    /// <summary>
    /// Role in railroad operations
    /// </summary>
    public NpcRole Role { get; private set; }

    /// <summary>
    /// AI model tier (determines quality and cost)
    /// </summary>
    public NpcModelTier ModelTier { get; private set; }

    /// <summary>
    /// Skill level (affects mistake rates, tone, detail)
    /// </summary>
    public NpcSkillLevel SkillLevel { get; private set; }

    /// <summary>
    /// Personality traits
    /// </summary>
    public NpcPersonality Personality { get; private set; } = NpcPersonality.Neutral();

    /// <summary>
    /// Current mood (in-game emotional state)
    /// </summary>
    public NpcMood Mood { get; private set; }

    /// <summary>
    /// Current behavioral state
    /// </summary>
    public NpcState State { get; private set; }

    /// <summary>
    /// Whether this persona is available for activation
    /// </summary>
    public bool IsAvailable { get; private set; } = true;

    /// <summary>
    /// Traffic level this persona filters events by
    /// </summary>
    public TrafficLevel TrafficLevel { get; private set; }

    /// <summary>
    /// Historical era (determines communication style, vocabulary, tools)
    /// </summary>
    public RailroadEra Era { get; private set; }

    /// <summary>
    /// Years of experience (affects titles, confidence, and knowledge references)
    /// </summary>
    public int YearsExperience { get; private set; }

    /// <summary>
    /// Backstory injected into their system prompt
    /// </summary>
    public string? Backstory { get; private set; }

    /// <summary>
    /// System prompt additions specific to this instance
    /// </summary>
    public string? SystemPromptAdditions { get; private set; }

    /// <summary>
    /// Last known location in the yard
    /// </summary>
    public string? CurrentLocation { get; private set; }

    /// <summary>
    /// Shift schedule time (when this NPC is on duty)
    /// </summary>
    public TimeSpan ShiftStart { get; private set; }

    /// <summary>
    /// Shift end time
    /// </summary>
    public TimeSpan ShiftEnd { get; private set; }

    /// <summary>
    /// Cumulative token consumption for budget tracking
    /// </summary>
    public long TotalTokensConsumed { get; private set; }

    /// <summary>
    /// Estimated cost in USD
    /// </summary>
    public decimal TotalEstimatedCostUsd { get; private set; }

    /// <summary>
    /// Credits charged to org (after markup)
    /// </summary>
    public int TotalCreditsCharged { get; private set; }

    /// <summary>
    /// Last activity timestamp
    /// </summary>
    public DateTime? LastActiveAt { get; private set; }

    /// <summary>
    /// Parameterless constructor kept private so only the persistence layer materialises rows; all
    /// other creation goes through Create, which sets the state defaults.
    /// </summary>
    private NpcPersona()
    {
        // EF Core constructor
    }

    /// <summary>
    /// Create a new NPC persona from a template
    /// </summary>
    public static NpcPersona Create(
        Guid organizationId,
        string name,
        NpcRole role,
        NpcModelTier modelTier,
        NpcSkillLevel skillLevel,
        TrafficLevel trafficLevel,
        RailroadEra era,
        int yearsExperience = 5,
        NpcPersonality? personality = null,
        string? createdBy = null)
    {
        // New personas start Inactive, Neutral mood and available, with a default 08:00 to 16:00
        // shift; no argument is validated here, so an empty name or negative experience is stored
        // as given.
        return new NpcPersona
        {
            OrganizationId = organizationId,
            Name = name,
            Role = role,
            ModelTier = modelTier,
            SkillLevel = skillLevel,
            TrafficLevel = trafficLevel,
            Era = era,
            YearsExperience = yearsExperience,
            Personality = personality ?? NpcPersonality.Neutral(),
            State = NpcState.Inactive,
            Mood = NpcMood.Neutral,
            IsAvailable = true,
            ShiftStart = TimeSpan.FromHours(8),
            ShiftEnd = TimeSpan.FromHours(16),
            CreatedAt = DateTime.UtcNow,
            CreatedBy = createdBy
        };
    }

    /// <summary>
    /// Set the backstory for this NPC
    /// </summary>
    public void SetBackstory(string backstory)
    {
        // Any string is accepted, including empty; only the audit timestamp changes besides the
        // text.
        Backstory = backstory;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Set personality traits
    /// </summary>
    public void SetPersonality(NpcPersonality personality)
    {
        // Null is rejected so Personality is never null after construction, matching the Neutral
        // default used by Create.
        Personality = personality ?? throw new ArgumentNullException(nameof(personality));
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Set custom system prompt additions
    /// </summary>
    public void SetSystemPromptAdditions(string? additions)
    {
        // Null is allowed and clears the additions.
        SystemPromptAdditions = additions;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Set shift schedule
    /// </summary>
    public void SetShiftHours(TimeSpan start, TimeSpan end)
    {
        // Start is not required to precede end, so a shift such as 22:00 to 06:00 is stored as
        // given; readers must handle the wrap past midnight themselves.
        ShiftStart = start;
        ShiftEnd = end;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Activate the NPC into the game world
    /// </summary>
    public void Activate(string location)
    {
        // Activating also restores IsAvailable, undoing a prior Deactivate or GoOffDuty, and
        // stamps LastActiveAt.
        State = NpcState.Idle;
        CurrentLocation = location;
        IsAvailable = true;
        LastActiveAt = DateTime.UtcNow;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Deactivate — mark inactive and unavailable
    /// </summary>
    public void Deactivate()
    {
        // Unlike SetState, this does not touch LastActiveAt, so the last-active time keeps the
        // moment of real activity.
        State = NpcState.Inactive;
        IsAvailable = false;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Go off duty — mark off duty and unavailable
    /// </summary>
    public void GoOffDuty()
    {
        // OffDuty and Inactive both leave IsAvailable false; only Activate sets it back to true.
        State = NpcState.OffDuty;
        IsAvailable = false;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Update behavioral state
    /// </summary>
    public void SetState(NpcState state)
    {
        // SetState changes neither IsAvailable nor CurrentLocation, so setting Idle directly does
        // not make an unavailable persona available again.
        State = state;
        LastActiveAt = DateTime.UtcNow;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Update mood
    /// </summary>
    public void SetMood(NpcMood mood)
    {
        Mood = mood;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Update location
    /// </summary>
    public void SetLocation(string location)
    {
        CurrentLocation = location;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Record token usage for tracking
    /// </summary>
    public void RecordTokenUsage(int inputTokens, int outputTokens, decimal estimatedCostUsd, int creditsCharged)
    {
        // The two ints are added as int before widening to long, so a single call whose sum
        // exceeds int range wraps before reaching the long total; for example 2,000,000,000 plus
        // 2,000,000,000 wraps negative.
        TotalTokensConsumed += inputTokens + outputTokens;
        TotalEstimatedCostUsd += estimatedCostUsd;
        // Credits accumulate in an int, so a very large lifetime total can overflow; negative
        // inputs are accepted and reduce the totals.
        TotalCreditsCharged += creditsCharged;
        LastActiveAt = DateTime.UtcNow;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Upgrade skill level (from training/XP)
    /// </summary>
    public void UpgradeSkill()
    {
        // Stops at Veteran so the cast never yields a value past the last defined level; calls at
        // Veteran change nothing, not even UpdatedAt.
        if (SkillLevel < NpcSkillLevel.Veteran)
        {
            // Relies on the skill levels being consecutive integers in ascending order.
            SkillLevel = (NpcSkillLevel)((int)SkillLevel + 1);
            UpdatedAt = DateTime.UtcNow;
        }
    }

    /// <summary>
    /// Add years of experience
    /// </summary>
    public void AddExperience(int years = 1)
    {
        // Negative years are accepted and lower the total.
        YearsExperience += years;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Get the default model tier for a role
    /// </summary>
    public static NpcModelTier GetDefaultModelTierForRole(NpcRole role)
    {
        // Roles not listed fall through to Economy, so any newly added role gets the cheapest tier
        // until it is mapped here.
        return role switch
        {
            // Chief dispatcher and senior roles get higher-tier models
            NpcRole.ChiefDispatcher => NpcModelTier.Premium,
            NpcRole.Dispatcher => NpcModelTier.Premium,
            NpcRole.PortSuperintendent => NpcModelTier.Premium,
            NpcRole.InternationalDispatcher => NpcModelTier.Premium,
            NpcRole.Trainmaster => NpcModelTier.Premium,
            NpcRole.OperatingOfficer => NpcModelTier.Premium,
            // Supervisors and mid-level get standard models
            NpcRole.Yardmaster => NpcModelTier.Standard,
            NpcRole.RoadEngineer => NpcModelTier.Standard,
            NpcRole.RoadConductor => NpcModelTier.Standard,
            NpcRole.LocalConductor => NpcModelTier.Standard,
            NpcRole.HumpOperator => NpcModelTier.Standard,
            NpcRole.TowerOperator => NpcModelTier.Standard,
            NpcRole.CarDistributor => NpcModelTier.Standard,
            // Support, clerical, and junior roles get lower-tier models
            _ => NpcModelTier.Economy
        };
    }

    /// <summary>
    /// Get the default traffic level for a role
    /// </summary>
    public static TrafficLevel GetTrafficLevelForRole(NpcRole role)
    {
        // Unlisted roles default to Local; a role must be added to an arm here to receive wider
        // traffic.
        return role switch
        {
            NpcRole.PortSuperintendent => TrafficLevel.International,
            NpcRole.CustomsAgent => TrafficLevel.International,
            NpcRole.InterchangeClerk => TrafficLevel.International,
            NpcRole.ContainerCoordinator => TrafficLevel.International,
            NpcRole.InternationalDispatcher => TrafficLevel.International,
            NpcRole.BorderInspector => TrafficLevel.International,
            NpcRole.ChiefDispatcher => TrafficLevel.National,
            NpcRole.Dispatcher => TrafficLevel.National,
            NpcRole.Trainmaster => TrafficLevel.National,
            NpcRole.OperatingOfficer => TrafficLevel.National,
            NpcRole.Yardmaster => TrafficLevel.National,
            NpcRole.RoadEngineer => TrafficLevel.National,
            NpcRole.RoadConductor => TrafficLevel.National,
            NpcRole.HumpOperator => TrafficLevel.National,
            NpcRole.CarDistributor => TrafficLevel.National,
            NpcRole.CrewCaller => TrafficLevel.National,
            _ => TrafficLevel.Local
        };
    }

    /// <summary>
    /// Soft delete only: the row stays and the state fields are untouched, so a deleted persona can
    /// still read as available.
    /// </summary>
    public void Delete(string? deletedBy = null)
    {
        DeletedAt = DateTime.UtcNow;
        DeletedBy = deletedBy;
    }
}
