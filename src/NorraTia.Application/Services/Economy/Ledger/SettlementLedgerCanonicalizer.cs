using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Enums;

namespace NorraTia.Application.Services.Economy.Ledger;

/// <summary>
/// Canonical-bytes builder, SHA-256 hash-link chain, and signature-payload builder for
/// settlement ledger entries.
///
/// <para>
/// Canonical v1 format (must not drift without bumping
/// <see cref="LedgerBatchProjection.LedgerSchemaVersion"/>):
/// hand-built compact JSON, fixed key order, no whitespace, no escaping outside
/// JSON's mandatory set, UTF-8 output bytes. Each per-line object is serialized
/// with the same rules, then its UTF-8 bytes are collected, lexicographically
/// sorted, and hashed as a flat concatenation into a single 32-byte
/// <c>LineItemsHash</c> (hex lowercase in the top-level JSON). This keeps the
/// canonical blob small regardless of batch size.
/// </para>
///
/// <para>
/// Both <c>CanonicalV1</c> and <c>EntryHash</c> must be computed from the stored
/// snapshot of the batch fields, never from values re-read from a different row.
/// </para>
/// </summary>
public sealed class SettlementLedgerCanonicalizer : ISettlementLedgerCanonicalizer
{
    /// <summary>
    /// Build the canonical UTF-8 byte string for an entry body.
    ///
    /// <para>
    /// <c>{"LedgerSchemaVersion":1,"BatchId":"...","OwnerOrganizationId":"...",
    /// "CounterpartyKind":"...","CounterpartyOrganizationId":null,
    /// "CounterpartyEdiTradingPartnerId":null,"CurrencyCode":"USD",
    /// "BatchPeriodStart":"2026-01-01","BatchPeriodEnd":"2026-01-31",
    /// "BatchTotalMicroCents":"123456789",
    /// "LineCount":3,"LineItemsHash":"&lt;64-hex&gt;","BatchStatusAtSigning":"PROVISIONAL"}</c>.
    /// Re-serialising the same batch always produces the same bytes; any drift in
    /// key order, number format, or encoding is a wire-format break that must bump
    /// <see cref="LedgerBatchProjection.LedgerSchemaVersion"/>.
    /// </para>
    ///
    /// <para>
    /// Dates are <c>yyyy-MM-dd</c> quoted; micro-cent totals are
    /// decimal strings, never double. <c>CounterpartyKind</c> is the enum member name.
    /// <c>LineItemsHash</c> is the 64-char lowercase hex of SHA-256 over the sorted
    /// per-line canonical bytes.
    /// </para>
    /// </summary>
    public byte[] BuildCanonicalV1(LedgerBatchProjection batch, IReadOnlyList<LedgerLineProjection> lines)
    {
        ArgumentNullException.ThrowIfNull(batch);
        ArgumentNullException.ThrowIfNull(lines);

        // The line hash is computed first because only its hex digest enters the top-level JSON,
        // so the blob size stays fixed whatever the line count. An empty list still yields a hash,
        // of zero bytes of input.
        var lineItemsHash = ToHex(ComputeLineItemsHash(lines));

        var sb = new StringBuilder(capacity: 512);
        sb.Append('{');

        AppendNumber(sb, "LedgerSchemaVersion", batch.LedgerSchemaVersion);
        sb.Append(',');
        AppendString(sb, "BatchId", FormatGuid(batch.BatchId));
        sb.Append(',');
        AppendString(sb, "OwnerOrganizationId", FormatGuid(batch.OwnerOrganizationId));
        sb.Append(',');
        // Enum member name, not its numeric value, so renaming a member changes the canonical
        // bytes just as a schema change would.
        AppendString(sb, "CounterpartyKind", batch.CounterpartyKind.ToString());
        sb.Append(',');
        AppendNullableGuid(sb, "CounterpartyOrganizationId", batch.CounterpartyOrganizationId);
        sb.Append(',');
        AppendNullableGuid(sb, "CounterpartyEdiTradingPartnerId", batch.CounterpartyEdiTradingPartnerId);
        sb.Append(',');
        AppendString(sb, "CurrencyCode", batch.CurrencyCode);
        sb.Append(',');
        // Invariant culture with an explicit pattern keeps the output independent of the host's
        // calendar and separators.
        AppendString(sb, "BatchPeriodStart", batch.BatchPeriodStart.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        sb.Append(',');
        AppendString(sb, "BatchPeriodEnd", batch.BatchPeriodEnd.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        sb.Append(',');
        // Quoted as a string so JSON consumers that parse numbers as doubles cannot round large
        // micro-cent totals.
        AppendString(sb, "BatchTotalMicroCents", batch.BatchTotalMicroCents.ToString(CultureInfo.InvariantCulture));
        sb.Append(',');
        // Counts the lines actually passed in, not a stored figure, so a dropped or added line
        // changes the canonical bytes even when the hash collides.
        AppendNumber(sb, "LineCount", lines.Count);
        sb.Append(',');
        AppendString(sb, "LineItemsHash", lineItemsHash);
        sb.Append(',');
        AppendString(sb, "BatchStatusAtSigning", batch.BatchStatusAtSigning);

        sb.Append('}');

        return Encoding.UTF8.GetBytes(sb.ToString());
    }

    /// <summary>
    /// SHA-256 over the per-line canonical bytes, sorted by byte-wise ordinal
    /// comparison and hashed as one flat concatenation.
    /// </summary>
    public byte[] ComputeLineItemsHash(IReadOnlyList<LedgerLineProjection> lines)
    {
        ArgumentNullException.ThrowIfNull(lines);

        // Each line is serialised before sorting, so the order in which callers pass lines never
        // affects the hash.
        var lineBytes = new byte[lines.Count][];
        for (var i = 0; i < lines.Count; i++)
        {
            lineBytes[i] = BuildLineCanonical(lines[i]);
        }

        // Ordinal byte order rather than string order avoids culture-sensitive collation;
        // duplicate lines stay as separate entries and both contribute.
        Array.Sort(lineBytes, CompareBytesOrdinal);

        using var sha = SHA256.Create();
        foreach (var bytes in lineBytes)
        {
            // The sorted blobs are hashed back to back with no separator, relying on each being a
            // closed JSON object so boundaries cannot shift.
            sha.TransformBlock(bytes, 0, bytes.Length, null, 0);
        }
        sha.TransformFinalBlock(Array.Empty<byte>(), 0, 0);
        return sha.Hash!;
    }

    /// <summary>
    /// Per-batch hash link: canonical bytes concatenated with the hash of the
    /// preceding ledger row, then SHA-256 of the full buffer.
    /// </summary>
    /// <remarks>
    /// The "previous hash" for the org/direction pair's first row is 32 zero bytes
    /// (<see cref="GenesisPreviousHash"/>). Callers must snapshot the entry hash of
    /// their last committed row inside the same transaction that inserts the new
    /// row—otherwise the chain can silently reorder under concurrent signing.
    /// </remarks>
    public byte[] ComputeEntryHash(byte[] canonicalV1, byte[] previousHash)
    {
        ArgumentNullException.ThrowIfNull(canonicalV1);
        ArgumentNullException.ThrowIfNull(previousHash);

        // Both a zero-filled genesis value and a real predecessor hash are 32 bytes; any other
        // length is rejected rather than hashed.
        if (previousHash.Length != 32)
        {
            throw new ArgumentException(
                message: "previousHash must be exactly 32 bytes (SHA-256 width).",
                paramName: nameof(previousHash));
        }

        using var sha = SHA256.Create();
        // Order matters: canonical bytes first, previous hash last, matching SHA256(canonicalV1 ||
        // previousHash) in the report.
        sha.TransformBlock(canonicalV1, 0, canonicalV1.Length, null, 0);
        sha.TransformFinalBlock(previousHash, 0, previousHash.Length);
        return sha.Hash!;
    }

    /// <summary>32 zero bytes: paired with the first row in an org/direction chain.</summary>
    public byte[] GenesisPreviousHash => new byte[32];

    /// <summary>
    /// Per-line canonical bytes: <c>{"Category":...,"GrossAmountMicroCents":"...",
    /// "NetAmountMicroCents":"...","ShipmentRef":...}</c>, UTF-8 encoded.
    /// Sorted by byte-wise ordinal comparison of the UTF-8 bytes before hashing.
    /// </summary>
    private static byte[] BuildLineCanonical(LedgerLineProjection line)
    {
        var sb = new StringBuilder(capacity: 128);
        sb.Append('{');

        // Category alone may be null and is written as the literal null; ShipmentRef is always
        // emitted as a quoted string.
        AppendNullableString(sb, "Category", line.Category);
        sb.Append(',');
        AppendString(sb, "GrossAmountMicroCents", line.GrossAmountMicroCents.ToString(CultureInfo.InvariantCulture));
        sb.Append(',');
        AppendString(sb, "NetAmountMicroCents", line.NetAmountMicroCents.ToString(CultureInfo.InvariantCulture));
        sb.Append(',');
        AppendString(sb, "ShipmentRef", line.ShipmentRef);

        sb.Append('}');

        return Encoding.UTF8.GetBytes(sb.ToString());
    }

    // ---- Canonical JSON primitives ----
    //
    // Hand-rolled to prevent drift: every field is serialised exactly once in a
    // fixed order and escaped only for control chars + " + \.

    private static void AppendNumber(StringBuilder sb, string name, long value)
    {
        AppendKey(sb, name);
        sb.Append(value.ToString(CultureInfo.InvariantCulture));
    }

    private static void AppendString(StringBuilder sb, string name, string value)
    {
        AppendKey(sb, name);
        AppendEscaped(sb, value);
    }

    private static void AppendNullableString(StringBuilder sb, string name, string? value)
    {
        AppendKey(sb, name);
        if (value is null)
        {
            sb.Append("null");
            return;
        }
        AppendEscaped(sb, value);
    }

    private static void AppendNullableGuid(StringBuilder sb, string name, Guid? value)
    {
        AppendKey(sb, name);
        if (value is null)
        {
            sb.Append("null");
            return;
        }
        AppendEscaped(sb, FormatGuid(value.Value));
    }

    private static void AppendKey(StringBuilder sb, string name)
    {
        sb.Append('"').Append(name).Append("\":");
    }

    private static void AppendEscaped(StringBuilder sb, string value)
    {
        sb.Append('"');
        foreach (var ch in value)
        {
            switch (ch)
            {
                case '"':
                    sb.Append("\\\"");
                    break;
                case '\\':
                    sb.Append("\\\\");
                    break;
                default:
                    if (ch < 0x20)
                    {
                        sb.Append("\\u").Append(((int)ch).ToString("x4", CultureInfo.InvariantCulture));
                    }
                    else
                    {
                        sb.Append(ch);
                    }
                    break;
            }
        }
        sb.Append('"');
    }

    /// <summary>
    /// Hyphenated lowercase form, e.g. 8-4-4-4-12 hex digits, so the same id always serialises to
    /// the same 36 characters.
    /// </summary>
    private static string FormatGuid(Guid value) => value.ToString("D").ToLowerInvariant();

    private static string ToHex(byte[] bytes) => Convert.ToHexString(bytes).ToLowerInvariant();

    // Byte-wise ordinal comparison: "sorted lexicographically by UTF-8 byte
    // sequence", so every CanonicalV1 comparison means the same thing.
    private static int CompareBytesOrdinal(byte[] x, byte[] y)
    {
        var n = Math.Min(x.Length, y.Length);
        for (var i = 0; i < n; i++)
        {
            var c = x[i].CompareTo(y[i]);
            if (c != 0) return c;
        }
        // When one array is a prefix of the other, the shorter sorts first.
        return x.Length.CompareTo(y.Length);
    }

    /// <summary>
    /// Signature payload V1. A single SHA-256 input buffer per signer role, canonicalised
    /// so the payload is the same regardless of the client's culture / JSON library.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Inputs: schema version integer, an algorithm identifier, the role enum name,
    /// the signer organisation id (canonical lowercase GUID), the public key id, and
    /// the fixed-length entry hash. Delimiters are literal pipes and an <c>=</c> sign
    /// after each field name so the payload is self-documenting.
    /// </para>
    ///
    /// <para>
    /// Format: <c>"RCLEDGERv=" + version + "|alg=" + alg + "|role=" + role.ToString() + "|signerOrg=" + guid +
    /// "|keyId=" + keyId + "|entry=" + lower_hex(entryHash)</c>, returned as its SHA-256 so the signature is always
    /// a fixed-size input regardless of inputs. Any drift in delimiter choice, field order, or encoding is a
    /// wire-format break and must bump the ledger schema version.
    /// </para>
    /// </remarks>
    /// <param name="ledgerSchemaVersion">Integer schema version echoed in the payload.</param>
    /// <param name="signatureAlgorithm">Deterministic algorithm tag, e.g. <c>"ED25519"</c>.</param>
    /// <param name="role">Role the signer is signing in.</param>
    /// <param name="signerOrganizationId">Canonical id of the signing organization.</param>
    /// <param name="signerKeyId">Id of the active ledger-signing key.</param>
    /// <param name="entryHash">The entry hash being counter-signed. Included verbatim.</param>
    public byte[] BuildSignaturePayloadV1(
        int ledgerSchemaVersion,
        string signatureAlgorithm,
        SettlementLedgerRole role,
        Guid signerOrganizationId,
        string signerKeyId,
        byte[] entryHash)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(signatureAlgorithm);
        ArgumentException.ThrowIfNullOrWhiteSpace(signerKeyId);
        ArgumentNullException.ThrowIfNull(entryHash);

        // Exactly 32 bytes keeps the entry field in the payload a fixed 64 hex characters.
        if (entryHash.Length != 32)
        {
            throw new ArgumentException(
                message: "entryHash must be exactly 32 bytes (SHA-256 width).",
                paramName: nameof(entryHash));
        }

        // Algorithm and key id are inserted verbatim, unescaped, so a pipe inside either would
        // change how the payload reads without changing its shape checks.
        var payload = "RCLEDGERv=" + ledgerSchemaVersion.ToString(CultureInfo.InvariantCulture)
                     + "|alg=" + signatureAlgorithm
                     + "|role=" + role.ToString()
                     + "|signerOrg=" + FormatGuid(signerOrganizationId)
                     + "|keyId=" + signerKeyId
                     + "|entry=" + ToHex(entryHash);

        // The signer receives this 32-byte digest, not the text, so signature input size is
        // constant.
        return SHA256.HashData(Encoding.UTF8.GetBytes(payload));
    }
}
