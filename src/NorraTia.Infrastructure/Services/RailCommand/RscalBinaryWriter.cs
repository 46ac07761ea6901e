/*
 * Serializes rolling-stock speed calibration records into one byte array. A header holds the
 * magic, format version and record count. Each record follows as its Guid, forward and reverse
 * step tables, and a 32-byte HMAC-SHA256 over those bytes. The HMAC key is the SHA-256 of a string
 * built from the organization id, so the tags differ per organization.
 */
using NorraTia.Application.Interfaces;
using System.Security.Cryptography;
using System.Text;

namespace NorraTia.Infrastructure.Services.RailCommand;

public sealed class RscalBinaryWriter : IRscalBinaryWriter
{
    private const uint Magic = 0x4C435352; // "RSCL" as little-endian bytes
    private const ushort FormatVersion = 1;

    public byte[] Write(IReadOnlyList<RscalRecord> records, Guid organizationId)
    {
        var hmacKeyBytes = SHA256.HashData(Encoding.UTF8.GetBytes($"RSCAL-{organizationId}"));

        using var ms = new MemoryStream();
        using var bw = new BinaryWriter(ms);

        bw.Write(Magic);
        bw.Write(FormatVersion);
        bw.Write((uint)records.Count);

        foreach (var record in records)
        {
            var recordStart = (int)ms.Position;

            bw.Write(record.RollingStockId.ToByteArray()); // 16 bytes Guid

            WriteSteps(bw, record.ForwardSteps);
            WriteSteps(bw, record.ReverseSteps);

            // The HMAC covers only this record's bytes, the Guid and both step tables, not the
            // header or earlier records.
            var recordLength = (int)ms.Position - recordStart;
            var recordData = ms.ToArray().AsSpan(recordStart, recordLength);

            var hmac = HMACSHA256.HashData(hmacKeyBytes, recordData);
            bw.Write(hmac);
        }

        return ms.ToArray();
    }

    private static void WriteSteps(BinaryWriter writer, List<RscalSpeedStep> steps)
    {
        // Each step table is prefixed with its entry count written as a ushort.
        writer.Write((ushort)steps.Count);
        foreach (var step in steps)
        {
            writer.Write(step.StepNumber);
            WriteByteSwappedFloat(writer, step.ScaleMph);
            WriteByteSwappedFloat(writer, step.StoppingMm);
        }
    }

    /// <summary>
    /// BinaryWriter writes the other fields little-endian. Reversing BitConverter's host-order
    /// bytes makes these floats big-endian on little-endian hosts.
    /// </summary>
    private static void WriteByteSwappedFloat(BinaryWriter writer, float value)
    {
        var bytes = BitConverter.GetBytes(value);
        Array.Reverse(bytes);
        writer.Write(bytes);
    }
}
