namespace NorraTia.Application.Telemetry;

/// <summary>
/// Pure, dependency-free contiguity check for the append-only hash chain.
///
/// The chain order is:
/// genesis (32 zero bytes) &rarr; e1 &rarr; e2 &rarr; … &rarr; head, where
/// e1.PreviousHash = genesis, e_{n+1}.PreviousHash = e_n.Hash.
/// </summary>
public static class ChainLinkageValidator
{
    /// <summary>Length of every hash in the chain (SHA-256).</summary>
    public const int HashBytes = 32;

    /// <summary>The anchor for the first event of a fresh-or-reset tenant: 32 zero bytes.</summary>
    public static byte[] Genesis() => new byte[HashBytes];

    /// <summary>
    /// <para>
    /// Walk the chain from the stored head (or <see cref="Genesis"/> when the
    /// stored head is not <see cref="HashBytes"/> bytes) backward via each
    /// event's <c>PreviousHash</c>. The predecessor of index <c>i</c> is the
    /// event whose <c>Hash</c> equals event <c>i</c>'s <c>PreviousHash</c>.
    /// <paramref name="chainOrder"/> receives the visited indices, head first.
    /// </para>
    /// <para>
    /// Returns <see langword="false"/> on:
    /// </para>
    /// <list type="bullet">
    /// <item>Any <c>PreviousHash</c> or <c>Hash</c> not exactly
    /// <see cref="HashBytes"/> bytes.</item>
    /// <item>Duplicate <c>Hash</c> bytes among <paramref name="indices"/>.</item>
    /// <item>The walk covered fewer than <c>indices.Count</c> events.</item>
    /// </list>
    /// <para>
    /// On success, <paramref name="newHead"/> is the <c>PreviousHash</c> of the
    /// last visited event.
    /// </para>
    /// </summary>
    public static bool TryReconstruct(
        IReadOnlyList<int> indices,
        Func<int, (byte[] Hash, byte[] PreviousHash)> hashes,
        byte[]? storedHead,
        out IReadOnlyList<int> chainOrder,
        out byte[] newHead) {
        var built = new List<int>(indices.Count);
        chainOrder = built;
        // A stored head of any length but 32, including null, falls back to genesis.
        newHead = (storedHead is { Length: HashBytes }) ? storedHead : Genesis();

        var byHash = new Dictionary<string, int>(indices.Count);
        foreach (var i in indices) {
            var (h, p) = hashes(i);
            if (h is not { Length: HashBytes } || p is not { Length: HashBytes }) {
                return false;
            }
            // Keys are hex strings because byte arrays compare by reference in a dictionary.
            if (!byHash.TryAdd(Hex(h), i)) {
                return false; // duplicate hash
            }
        }

        var currentHash = Hex(newHead);
        // The walk starts at the head and follows PreviousHash backward, removing each visited
        // entry so a cycle cannot loop forever.
        while (byHash.TryGetValue(currentHash, out var idx)) {
            built.Add(idx);
            byHash.Remove(currentHash);
            currentHash = Hex(hashes(idx).PreviousHash);
        }

        // Events not reached from the head form a gap or a side branch, so the whole set is
        // rejected.
        if (built.Count != indices.Count) {
            return false;
        }

        // On success the new head is the PreviousHash of the oldest event reached, not the head
        // the walk started from.
        newHead = HexToBytes(currentHash);
        return true;
    }

    private static string Hex(byte[] b) => Convert.ToHexString(b);

    private static byte[] HexToBytes(string s) => Convert.FromHexString(s);

    /// <summary>
    /// <para>
    /// Validate <paramref name="chainOrderedEvents"/> as a contiguous chain
    /// anchored at <paramref name="storedHead"/>.
    /// </para>
    /// <para>
    /// Returns <see langword="true"/> when every event's <c>PreviousHash</c>
    /// equals the running "expected" hash, which starts at
    /// <paramref name="storedHead"/> if it is 32 bytes, otherwise at the
    /// genesis pattern (32 zero bytes), and then becomes each event's <c>Hash</c>.
    /// </para>
    /// <para>
    /// Returns <see langword="false"/> on the first mismatch or on any hash
    /// that is not 32 bytes. <paramref name="newHead"/> is set to the last
    /// event's <c>Hash</c> on success or left as the anchor on failure.
    /// </para>
    /// </summary>
    public static bool TryValidate(
        IReadOnlyList<(byte[] PreviousHash, byte[] Hash)> chainOrderedEvents,
        byte[]? storedHead,
        out byte[] newHead) {
        // The anchor is assigned before any check so the out value is set on every return path.
        newHead = (storedHead is { Length: HashBytes }) ? storedHead : Genesis();

        // An empty list is valid and leaves the head at the anchor.
        if (chainOrderedEvents.Count == 0) {
            return true;
        }

        var expected = newHead;
        foreach (var e in chainOrderedEvents) {
            if (e.PreviousHash is not { Length: HashBytes }) {
                return false;
            }

            if (e.Hash is not { Length: HashBytes }) {
                return false;
            }

            // Each event must point at the previous event's Hash; the first must point at the
            // anchor.
            if (!Equal(e.PreviousHash, expected)) {
                return false;
            }

            expected = e.Hash;
        }

        newHead = expected;
        return true;
    }

    /// <summary>
    /// Byte-by-byte comparison that stops at the first difference.
    /// </summary>
    private static bool Equal(byte[] a, byte[] b) {
        if (a.Length != b.Length) {
            return false;
        }

        for (var i = 0; i < a.Length; i++) {
            if (a[i] != b[i]) {
                return false;
            }
        }

        return true;
    }
}
