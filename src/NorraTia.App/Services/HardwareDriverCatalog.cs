namespace NorraTia.App.Services;

/// <summary>
/// A DCC command-station / feedback stack the mobile app also speaks, surfaced verbatim by
/// <c>GET /api/drivers</c> so the desktop picker mirrors the mobile one's exact set and Code
/// strings — they are the keys the engine and the shared project file key on.
/// </summary>
/// <remarks>
/// The engine's <c>EngineCommand</c> targets carry no extra per-driver settings in this app
/// today (<c>starscream --connect</c> opens a plain TCP connection), so the richer fields the
/// mobile catalog carries — default port, data bits, stop bits, parity, flow control, capability
/// flags — have nothing to bind to on the desktop and are deliberately not surfaced here:
/// surfacing a control that configures nothing would be UI without behaviour. <see cref="Code"/>
/// is the exact value sent and stored; the rest is display copy and placeholder guidance.
/// </remarks>
public sealed record HardwareDriver(string Code, string Label, string Placeholder, string Hint);

/// <summary>
/// Mirror of the mobile app's driver catalog (a later version of which serves this over
/// <c>GET /api/drivers</c>): one entry per supported station, keyed by <c>Code</c>, which is the
/// exact value sent to the engine and stored in the shared project file.
/// </summary>
/// <remarks>
/// Codes are exact and case-sensitive against the engine and the project file. Keep this in
/// parity with the mobile catalog, <c>NorraTia.App/Services/HardwareDriverCatalog.cs</c> and
/// the engine's supported command-station list in <c>2 Rust/NorraTia.Engine/main/src/px_api/mod.rs</c>
/// — the engine command path accepts these same driver keys.
/// </remarks>
public static class HardwareDriverCatalog
{
  /// <summary>The driver with the given <paramref name="code"/> (ordinal, case-insensitive match),
  /// or <c>null</c> for blank input or a code outside the catalog.</summary>
  public static HardwareDriver? Find(string? code)
  {
    // Null, empty or whitespace-only input returns null without scanning. Other input is not
    // trimmed, so " Z21" with a leading space matches nothing and also gives null.
    if (string.IsNullOrWhiteSpace(code))
    {
      return null;
    }

    // A linear scan in picker display order that returns the first match. Codes must therefore
    // stay distinct when case is ignored, or the later of two entries could never be found.
    foreach (HardwareDriver driver in Drivers)
    {
      // The match ignores case, so "z21" finds the Z21 entry. The exact spelling to send or store
      // comes from the returned entry's Code, not from the caller's input.
      if (string.Equals(driver.Code, code, StringComparison.OrdinalIgnoreCase))
      {
        return driver;
      }
    }

    // Any non-blank code outside the catalog ends here as null, so callers must handle unknown
    // codes themselves.
    return null;
  }

  /// <summary>Every supported driver, in picker display order. Placeholders and hints mirror the
  /// mobile catalog, so the two surfaces show the same guidance.</summary>
  public static IReadOnlyList<HardwareDriver> Drivers { get; } =
  [
    new("Z21", "Roco z21 / Fleischmann z21",
        "192.168.1.50",
        "IP address of the z21/DR5000 (UDP port 21105)"),
    new("Digikeijs", "Digikeijs DR5000 (z21 compatible)",
        "192.168.1.50",
        "IP address of the DR5000 (z21 protocol)"),
    new("DccEx", "DCC-EX (Arduino / ESP32)",
        "COM3",
        "Serial/COM port or IP:port of the DCC-EX Arduino"),
    new("LocoNet", "Digitrax LocoNet (PR3/PR4/LocoBuffer)",
        "COM3",
        "Serial/COM port of the PR4 or LocoNet USB interface"),
    new("NCE", "NCE (PowerHouse / PowerCab)",
        "COM3",
        "Serial/COM port of the NCE USB Interface"),
    new("XpressNet", "Lenz / XpressNet (LI-USB / Atlas / Hornby)",
        "COM3",
        "Serial/COM port of the LI-USB XpressNet interface"),
    new("ECoS", "ESU ECoS (Ethernet)",
        "192.168.1.100",
        "IP address of the ECoS (TCP port 15471)"),
    new("Marklin", "Märklin CS2/CS3 (Ethernet)",
        "192.168.1.200",
        "IP address of the CS2/CS3 (TCP port 15731)"),
    new("LCC", "TCS CS-105 / LCC/OpenLCB (TCP)",
        "192.168.1.75:12021",
        "IP:port of the LCC/OpenLCB TCP gateway (default 12021)"),
    new("EasyDcc", "CVP EasyDCC (Serial)",
        "COM3",
        "Serial/COM port of the CVP EasyDCC station (9600 baud)"),
    new("CBUS", "MERG CBUS (CAN over TCP)",
        "192.168.1.60:5550",
        "IP:port of the MERG CBUS TCP gateway (default 5550)"),
    new("Selectrix", "Selectrix / Rautenhaus (Serial)",
        "COM3",
        "Serial/COM port of the Rautenhaus RMX/SX interface (9600 baud)"),
    new("WiThrottle", "WiThrottle Server (WiFi TCP)",
        "192.168.1.50:12090",
        "IP:port of the WiThrottle server"),
    new("JMRI", "JMRI Bridge (WebSocket)",
        "ws://localhost:12080/json/",
        "WebSocket URL of the JMRI JSON server"),
    new("S88", "S88 / HSI-88 Feedback Bus (Serial)",
        "COM3",
        "Serial/COM port of the HSI-88 or s88 USB interface"),
  ];
}
