namespace NorraTia.Application.Commands.RailCommand;

/// <summary>Optimistic-concurrency helper for LayoutHardwareConnection edits.</summary>
internal static class SlotConcurrency
{
    /// <returns>True if the supplied RowVersion matches the stored one, or if the caller did not
    /// supply one (i.e. they are opting out of the check).</returns>
    public static bool RowVersionMatches(byte[]? supplied, byte[]? stored)
    {
        if (supplied is null)
        {
            return true;
        }

        // A caller that supplied a version never matches a row that has none.
        if (stored is null)
        {
            return false;
        }

        // The comparison is byte by byte, so arrays of different length never match.
        return supplied.AsSpan().SequenceEqual(stored);
    }
}
