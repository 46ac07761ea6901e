/*
 * Checks that ApiKey.Create returns a plain key whose SHA-256 hash, taken after appending "salt"
 * and Base64-encoded, equals the stored KeyHash, and whose start equals KeyPrefix.
 */
using System.Security.Cryptography;
using System.Text;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;

namespace NorraTia.Tests.Domain;

public class ApiKeyTests
{
    [Fact]
    public void Create_hands_back_the_plain_key_that_matches_the_stored_hash_and_prefix()
    {
        var (apiKey, plainKey) = ApiKey.Create("Sync", Guid.NewGuid(), Guid.NewGuid(), ApiKeyScope.ReadWrite, DateTime.UtcNow.AddDays(30));

        Assert.Equal(apiKey.KeyHash, Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(plainKey + "salt"))));
        Assert.StartsWith(apiKey.KeyPrefix, plainKey);
    }
}
