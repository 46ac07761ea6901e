/*
 * Lists deserialized from JSON that name the roles, eras, railroads and regions a piece of content
 * applies to. Each list defaults to empty, and IsUnrestricted is true only when all four are
 * empty.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace NorraTia.Domain.Models.Content;

public sealed class ContentAppliesTo
{
    [JsonPropertyName("roles")]
    public IReadOnlyList<string> Roles { get; init; } = Array.Empty<string>();

    [JsonPropertyName("eras")]
    public IReadOnlyList<string> Eras { get; init; } = Array.Empty<string>();

    [JsonPropertyName("railroads")]
    public IReadOnlyList<string> Railroads { get; init; } = Array.Empty<string>();

    [JsonPropertyName("regions")]
    public IReadOnlyList<string> Regions { get; init; } = Array.Empty<string>();

    /// <summary>
    /// JsonIgnore keeps this derived flag out of both serialized output and input.
    /// </summary>
    [JsonIgnore]
    public bool IsUnrestricted =>
        Roles.Count == 0 && Eras.Count == 0 && Railroads.Count == 0 && Regions.Count == 0;
}
