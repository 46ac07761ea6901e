namespace NorraTia.App.Services;

/// <summary>Coarse layout-to-engine binding state (pre-route).</summary>
public enum HardwareLinkState { Online = 0, NoHardware = 1, Offline = 2, Connected = Online, Unknown = 3 }
