using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Interfaces;

namespace NorraTia.Application.Services.Webb;

/// <summary>
/// Loads the Webb prompt templates from a folder: one JSON file per <see cref="PromptTemplate"/>.
/// A file that does not parse is logged and left out.
/// </summary>
public sealed class WebbPromptLoader : IWebbPromptLoader
{
    /// <summary>
    /// Web defaults give camelCase, case-insensitive property names. Enums are read from their
    /// names.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() },
    };

    private readonly ILogger<WebbPromptLoader> _logger;
    private readonly string _promptDirectory;
    private IReadOnlyList<PromptTemplate> _templates = Array.Empty<PromptTemplate>();

    public WebbPromptLoader(ILogger<WebbPromptLoader> logger, string promptDirectory)
    {
        _logger = logger;
        _promptDirectory = promptDirectory;
        // Loaded in the constructor, so a missing directory throws while the loader is
        // constructed.
        Reload();
    }

    public IReadOnlyList<PromptTemplate> GetAll() => _templates;

    /// <summary>
    /// Ids match ignoring case. Duplicate ids resolve to the first in sort order.
    /// </summary>
    public PromptTemplate? GetById(string id) =>
        _templates.FirstOrDefault(t => string.Equals(t.Id, id, StringComparison.OrdinalIgnoreCase));

    public void Reload()
    {
        var templates = new List<PromptTemplate>();
        foreach (var file in Directory.EnumerateFiles(_promptDirectory, "*.json"))
        {
            try
            {
                // A file holding JSON null is skipped without a warning. Read errors other than
                // JsonException abort the reload and keep the previous list.
                if (JsonSerializer.Deserialize<PromptTemplate>(File.ReadAllText(file), JsonOptions) is { } template)
                    templates.Add(template);
            }
            catch (JsonException ex)
            {
                _logger.LogWarning(ex, "Webb prompt template {File} could not be read", file);
            }
        }
        // The list is built fully and then assigned once, so readers see either the old or the new
        // set.
        _templates = templates.OrderBy(t => t.Order).ThenBy(t => t.Id).ToList();
    }
}
