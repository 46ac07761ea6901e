namespace NorraTia.Domain.Enums
{
    /// <summary>
    /// Railroad staff personnel roles.
    /// </summary>
    public enum NpcRole
    {
        // Network International roles (100-199)
        PortSuperintendent = 100,
        /// <summary>
        /// Roles are grouped in hundreds blocks. OperatingOfficer is 210, which falls inside the
        /// 200 block below.
        /// </summary>
        CustomsAgent = 101,
        InterchangeClerk = 102,
        ContainerCoordinator = 103,
        InternationalDispatcher = 104,
        BorderInspector = 105,
        OperatingOfficer = 210,

        // Tier 1 roles (200-299)
        ChiefDispatcher = 200,
        /// <summary>
        /// The 200 block starts at ChiefDispatcher. Any new value must not collide with
        /// OperatingOfficer at 210.
        /// </summary>
        Dispatcher = 201,
        Trainmaster = 202,
        Yardmaster = 203,
        RoadEngineer = 204,
        RoadConductor = 205,
        HumpOperator = 206,
        CarDistributor = 207,
        CrewCaller = 208,

        // Tier 2 roles (300-399)
        LocalConductor = 300,
        /// <summary>
        /// The 300 block holds local and maintenance crew roles, numbered 300 to 309.
        /// </summary>
        Switchman = 301,
        IndustryAgent = 302,
        CarInspector = 303,
        LocomotiveMechanic = 304,
        MowForeman = 305,
        SignalMaintainer = 306,
        TowerOperator = 307,
        Brakeman = 308,
        Hostler = 309,

        // Tier 3 roles (400-499)
        ClerkTypist = 400,
        /// <summary>
        /// The 400 block holds station and clerical roles, numbered 400 to 405.
        /// </summary>
        Telegrapher = 401,
        StationAgent = 402,
        TicketAgent = 403,
        BaggageHandler = 404,
        RailroadPolice = 405,
        Superintendent = 406,
        Engineer = 407,
        Conductor = 408,
        FreightConductor = 409,
        YardOperator = 410,
        EngineHostler = 411,
        CIRMechanic = 412,
        PortMaster = 413,
        MOWForeman = 414,
        TrainDispatcher = 415,
        YardDispatcher = 416,
        InterlockingTower = 417,
        LocalRunSwitchman = 418,
        YardmasterTower = 419,
        ClassificationSupervisor = 420,
        ClassificationManager = 421,
        FreightTrainCrewConductor = 422,
        Mechanic = 423,
        RunningRepairMechanic = 424,
        DispatcherChief = 425,
        SwitchmanTower = 426,
        Carman = 427,
        GroundSwitchman = 428,
        Rear_Brakeman = 429,
        Telegraph = 430,
        DispatcherChiefTrainDispatcher = 431,
        DispatcherTrainDispatcher = 432,
        YardmasterYardMaster = 433,
        MechanicCarman = 434,
        PoliceRailroadPolice = 435,
        MechanicLocomotiveMechanic = 436,
        MaintainerSignalMaintainer = 437,
        SignalerTowerOperator = 438,
        ForemanMOWForeman = 439,
        EngineerLocomotiveEngineer = 440,
        ConductorTrainman = 441,
        EngineerFreightLocalConductor = 442,
        OperatorTraincontrol = 443,
        BrakemanRailroadBrakeman = 444,
        GuardianLead = 445,
        GuardianBrakeman = 446,
        GuardianConductor = 447,
        InspectorTom = 448,
        ClerkMaria = 449,
        HistorianWilly = 450,
        GreenbookCarter = 451,
        CollectorCassie = 452,
        WhistleDot = 453,
        CollectorCourse = 454,
        TowerHostler = 455,
        MechanicalOfficer = 456,
        DirtServicesManager = 457
    }

    /// <summary>
    /// Current operational state of an NPC.
    /// </summary>
    public enum NpcState
    {
        /// <summary>
        /// Inactive is 0, so an unset NPC reads as inactive.
        /// </summary>
        Inactive = 0,
        Idle = 1,
        Working = 2,
        OnBreak = 3,
        Traveling = 4,
        Communicating = 5,
        Waiting = 6,
        OffDuty = 7,
        Emergency = 8
    }

    /// <summary>
    /// Current emotional mood of an NPC.
    /// </summary>
    public enum NpcMood
    {
        /// <summary>
        /// Neutral is 0, the default mood.
        /// </summary>
        Neutral = 0,
        Happy = 1,
        Stressed = 2,
        Frustrated = 3,
        Tired = 4,
        Enthusiastic = 5,
        Grumpy = 6,
        Energetic = 7,
        Irritable = 8
    }

    /// <summary>
    /// NPC skill proficiency level.
    /// </summary>
    public enum NpcSkillLevel
    {
        /// <summary>
        /// Proficiency rises with the value, so numeric comparison ranks skill.
        /// </summary>
        Trainee = 0,
        Junior = 1,
        Journeyman = 2,
        Senior = 3,
        Master = 4,
        // The other ladders' names for the same five levels (prompts: Novice, Apprentice, Qualified,
        // Senior, Master; agent factory: Novice, Apprentice, Journeyman, Expert, Master), and Veteran,
        // where upgrades stop.
        Novice = Trainee,
        Apprentice = Junior,
        Expert = Senior,
        Qualified = Journeyman,
        Veteran = Master
    }

    /// <summary>
    /// LLM Model tier for NPC capabilities.
    /// </summary>
    public enum NpcModelTier
    {
        /// <summary>
        /// Tiers rise in capability from Economy to Premium.
        /// </summary>
        Economy = 0,
        Standard = 1,
        Premium = 2,
        Fast = 3,
        FoundationModel = 4,
        SLM = 5,
        Haiku = 6
    }

    /// <summary>
    /// Enum representing NPC model/quality tier.
    /// </summary>
    public enum NpcTier
    {
        /// <summary>
        /// Uses the same names and numbers as NpcModelTier, so a value cast between the two keeps
        /// its tier.
        /// </summary>
        Economy = 0,
        Standard = 1,
        Premium = 2
    }

    /// <summary>
    /// Enum representing trait categories.
    /// </summary>
    public enum NpcTraitCategory
    {
        /// <summary>
        /// WorkEthic is 0, the default category.
        /// </summary>
        WorkEthic = 0,
        Communication = 1,
        RuleFollowing = 2,
        StressResponse = 3,
        Social = 4,
        EraAttitude = 5
    }

    /// <summary>
    /// Railroad employee job categories with job titles.
    /// </summary>
    public enum OperatorRole
    {
        /// <summary>Locomotive engineer.</summary>
        LocomotiveEngineer = 0,

        /// <summary>Train conductor.</summary>
        Conductor = 1,

        /// <summary>Train dispatcher.</summary>
        Dispatcher = 2,

        /// <summary>Yardmaster.</summary>
        Yardmaster = 3,

        /// <summary>Brakeman.</summary>
        Brakeman = 4,

        /// <summary>Tower/interlocking operator.</summary>
        TowerOperator = 5,

        /// <summary>Any station or crew role collectively.</summary>
        Any = 99
    }
}
