namespace NorraTia.Infrastructure.Services.TrainController.Pipeline;

/// <summary>
/// Decoder for TC's combined DCC address field pattern: tag 0xE7 + 0x28 + 0x00, then a 5- or 6-byte payload
/// of two 0x00 bytes, two 0x00 pad bytes and the value.
/// </summary>
public static class DccAddressDecoder
{
    /// <summary>
    /// Decode the DCC value given the position of the tag header (the 0xE7 byte) and the
    /// known end of the entry's payload (typically the next entry's tagOffset).
    /// Returns null if no valid value can be decoded.
    ///
    /// Layout: [hPos]=0xE7 [hPos+1]=0x28 [hPos+2]=0x00 [hPos+3] [hPos+4] [hPos+5]=0x00 [hPos+6]=0x00 [value...]
    ///   - 5-byte payload: value is 1-255, 1 byte
    ///   - 6-byte payload: value is 1-9999, 2 bytes LE
    /// </summary>
    public static int? TryDecodeFramed(byte[] data, int headerPos, int payloadEnd)
    {
        // The header is three bytes, so the payload length counts from headerPos+3; any length
        // other than 5 or 6 means the entry is not this field.
        int payloadLen = payloadEnd - (headerPos + 3);
        if (payloadLen is not 5 and not 6)
            return null;

        // Both pad bytes must be zero before the value is trusted as a DCC address.
        if (data[headerPos + 5] != 0x00 || data[headerPos + 6] != 0x00)
            return null;

        if (payloadLen == 6)
        {
            // Two-byte little-endian value, e.g. bytes 0x10 0x27 give 0x2710 = 10000, which fails
            // the 1-9999 range.
            int v = data[headerPos + 7] | (data[headerPos + 8] << 8);
            return (v >= 1 && v <= 9999) ? v : null;
        }
        // Five-byte payload carries a single byte; zero is rejected as no address.
        int v5 = data[headerPos + 7];
        return (v5 >= 1 && v5 <= 255) ? v5 : null;
    }

    /// <summary>
    /// Decode the DCC value at offset <paramref name="headerPos"/>.
    /// The payload end is taken from the next tag (0xE7 ?? 0x00) found within 7 bytes after the header;
    /// returns null if no such tag is found.
    /// </summary>
    public static int? TryDecodeAt(byte[] data, int headerPos)
    {
        int headerEnd = headerPos + 3;
        // Search at most 7 bytes past the header, and stop two short of the end so data[b + 2]
        // stays in bounds.
        int wideUpper = Math.Min(headerEnd + 7, data.Length - 2);

        for (int b = headerEnd; b < wideUpper; b++)
        {
            // The first following tag-shaped byte pair ends this entry's payload; only offsets
            // giving a 5 or 6 byte payload can decode.
            if (data[b] == 0xE7 && data[b + 2] == 0x00)
            {
                return TryDecodeFramed(data, headerPos, b);
            }
        }
        return null;
    }
}
