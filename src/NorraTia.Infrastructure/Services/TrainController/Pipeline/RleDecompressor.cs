namespace NorraTia.Infrastructure.Services.TrainController.Pipeline;

/// <summary>
/// Decompressor for the RLE wrapper that envelops "YRRG" streams.
/// Encoded as raw bytes E7 [count] [value]; literal E7's are double-escaped.
/// </summary>
public static class RleDecompressor
{
    /// <summary>
    /// Decompress a slice of the source span, walking from offset and stopping after
    /// exactly outputLength decoded bytes. Reads from source; allocates the output buffer.
    /// </summary>
    public static byte[] Decompress(ReadOnlySpan<byte> source, int offset, int outputLength)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(offset);
        ArgumentOutOfRangeException.ThrowIfNegative(outputLength);

        byte[] output = new byte[outputLength];
        int outPos = 0;
        int inPos = offset;

        while (outPos < outputLength)
        {
            if (inPos >= source.Length)
            {
                throw new System.IO.InvalidDataException(
                    $"YRRG RLE: source exhausted at input offset {inPos} with "
                    + $"{outputLength - outPos} of {outputLength} output byte(s) still required.");
            }

            byte b = source[inPos];

            // Any byte other than 0xE7 is copied as a literal.
            if (b != 0xE7)
            {
                output[outPos++] = b;
                inPos++;
                continue;
            }

            if (inPos + 1 >= source.Length)
            {
                throw new System.IO.InvalidDataException(
                    $"YRRG RLE: truncated 0xE7 escape at input offset {inPos} (no follower byte).");
            }

            // E7 E7 is an escaped literal 0xE7, so a run count of 0xE7 cannot be encoded.
            if (source[inPos + 1] == 0xE7)
            {
                output[outPos++] = 0xE7;
                inPos += 2;
                continue;
            }

            if (inPos + 2 >= source.Length)
            {
                throw new System.IO.InvalidDataException(
                    $"YRRG RLE: truncated run at input offset {inPos} (count present, value byte missing).");
            }

            byte runCount = source[inPos + 1];
            byte runValue = source[inPos + 2];
            inPos += 3;

            // A run is clipped at outputLength; e.g. 5 bytes left and a run of 20 writes 5 and
            // stops, ignoring the rest.
            int fillLen = Math.Min(runCount, outputLength - outPos);

            for (int i = 0; i < fillLen; i++)
                output[outPos++] = runValue;
        }

        return output;
    }

    /// <summary>
    /// Decompress the entire source walking from offset 0, returning both the decompressed bytes and
    /// the raw-stream offset of every output byte's opcode. A trailing 0xE7 without a complete run
    /// is kept as a literal byte rather than throwing.
    /// </summary>
    public static DecompressedStream DecompressAll(ReadOnlySpan<byte> source)
    {
        // Capacity is a guess; runs can expand far beyond twice the input.
        List<byte> out_ = new(source.Length * 2);
        List<int> offs = new(source.Length * 2);
        int inPos = 0;
        int n = source.Length;

        while (inPos < n)
        {
            byte b = source[inPos];

            if (b != 0xE7)
            {
                out_.Add(b);
                offs.Add(inPos);
                inPos++;
            }
            else if (inPos + 1 < n && source[inPos + 1] == 0xE7)
            {
                out_.Add(0xE7);
                offs.Add(inPos);
                inPos += 2;
            }
            else if (inPos + 2 < n)
            {
                int runCount = source[inPos + 1];
                byte runValue = source[inPos + 2];

                // A run count of zero consumes three input bytes and writes nothing.
                for (int i = 0; i < runCount; i++)
                {
                    out_.Add(runValue);
                    // Every byte of a run records the offset of the run's opcode, so RawOffsets
                    // stays the same length as Bytes.
                    offs.Add(inPos);
                }

                inPos += 3;
            }
            else
            {
                out_.Add(b);
                offs.Add(inPos);

                inPos++;
            }
        }

        return new DecompressedStream(out_.ToArray(), offs.ToArray());
    }
}

/// <summary>
/// A decompressed YRRG stream together with the raw-stream offset of each decompressed byte.
/// </summary>
public readonly record struct DecompressedStream(byte[] Bytes, int[] RawOffsets);
