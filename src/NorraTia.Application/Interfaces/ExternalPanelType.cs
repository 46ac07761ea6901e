namespace NorraTia.Application.Interfaces;

/// <summary>
/// Types of external control panels
/// </summary>
public enum ExternalPanelType
{
    /// <summary>LocoNet serial bus panel (Digitrax, Uhlenbrock, Arduino)</summary>
    LocoNet,

    /// <summary>S88 feedback bus panel</summary>
    S88,

    /// <summary>DCC accessory decoder panel</summary>
    DccAccessory,

    /// <summary>Direct GPIO control via Raspberry Pi or similar SBC</summary>
    Gpio,

    /// <summary>USB HID device panel</summary>
    UsbHid,

    /// <summary>Generic serial/COM port panel</summary>
    Serial,

    /// <summary>Custom panel type defined by operator</summary>
    Custom
}
