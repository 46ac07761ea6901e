using System.Text.Json;

namespace NorraTia.Application.CausalRules.Dispatch;
/// <summary>
/// Typed reader over a rule's <c>BehaviorTreeJson.dispatch</c> block. The slice-95 BT
/// template extension lets a rule steer its bridge dispatch (e.g., set a fixed Kafka key)
/// without coupling Domain to bridge-specific shapes. Each accessor is null-safe: missing
/// block / missing property / wrong JSON kind returns the caller's fallback. Pulled into
/// its own type so the three bridge dispatchers share a single parser — no per-bridge
/// duplication of the JSON poking that's already subtle (case-insensitive enums, etc.).
/// </summary>
public sealed class DispatchDirective
{
    private readonly JsonElement _root;
    private readonly bool _present;

    private DispatchDirective(JsonElement root, bool present)
    {
        _root = root;
        _present = present;
    }

    /// <summary>True when the BehaviorTreeJson carried a dispatch block.</summary>
    public bool IsPresent => _present;

    /// <summary>Parse a BehaviorTreeJson string and return a reader over its dispatch block.</summary>
    public static DispatchDirective From(string behaviorTreeJson)
    {
        try
        {
            // Only JsonException is caught, so a null string still throws out of From.
            using var doc = JsonDocument.Parse(behaviorTreeJson);
            if (doc.RootElement.TryGetProperty("dispatch", out var dispatch)
                && dispatch.ValueKind == JsonValueKind.Object)
            {
                // Clone is needed because the document is disposed when this method returns, which
                // would invalidate a non-cloned element.
                return new DispatchDirective(dispatch.Clone(), present: true);
            }
        }
        catch (JsonException)
        {
            // Malformed BT JSON is the rule author's problem; the bridge falls back to its
            // hand-coded conventions.
        }

        // The default element is never read, because every accessor checks _present first.
        return new DispatchDirective(default, present: false);
    }

    /// <summary>Read a Guid string property. Null on missing or malformed.</summary>
    public Guid? Guid(string name)
    {
        if (!_present || !_root.TryGetProperty(name, out var prop)) return null;
        // A GUID stored as anything other than a JSON string, or as unparsable text, reads as
        // null.
        return prop.ValueKind == JsonValueKind.String && System.Guid.TryParse(prop.GetString(), out var v) ? v : null;
    }

    /// <summary>Read a string property. Null on missing / wrong kind.</summary>
    public string? Str(string name)
    {
        if (!_present || !_root.TryGetProperty(name, out var prop)) return null;
        return prop.ValueKind == JsonValueKind.String ? prop.GetString() : null;
    }

    /// <summary>Read an integer (long) property. <paramref name="fallback"/> on missing / wrong kind.</summary>
    public long Long(string name, long fallback = 0)
    {
        if (!_present || !_root.TryGetProperty(name, out var prop)) return fallback;
        // A number that has a fraction or is out of range for Int64 falls back instead of being
        // truncated.
        return prop.ValueKind == JsonValueKind.Number && prop.TryGetInt64(out var v) ? v : fallback;
    }

    /// <summary>Read an integer (int) property. <paramref name="fallback"/> on missing / wrong kind.</summary>
    public int Int(string name, int fallback = 0)
    {
        if (!_present || !_root.TryGetProperty(name, out var prop)) return fallback;
        // Out-of-range values such as 3000000000 return the fallback rather than wrapping.
        return prop.ValueKind == JsonValueKind.Number && prop.TryGetInt32(out var v) ? v : fallback;
    }

    /// <summary>Read a boolean property. <paramref name="fallback"/> on missing / wrong kind.</summary>
    public bool Bool(string name, bool fallback = false)
    {
        if (!_present || !_root.TryGetProperty(name, out var prop)) return fallback;
        // Strings such as "true" are not coerced; only JSON true and false literals count.
        return prop.ValueKind is JsonValueKind.True or JsonValueKind.False ? prop.GetBoolean() : fallback;
    }

    /// <summary>Read a string property and parse it as the given enum. Case-insensitive.</summary>
    public TEnum Enum<TEnum>(string name, TEnum fallback) where TEnum : struct, System.Enum
    {
        var raw = Str(name);
        // Numeric strings such as "2" also parse through Enum.TryParse, even when they name no
        // defined member.
        return raw is not null && System.Enum.TryParse<TEnum>(raw, ignoreCase: true, out var v) ? v : fallback;
    }

    /// <summary>Borrow a sub-object as a JsonElement, or null if absent / not an object.</summary>
    public JsonElement? Object(string name)
    {
        if (!_present || !_root.TryGetProperty(name, out var prop)) return null;
        // The element points into this directive's cloned root, so it stays valid for as long as
        // the directive is kept.
        return prop.ValueKind == JsonValueKind.Object ? prop : null;
    }
}
