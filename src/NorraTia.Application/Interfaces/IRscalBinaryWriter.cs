
namespace NorraTia.Application.Interfaces;

/// <summary>
/// Serializes and encrypts RSCAL package data into binary format.
/// </summary>
public interface IRscalBinaryWriter
{
    /// <summary>
    /// Records are written and encrypted for the given organization.
    /// </summary>
    byte[] Write(IReadOnlyList<RscalRecord> records, Guid organizationId);
}
