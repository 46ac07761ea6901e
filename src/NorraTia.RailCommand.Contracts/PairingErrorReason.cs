/*
 * Pairing failure reasons; the attribute makes System.Text.Json write and read member names
 * instead of numbers.
 */
using System.Text.Json.Serialization;

namespace NorraTia.RailCommand.Contracts;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum PairingErrorReason
{
    InvalidCode,
    CodeExpired,
    CodeAlreadyUsed,
    VersionMismatch,
    PairingCodeRequired,
    PairingClosed,
}
