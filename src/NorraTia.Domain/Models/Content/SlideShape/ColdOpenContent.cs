/*
 * A body type for a cold-open sequence, a ContentBody subclass that an envelope's content can
 * hold. It carries an ordered list of shots, each with a number, a duration in seconds, optional
 * camera, action and audio text, and an optional intent with scene, subjects and lighting. It also
 * holds one transition that gives a kind and an optional route.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace NorraTia.Domain.Models.Content.SlideShape;

public sealed class ColdOpenContent : ContentBody
{
    [JsonPropertyName("shots")]
    public IReadOnlyList<ColdOpenShot> Shots { get; init; } = System.Array.Empty<ColdOpenShot>();

    [JsonPropertyName("transition")]
    public ColdOpenTransition Transition { get; init; } = new();
}

public sealed class ColdOpenShot
{
    /// <summary>
    /// ShotNumber is read from JSON rather than taken from list position, so the two may differ.
    /// </summary>
    [JsonPropertyName("shotNumber")]
    public int ShotNumber { get; init; }

    [JsonPropertyName("durationSeconds")]
    public double DurationSeconds { get; init; }

    [JsonPropertyName("camera")]
    public string? Camera { get; init; }

    [JsonPropertyName("action")]
    public string? Action { get; init; }

    [JsonPropertyName("audio")]
    public string? Audio { get; init; }

    [JsonPropertyName("intent")]
    public ColdOpenIntent? Intent { get; init; }
}

public sealed class ColdOpenIntent
{
    [JsonPropertyName("scene")]
    public string? Scene { get; init; }

    [JsonPropertyName("subjects")]
    public IReadOnlyList<ColdOpenSubject> Subjects { get; init; } = System.Array.Empty<ColdOpenSubject>();

    [JsonPropertyName("lighting")]
    public string? Lighting { get; init; }
}

public sealed class ColdOpenTransition
{
    [JsonPropertyName("kind")]
    public ColdOpenTransitionKind Kind { get; init; }

    [JsonPropertyName("toRoute")]
    public string? ToRoute { get; init; }
}
