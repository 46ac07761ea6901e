using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;
using CommunityToolkit.Mvvm.ComponentModel;
using NorraTia.App.TrackEditor.Model;

namespace NorraTia.App.ViewModels;

/// <summary>
/// Editable state for one knob of a device-config form, built from a
/// <see cref="ConfigFieldSpec"/>. Exposes the union of widget state (text/flag/selected)
/// the field templates bind; only the state backing the field's kind is set.
/// Local validation (required / parse / range) reports through <see cref="Error"/>.
/// </summary>
public sealed partial class ConfigFieldViewModel : ObservableObject
{
    /// <summary>
    /// A null spec throws at once because every member reads through Spec.
    /// </summary>
    public ConfigFieldViewModel(ConfigFieldSpec spec)
    {
        Spec = spec ?? throw new ArgumentNullException(nameof(spec));
    }

    /// <summary>The field metadata the template binds DisplayLabel/Description/IsRequired off.</summary>
    public ConfigFieldSpec Spec { get; }

    public string Key => Spec.Key;
    public string Label => Spec.Label;
    public string? Description => Spec.Description;
    public bool HasDescription => !string.IsNullOrWhiteSpace(Spec.Description);
    public bool Required => Spec.Required;

    // Kind flags for the template's ConverterParameter triggers.
    public bool IsText => Spec.Kind == ConfigFieldKind.Text;
    /// <summary>
    /// Number and Duration use the text widget too; only their parsing and validation differ from
    /// Text.
    /// </summary>
    public bool IsTextual => Spec.Kind is ConfigFieldKind.Text or ConfigFieldKind.Number or ConfigFieldKind.Duration;
    public bool IsBool => Spec.Kind == ConfigFieldKind.Bool;
    public bool IsEnum => Spec.Kind == ConfigFieldKind.Enum;

    /// <summary>Enum options; empty for non-enum fields.</summary>
    public IReadOnlyList<ConfigEnumOption> Options => Spec.Options ?? Array.Empty<ConfigEnumOption>();

    /// <summary>Widget state: backs Text/Number/Duration (and an enum caption).</summary>
    [ObservableProperty] private string? _text;

    /// <summary>Widget state: backs Bool.</summary>
    [ObservableProperty] private bool _flag;

    /// <summary>Widget state: backs Enum.</summary>
    [ObservableProperty] private ConfigEnumOption? _selected;

    /// <summary>Local validation message (null when valid).</summary>
    [ObservableProperty]
    private string? _error;

    public bool HasError => !string.IsNullOrEmpty(Error);

    partial void OnErrorChanged(string? value) => OnPropertyChanged(nameof(HasError));

    /// <summary>Populate from the live device-config value (null/absent → default/empty).</summary>
    public void SetFrom(JsonNode? node)
    {
        switch (Spec.Kind)
        {
            case ConfigFieldKind.Bool:
                // A JSON boolean true or any value whose text parses as "true" (case-insensitive)
                // sets the flag; null, absent or anything else leaves it false.
                Flag = node is JsonValue jv && jv.TryGetValue<bool>(out var b) && b
                       || node is not null && bool.TryParse(node.ToString(), out var pb) && pb;
                break;
            case ConfigFieldKind.Enum:
            {
                var value = ScalarToString(node);
                // Matching is ordinal and exact; a value with no matching option leaves Selected
                // null, the same as an absent value.
                Selected = value is null
                    ? null
                    : Options.FirstOrDefault(o => string.Equals(o.Value, value, StringComparison.Ordinal));
                break;
            }
            default:
                Text = ScalarToString(node);
                break;
        }
    }

    /// <summary>Local validation: required + Number/Duration parse + range. Sets <see cref="Error"/>.</summary>
    public bool Validate()
    {
        // Error is cleared first, so each case returns true only when it set no message.
        Error = null;
        switch (Spec.Kind)
        {
            case ConfigFieldKind.Bool:
                return true;
            case ConfigFieldKind.Enum:
                if (Required && Selected is null)
                    Error = "Required.";
                return Error is null;
            case ConfigFieldKind.Number:
            {
                // Blank text is accepted for an optional field; WriteInto then removes the key.
                if (string.IsNullOrWhiteSpace(Text))
                {
                    if (Required) Error = "Required.";
                    return Error is null;
                }
                // Invariant culture, so "1,000" or a leading-sign-free decimal like "1.5" fail
                // here, and values beyond the long range fail as not whole.
                if (!long.TryParse(Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n))
                {
                    Error = "Must be a whole number.";
                    return false;
                }
                // The long widens to double for the shared range check, so values above 2^53 may
                // compare inexactly against Min or Max.
                RangeCheck(n);
                return Error is null;
            }
            case ConfigFieldKind.Duration:
            {
                if (string.IsNullOrWhiteSpace(Text))
                {
                    if (Required) Error = "Required.";
                    return Error is null;
                }
                // Invariant culture: "2.5" parses, "2,5" does not.
                if (!double.TryParse(Text, NumberStyles.Float, CultureInfo.InvariantCulture, out var d))
                {
                    Error = "Must be a number.";
                    return false;
                }
                RangeCheck(d);
                return Error is null;
            }
            default:
                if (Required && string.IsNullOrWhiteSpace(Text))
                    Error = "Required.";
                return Error is null;
        }
    }

    /// <summary>
    /// Writes this field into <paramref name="target"/>: set to its typed value, or removed when
    /// left empty (falls back to the device default).
    /// </summary>
    public void WriteInto(JsonObject target)
    {
        switch (Spec.Kind)
        {
            // A bool is always written, even false, so it never falls back to the device default.
            case ConfigFieldKind.Bool:
                target[Key] = JsonValue.Create(Flag);
                break;
            case ConfigFieldKind.Enum:
                if (Selected is null)
                    target.Remove(Key);
                else
                    target[Key] = JsonValue.Create(Selected.Value);
                break;
            case ConfigFieldKind.Number:
                if (string.IsNullOrWhiteSpace(Text))
                {
                    target.Remove(Key);
                    break;
                }
                // Text that does not parse leaves the existing key untouched rather than removing
                // it; Validate is the step that reports it.
                if (long.TryParse(Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n))
                    target[Key] = JsonValue.Create(n);
                break;
            case ConfigFieldKind.Duration:
                if (string.IsNullOrWhiteSpace(Text))
                {
                    target.Remove(Key);
                    break;
                }
                if (double.TryParse(Text, NumberStyles.Float, CultureInfo.InvariantCulture, out var d))
                    target[Key] = JsonValue.Create(d);
                break;
            default:
                if (string.IsNullOrWhiteSpace(Text))
                    target.Remove(Key);
                else
                    target[Key] = JsonValue.Create(Text);
                break;
        }
    }

    private void RangeCheck(double value)
    {
        // Min is checked before Max, so a spec with Min above Max reports only the lower bound.
        if (Spec.Min is { } min && value < min)
            Error = "Must be ≥ " + min.ToString(CultureInfo.InvariantCulture) + ".";
        else if (Spec.Max is { } max && value > max)
            Error = "Must be ≤ " + max.ToString(CultureInfo.InvariantCulture) + ".";
    }

    /// <summary>A scalar JSON value as a string, or null when absent.</summary>
    private static string? ScalarToString(JsonNode? node)
    {
        if (node is not JsonValue jv)
            return null;
        if (jv.TryGetValue<string>(out var s))
            return s;
        // A non-string scalar comes back as its JSON text, for example the number 5 as "5" and
        // true as "true".
        return jv.ToJsonString();
    }
}
