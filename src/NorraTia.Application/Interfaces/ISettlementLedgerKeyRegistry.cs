namespace NorraTia.Application.Interfaces;

/// <summary>
/// Key material registry for settlement ledger verification.
/// Production: replace with JWKS fetch from RspkgV2 SigningKeyResolver endpoint.
/// Dev: static ECDSA P-256 signer for development and integration testing.
/// </summary>
public interface ISettlementLedgerKeyRegistry
{
    string DevSignerKeyId { get; }

    /// <summary>
    /// Looks up a key by signer key id and returns it as PEM text.
    /// </summary>
    string GetPublicKeyPem(string signerKeyId);
}
