using System.Security.Cryptography;

namespace NorraTia.SharedKernel;

/// <summary>
/// Guids that ascend with creation time in SQL Server's uniqueidentifier order.
/// </summary>
public static class SequentialGuid
{
    /// <summary>
    /// Ten random bytes followed by the UTC time in milliseconds, big-endian, in the last six
    /// bytes, which SQL Server compares first.
    /// </summary>
    public static Guid NewGuid()
    {
        Span<byte> bytes = stackalloc byte[16];
        RandomNumberGenerator.Fill(bytes[..10]);
        var milliseconds = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        for (var i = 0; i < 6; i++)
        {
            bytes[15 - i] = (byte)(milliseconds >> (8 * i));
        }
        return new Guid(bytes);
    }
}
