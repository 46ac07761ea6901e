using System.Text.Json;

namespace NorraTia.App.TrackEditor.Model;

/// <summary>
/// Parses a per-element config JSON Schema into a <see cref="ConfigSchemaSpec"/> for the
/// properties editor. Deliberately tolerant: an invalid / unrecognised schema returns null
/// (caller falls back to raw JSON), and a schema with no usable properties also returns null.
/// </summary>
public static class ConfigSchemaParser
{
    /// <summary>Null if the JSON is unparseable, has no object-shaped "properties", or yields
    /// zero recognisable fields.</summary>
    public static ConfigSchemaSpec? Parse(string? schemaJson)
    {
        if (string.IsNullOrWhiteSpace(schemaJson)) return null;

        // Declared outside the try so the using block below can own it; malformed JSON throws
        // JsonException and counts as "no schema", not an error.
        JsonDocument doc;
        try { doc = JsonDocument.Parse(schemaJson); }
        catch (JsonException) { return null; }

        using (doc)
        {
            JsonElement root = doc.RootElement;
            // Both the root and "properties" must be objects, so an array or string at either
            // level returns null rather than an empty spec.
            if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("properties", out JsonElement props)
                || props.ValueKind != JsonValueKind.Object) return null;

            // Names in "required" match property keys by exact ordinal case, and entries that are
            // not strings are ignored.
            var required = new HashSet<string>(StringComparer.Ordinal);
            if (root.TryGetProperty("required", out JsonElement req) && req.ValueKind == JsonValueKind.Array)
                foreach (JsonElement r in req.EnumerateArray())
                    if (r.ValueKind == JsonValueKind.String) required.Add(r.GetString()!);

            var fields = new List<ConfigFieldSpec>();
            // Fields keep the order the properties appear in the schema. A property that cannot be
            // parsed drops only that field.
            foreach (JsonProperty p in props.EnumerateObject())
            {
                ConfigFieldSpec? f = ParseField(p.Name, p.Value, required.Contains(p.Name));
                if (f is not null) fields.Add(f);
            }
            return fields.Count == 0 ? null : new ConfigSchemaSpec(fields);
        }
    }

    private static ConfigFieldSpec? ParseField(string key, JsonElement schema, bool required)
    {
        if (schema.ValueKind != JsonValueKind.Object) return null;

        string? type = schema.TryGetProperty("type", out JsonElement t) && t.ValueKind == JsonValueKind.String
            ? t.GetString() : null;
        string title = schema.TryGetProperty("title", out JsonElement ti) && ti.ValueKind == JsonValueKind.String
            ? ti.GetString()! : Humanize(key);
        string? description = schema.TryGetProperty("description", out JsonElement de) && de.ValueKind == JsonValueKind.String
            ? de.GetString() : null;
        double? min = schema.TryGetProperty("minimum", out JsonElement mn) && mn.ValueKind == JsonValueKind.Number ? mn.GetDouble() : null;
        double? max = schema.TryGetProperty("maximum", out JsonElement mx) && mx.ValueKind == JsonValueKind.Number ? mx.GetDouble() : null;

        // "enum" — whether written with a primitive type ("type": "string", "enum": ["a","b"])
        // OR with no "type" at all ("enum": [1,2,3]), which is legal JSON Schema. Checking enum
        // BEFORE the type switch means a type-less, enum-only schema is not dropped to null
        // just because `type` is null.
        if (schema.TryGetProperty("enum", out JsonElement en) && en.ValueKind == JsonValueKind.Array)
        {
            var options = new List<ConfigEnumOption>();
            foreach (JsonElement opt in en.EnumerateArray())
            {
                if (opt.ValueKind == JsonValueKind.String)
                {
                    string v = opt.GetString()!;
                    options.Add(new ConfigEnumOption(v, Humanize(v)));
                }
                else if (opt.ValueKind == JsonValueKind.Number)
                {
                    // Numeric options keep their raw JSON text as both value and label, so 1.50
                    // stays "1.50" instead of being humanized or reformatted.
                    string raw = opt.GetRawText();
                    options.Add(new ConfigEnumOption(raw, raw));
                }
            }
            // An enum with no string or numeric entries falls through to the plain type switch
            // below.
            if (options.Count > 0)
                return new ConfigFieldSpec(key, title, ConfigFieldKind.Enum, required, min, max, options, description);
        }

        ConfigFieldKind? kind = type switch
        {
            // The properties form (ConfigFieldViewModel) parses Number as a whole number and
            // Duration as a fractional one; Integer it would take as free text.
            "integer" => ConfigFieldKind.Number,
            "number" => ConfigFieldKind.Duration,
            "boolean" => ConfigFieldKind.Bool,
            "string" => ConfigFieldKind.Text,
            _ => null,
        };
        if (kind is null)
        {
            // Unsupported primitive (e.g. array/object) — skip just this field.
            return null;
        }

        // Minimum and maximum are passed for every kind, including text and boolean.
        return new ConfigFieldSpec(key, title, kind.Value, required, min, max, Description: description);
    }

    /// <summary>"signalHead" → "Signal Head" — used when a property has no explicit title.</summary>
    private static string Humanize(string key)
    {
        if (string.IsNullOrEmpty(key)) return key;

        var buf = new System.Text.StringBuilder(key.Length + 4);
        char prev = '\0';
        foreach (char c in key)
        {
            if (c is '-' or '.' or '_')
            {
                // A run of separators collapses to one space, and a leading separator adds none,
                // so "__yard_south" gives "Yard South".
                if (buf.Length > 0 && buf[^1] != ' ') buf.Append(' ');
                prev = ' ';
                continue;
            }
            // A space goes in only at a lower-to-upper change, so a run of capitals stays
            // together: "DCCAddress" stays "DCCAddress".
            if (char.IsUpper(c) && buf.Length > 0 && prev != ' ' && !char.IsUpper(prev))
                buf.Append(' ');
            buf.Append(c);
            prev = c;
        }

        string[] words = buf.ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        for (int i = 0; i < words.Length; i++)
            words[i] = char.ToUpperInvariant(words[i][0]) + (words[i].Length > 1 ? words[i][1..] : string.Empty);
        return string.Join(' ', words);
    }
}
