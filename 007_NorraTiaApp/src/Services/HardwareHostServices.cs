namespace NorraTia.App.Services;

/// <summary>Health of the running engine host.</summary>
public enum EngineHealth { Unknown = 0, Online = 1, NoHardware = 2, Degraded = 3, Offline = 4 }

/// <summary>Coarse layout-to-engine binding state (pre-route).</summary>
public enum HardwareLinkState { Online = 0, NoHardware = 1, Offline = 2 }
