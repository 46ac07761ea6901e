namespace NorraTia.Application.Interfaces;

/// <summary>
/// Brake test types per FRA 49 CFR 232 and AAR rules.
/// </summary>
public enum BrakeTestType
{
    /// <summary>Initial terminal test — full FRA trainline take-up source.</summary>
    InitialTerminal,
    /// <summary>Running brake test — verify pressure at modulation source.</summary>
    RunningTest,
    /// <summary>Class I mechanical inspection — brake system inspected at mechanical facility.</summary>
    ClassOneAirTest,
    /// <summary>Class II air test — station-to-station.</summary>
    ClassTwoAirTest,
    /// <summary>Transfer air test — yard transfer ≤ 5 cars.</summary>
    TransferTest,
    /// <summary>Hand brake test — parking brake verification.</summary>
    HandBrakeTest
}
