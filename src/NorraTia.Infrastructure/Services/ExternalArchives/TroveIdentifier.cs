/*
 * Holds one identifier entry that System.Text.Json fills from the JSON fields type, linktype and
 * value, each of which may be null.
 */
using System.Text.Json.Serialization;

namespace NorraTia.Infrastructure.Services.ExternalArchives;

internal class TroveIdentifier
{
    [JsonPropertyName("type")]
    public string? Type { get; set; }
    
    [JsonPropertyName("linktype")]
    public string? Linktype { get; set; }
    
    [JsonPropertyName("value")]
    public string? Value { get; set; }
}
