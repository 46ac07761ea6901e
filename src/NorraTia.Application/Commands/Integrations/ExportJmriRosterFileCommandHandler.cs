/*
 * Loads an organization's non-deleted decoder configurations together with their rolling stock and
 * turns them into JMRI-style XML in one of three layouts. HandleAsync narrows the query, picks the
 * layout and passes a single result object to the chosen generator, which adds one entry result
 * per configuration. CreateLocomotiveElement builds the locomotive element that all three layouts
 * share, using GenerateRosterId when no stored roster ID exists. A configuration that throws is
 * logged and recorded as skipped, and the remaining ones still export. FormatXml renders each
 * document as indented text with a UTF-8 declaration.
 */
using System.Text;
using System.Xml.Linq;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Integrations;

/// <summary>
/// Command to export decoder configurations to JMRI XML format as a downloadable file.
/// </summary>
public class ExportJmriRosterFileCommand : ICommand<Result<ExportJmriRosterFileResult>>
{
    /// <summary>
    /// Organization ID for the export.
    /// </summary>
    public Guid OrganizationId { get; set; }

    /// <summary>
    /// User ID requesting the export.
    /// </summary>
    public Guid UserId { get; set; }

    /// <summary>
    /// Specific decoder configuration IDs to export. If empty, exports all.
    /// </summary>
    public List<Guid> DecoderConfigurationIds { get; set; } = new();

    /// <summary>
    /// Alternative: specific locomotive IDs to export.
    /// </summary>
    public List<Guid> RollingStockIds { get; set; } = new();

    /// <summary>
    /// Export format.
    /// </summary>
    public JmriExportFormat ExportFormat { get; set; } = JmriExportFormat.RosterIndex;

    /// <summary>
    /// Include function labels in export.
    /// </summary>
    public bool IncludeFunctionLabels { get; set; } = true;

    /// <summary>
    /// Include CV values in export.
    /// </summary>
    public bool IncludeCvValues { get; set; } = true;

    /// <summary>
    /// Include speed profile in export.
    /// </summary>
    public bool IncludeSpeedProfile { get; set; } = true;
}

/// <summary>
/// Handler for ExportJmriRosterFileCommand.
/// </summary>
public class ExportJmriRosterFileCommandHandler
    : ICommandHandler<ExportJmriRosterFileCommand, Result<ExportJmriRosterFileResult>>
{
    private readonly IApplicationDbContext _context;
    private readonly ILogger<ExportJmriRosterFileCommandHandler> _logger;

    public ExportJmriRosterFileCommandHandler(
        IApplicationDbContext context,
        ILogger<ExportJmriRosterFileCommandHandler> logger)
    {
        _context = context;
        _logger = logger;
    }

    public async Task<Result<ExportJmriRosterFileResult>> HandleAsync(
        ExportJmriRosterFileCommand command,
        CancellationToken cancellationToken = default)
    {
        // The result is created before the try block so that the catch branch can still return the
        // requested format along with the error text.
        var result = new ExportJmriRosterFileResult
        {
            Format = command.ExportFormat
        };

        try
        {
            // Query decoder configurations
            var query = _context.DecoderConfigurations
                .Include(dc => dc.RollingStock)
                .Where(dc => dc.OrganizationId == command.OrganizationId && dc.DeletedAt == null);

            // DecoderConfigurationIds takes precedence, so RollingStockIds is ignored whenever
            // both lists are filled. When both lists are empty, every non-deleted configuration of
            // the organization is exported.
            if (command.DecoderConfigurationIds.Any())
            {
                query = query.Where(dc => command.DecoderConfigurationIds.Contains(dc.Id));
            }
            else if (command.RollingStockIds.Any())
            {
                query = query.Where(dc => command.RollingStockIds.Contains(dc.RollingStockId));
            }

            var configurations = await query.ToListAsync(cancellationToken);

            _logger.LogInformation(
                "Exporting {Count} decoder configurations to JMRI format",
                configurations.Count);

            // No matches still counts as success. The message goes into Errors, and no content,
            // file name or counts are set.
            if (!configurations.Any())
            {
                result.Success = true;
                result.Errors.Add("No decoder configurations found to export.");
                return Result<ExportJmriRosterFileResult>.Success(result);
            }

            // Generate export based on format
            switch (command.ExportFormat)
            {
                // An ExportFormat value outside these three cases leaves no content and no file
                // name, yet still falls through to success with zero counts.
                case JmriExportFormat.RosterIndex:
                    GenerateRosterIndex(configurations, command, result);
                    result.SuggestedFileName = "roster.xml";
                    break;

                // The suggested name ends in .zip, but this branch only fills IndividualFiles,
                // which maps each file name to its XML text.
                case JmriExportFormat.IndividualFiles:
                    GenerateIndividualFiles(configurations, command, result);
                    result.SuggestedFileName = "jmri-roster-export.zip";
                    break;

                case JmriExportFormat.CombinedFile:
                    GenerateCombinedFile(configurations, command, result);
                    result.SuggestedFileName = "roster-combined.xml";
                    break;
            }

            result.Success = true;
            // Counts come from the entry results. For example, five configurations with one
            // throwing in its generator give 4 exported and 1 skipped.
            result.ExportedCount = result.EntryResults.Count(e => e.Exported);
            result.SkippedCount = result.EntryResults.Count(e => !e.Exported);

            _logger.LogInformation(
                "JMRI roster export complete: {Exported} exported, {Skipped} skipped",
                result.ExportedCount,
                result.SkippedCount);

            return Result<ExportJmriRosterFileResult>.Success(result);
        }
        catch (Exception ex)
        {
            // Even a failure of the whole export returns a Success result. Success is left unset
            // here and the error is placed in Errors, so callers must inspect the result rather
            // than the wrapper.
            _logger.LogError(ex, "Error exporting JMRI roster");
            result.Errors.Add($"Export failed: {ex.Message}");
            return Result<ExportJmriRosterFileResult>.Success(result);
        }
    }

    /// <summary>
    /// Generate roster index XML content.
    /// </summary>
    private void GenerateRosterIndex(
        List<DecoderConfiguration> configurations,
        ExportJmriRosterFileCommand command,
        ExportJmriRosterFileResult result)
    {
        var doc = new XDocument(
            new XDeclaration("1.0", "UTF-8", null),
            new XComment(" JMRI Roster exported from NorraTia "),
            new XComment($" Export date: {DateTime.UtcNow:yyyy-MM-dd HH:mm:ss} UTC ")
        );

        // The root declares an xi namespace prefix, but no XInclude elements are added beneath it.
        var configRoot = new XElement("roster-config",
            new XAttribute(XNamespace.Xmlns + "xi", "http://www.w3.org/2001/XInclude")
        );

        var roster = new XElement("roster");

        foreach (var config in configurations)
        {
            // Name falls back to "Unknown" when RollingStock is null.
            var entry = new JmriExportEntryResult
            {
                RollingStockId = config.RollingStockId,
                DecoderConfigurationId = config.Id,
                Name = config.RollingStock?.Name ?? "Unknown"
            };

            try
            {
                var locoElement = CreateLocomotiveElement(config, command);
                // CreateLocomotiveElement always sets the id attribute, from JmriRosterId or else
                // GenerateRosterId, so the recorded RosterId equals the id written to the XML.
                entry.RosterId = locoElement.Attribute("id")?.Value ?? config.JmriRosterId ?? GenerateRosterId(config);
                entry.Exported = true;
                // The element is added only after it has been fully built, so a configuration that
                // throws leaves nothing partial in the roster.
                roster.Add(locoElement);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Error creating locomotive element for {Id}", config.Id);
                entry.Exported = false;
                entry.SkipReason = ex.Message;
            }

            result.EntryResults.Add(entry);
        }

        configRoot.Add(roster);
        doc.Add(configRoot);

        result.XmlContent = FormatXml(doc);
    }

    /// <summary>
    /// Generate individual XML files for each locomotive.
    /// </summary>
    private void GenerateIndividualFiles(
        List<DecoderConfiguration> configurations,
        ExportJmriRosterFileCommand command,
        ExportJmriRosterFileResult result)
    {
        // Each configuration gets its own document with a locomotive-config root, so a failure
        // affects only that configuration's file.
        foreach (var config in configurations)
        {
            var entry = new JmriExportEntryResult
            {
                RollingStockId = config.RollingStockId,
                DecoderConfigurationId = config.Id,
                Name = config.RollingStock?.Name ?? "Unknown"
            };

            try
            {
                var doc = new XDocument(
                    new XDeclaration("1.0", "UTF-8", null),
                    new XComment(" JMRI Locomotive Config exported from NorraTia ")
                );

                var configRoot = new XElement("locomotive-config");
                var locoElement = CreateLocomotiveElement(config, command);
                configRoot.Add(locoElement);
                doc.Add(configRoot);

                var rosterId = locoElement.Attribute("id")?.Value ?? config.JmriRosterId ?? GenerateRosterId(config);
                entry.RosterId = rosterId;

                var fileName = $"{SanitizeFileName(rosterId)}.xml";
                entry.FileName = fileName;
                entry.Exported = true;

                // Two configurations whose roster IDs sanitize to the same name share one key. The
                // later document replaces the earlier one, while both entries stay marked
                // exported.
                result.IndividualFiles[fileName] = FormatXml(doc);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Error creating individual file for {Id}", config.Id);
                entry.Exported = false;
                entry.SkipReason = ex.Message;
            }

            result.EntryResults.Add(entry);
        }
    }

    /// <summary>
    /// Generate combined file with all locomotives.
    /// </summary>
    private void GenerateCombinedFile(
        List<DecoderConfiguration> configurations,
        ExportJmriRosterFileCommand command,
        ExportJmriRosterFileResult result)
    {
        // The count in this comment is the number of configurations loaded, not the number that
        // end up exported.
        var doc = new XDocument(
            new XDeclaration("1.0", "UTF-8", null),
            new XComment(" JMRI Roster Combined Export from NorraTia "),
            new XComment($" Contains {configurations.Count} locomotives ")
        );

        // exportDate uses the round-trip "O" format, unlike the human-readable timestamp written
        // into the roster index comment.
        var root = new XElement("norratia-roster-export",
            new XAttribute("version", "1.0"),
            new XAttribute("exportDate", DateTime.UtcNow.ToString("O"))
        );

        foreach (var config in configurations)
        {
            var entry = new JmriExportEntryResult
            {
                RollingStockId = config.RollingStockId,
                DecoderConfigurationId = config.Id,
                Name = config.RollingStock?.Name ?? "Unknown"
            };

            try
            {
                // Each locomotive is wrapped in its own locomotive-config element under the shared
                // root.
                var configElement = new XElement("locomotive-config");
                var locoElement = CreateLocomotiveElement(config, command);
                entry.RosterId = locoElement.Attribute("id")?.Value ?? config.JmriRosterId ?? GenerateRosterId(config);
                entry.Exported = true;

                configElement.Add(locoElement);
                root.Add(configElement);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Error adding locomotive to combined file for {Id}", config.Id);
                entry.Exported = false;
                entry.SkipReason = ex.Message;
            }

            result.EntryResults.Add(entry);
        }

        doc.Add(root);
        result.XmlContent = FormatXml(doc);
    }

    /// <summary>
    /// Create a locomotive XML element from a decoder configuration.
    /// </summary>
    private XElement CreateLocomotiveElement(
        DecoderConfiguration config,
        ExportJmriRosterFileCommand command)
    {
        var rollingStock = config.RollingStock;
        // A stored JmriRosterId wins. Otherwise an ID is derived from the rolling stock or the
        // configuration Id.
        var rosterId = config.JmriRosterId ?? GenerateRosterId(config);

        // Missing rolling stock fields become empty attributes rather than being omitted. The
        // fileName attribute uses the same sanitizing as the individual-files layout.
        var locoElement = new XElement("locomotive",
            new XAttribute("id", rosterId),
            new XAttribute("fileName", $"{SanitizeFileName(rosterId)}.xml"),
            new XAttribute("roadNumber", rollingStock?.RoadNumber ?? ""),
            new XAttribute("roadName", rollingStock?.RoadName ?? ""),
            new XAttribute("mfg", rollingStock?.Manufacturer ?? ""),
            new XAttribute("model", rollingStock?.ModelNumber ?? ""),
            new XAttribute("dccAddress", GetDccAddress(config)),
            new XAttribute("comment", rollingStock?.Notes ?? "")
        );

        // Add decoder info
        var decoderElement = new XElement("decoder",
            new XAttribute("family", config.DecoderFamily ?? ""),
            new XAttribute("model", config.DecoderModel ?? ""),
            new XAttribute("comment", config.DecoderComment ?? "")
        );
        locoElement.Add(decoderElement);

        // Add function labels if requested
        if (command.IncludeFunctionLabels && !string.IsNullOrEmpty(config.FunctionLabelsJson))
        {
            var functionLabels = new XElement("functionlabels");
            try
            {
                // Only JsonException is caught here. Malformed label JSON drops the labels block
                // but keeps the locomotive, while any other exception propagates and causes the
                // generator to skip the configuration.
                var labels = JsonSerializer.Deserialize<Dictionary<string, string>>(config.FunctionLabelsJson);
                if (labels != null)
                {
                    // Numeric keys sort by value and non-numeric keys sort as 999. For example,
                    // keys "10", "2" and "x" come out in the order 2, 10, x. Every label is
                    // written as lockable.
                    foreach (var label in labels.OrderBy(k => int.TryParse(k.Key, out var n) ? n : 999))
                    {
                        functionLabels.Add(new XElement("functionlabel",
                            new XAttribute("num", label.Key),
                            new XAttribute("lockable", "true"),
                            label.Value
                        ));
                    }
                }
            }
            catch (JsonException ex)
            {
                _logger.LogWarning(ex, "Error parsing function labels JSON for {Id}", config.Id);
            }

            // An empty dictionary, or one that failed to parse, adds no functionlabels element.
            if (functionLabels.HasElements)
            {
                locoElement.Add(functionLabels);
            }
        }

        // Add CV values if requested
        if (command.IncludeCvValues && !string.IsNullOrEmpty(config.CvValuesJson))
        {
            var cvValues = new XElement("values");
            try
            {
                // Values must be integers. A string or fractional value raises JsonException,
                // which drops the whole values block for this configuration.
                var values = JsonSerializer.Deserialize<Dictionary<string, int>>(config.CvValuesJson);
                if (values != null)
                {
                    // The same ordering rule applies as for labels, with 9999 used for non-numeric
                    // keys. For example, "29", "1" and "x" come out in the order 1, 29, x.
                    foreach (var cv in values.OrderBy(k => int.TryParse(k.Key, out var n) ? n : 9999))
                    {
                        cvValues.Add(new XElement("CVvalue",
                            new XAttribute("name", cv.Key),
                            new XAttribute("value", cv.Value.ToString())
                        ));
                    }
                }
            }
            catch (JsonException ex)
            {
                _logger.LogWarning(ex, "Error parsing CV values JSON for {Id}", config.Id);
            }

            if (cvValues.HasElements)
            {
                locoElement.Add(cvValues);
            }
        }

        // Add speed profile if requested
        if (command.IncludeSpeedProfile && !string.IsNullOrEmpty(config.JmriSpeedProfileJson))
        {
            try
            {
                // If the JSON root is not an object, TryGetProperty throws
                // InvalidOperationException. That exception is not caught here, so the generator
                // skips the configuration.
                var profile = JsonSerializer.Deserialize<JsonElement>(config.JmriSpeedProfileJson);
                var speedProfile = new XElement("speedprofile");

                if (profile.TryGetProperty("overrunTimeForward", out var otf))
                {
                    // JsonElement.ToString gives the raw text of a number and the unquoted text of
                    // a string.
                    speedProfile.Add(new XElement("overrunTimeForward", otf.ToString()));
                }
                if (profile.TryGetProperty("overrunTimeReverse", out var otr))
                {
                    speedProfile.Add(new XElement("overrunTimeReverse", otr.ToString()));
                }

                if (profile.TryGetProperty("speeds", out var speeds) && speeds.ValueKind == JsonValueKind.Array)
                {
                    foreach (var speed in speeds.EnumerateArray())
                    {
                        var speedElement = new XElement("speed");
                        // Missing properties are simply left out, yet the speed element is still
                        // added. For example, {"step":10,"forward":0.5} becomes a speed element
                        // with step="10" and a forward child of 0.5.
                        if (speed.TryGetProperty("step", out var step))
                            speedElement.Add(new XAttribute("step", step.ToString()));
                        if (speed.TryGetProperty("forward", out var fwd))
                            speedElement.Add(new XElement("forward", fwd.ToString()));
                        if (speed.TryGetProperty("reverse", out var rev))
                            speedElement.Add(new XElement("reverse", rev.ToString()));
                        speedProfile.Add(speedElement);
                    }
                }

                if (speedProfile.HasElements)
                {
                    locoElement.Add(speedProfile);
                }
            }
            catch (JsonException ex)
            {
                _logger.LogWarning(ex, "Error parsing speed profile JSON for {Id}", config.Id);
            }
        }

        return locoElement;
    }

    /// <summary>
    /// Generate a roster ID for a locomotive.
    /// </summary>
    private string GenerateRosterId(DecoderConfiguration config)
    {
        // A road number wins and is prefixed by ReportingMark, or by Manufacturer if the mark is
        // empty. The whole ID is then trimmed: "ABC" with "123" gives "ABC 123", and no mark and
        // no manufacturer give "123". Otherwise Name is used, and last of all "Loco_" plus the
        // first eight hex digits of the configuration Id.
        var rs = config.RollingStock;
        if (rs != null)
        {
            if (!string.IsNullOrEmpty(rs.RoadNumber))
            {
                return $"{(string.IsNullOrEmpty(rs.ReportingMark) ? rs.Manufacturer ?? "" : rs.ReportingMark)} {rs.RoadNumber}".Trim();
            }
            if (!string.IsNullOrEmpty(rs.Name))
            {
                return rs.Name;
            }
        }

        return $"Loco_{config.Id.ToString()[..8]}";
    }

    /// <summary>
    /// Get DCC address as string.
    /// </summary>
    private string GetDccAddress(DecoderConfiguration config)
    {
        // ExtendedAddress is used only when IsLongAddress is set and a value exists. Otherwise
        // PrimaryAddress is used, with "3" when that is null.
        if (config.IsLongAddress && config.ExtendedAddress.HasValue)
        {
            return config.ExtendedAddress.Value.ToString();
        }
        return config.PrimaryAddress?.ToString() ?? "3";
    }

    /// <summary>
    /// Sanitize a filename for safe file system use.
    /// </summary>
    private static string SanitizeFileName(string name)
    {
        // The invalid set comes from Path.GetInvalidFileNameChars and depends on the operating
        // system. Spaces are replaced as well, so "ABC 123" becomes "ABC_123".
        var invalid = Path.GetInvalidFileNameChars();
        var result = new StringBuilder();
        foreach (var c in name)
        {
            result.Append(invalid.Contains(c) || c == ' ' ? '_' : c);
        }
        return result.ToString();
    }

    /// <summary>
    /// Format XML document with proper indentation.
    /// </summary>
    private static string FormatXml(XDocument doc)
    {
        // Indenting with two spaces and Replace newline handling normalizes line breaks to "\n" in
        // the output text.
        var settings = new System.Xml.XmlWriterSettings
        {
            Indent = true,
            IndentChars = "  ",
            NewLineChars = "\n",
            NewLineHandling = System.Xml.NewLineHandling.Replace,
            Encoding = Encoding.UTF8
        };

        // A plain StringWriter reports UTF-16, which the XmlWriter would copy into the
        // declaration. This subclass makes the declaration say UTF-8 instead.
        using var stringWriter = new Utf8StringWriter();
        using var xmlWriter = System.Xml.XmlWriter.Create(stringWriter, settings);
        doc.Save(xmlWriter);
        // Flushing is required because the writers are only disposed after the return. Without it,
        // buffered output could be missing from the returned string.
        xmlWriter.Flush();
        return stringWriter.ToString();
    }

    private sealed class Utf8StringWriter : StringWriter
    {
        public override Encoding Encoding => System.Text.Encoding.UTF8;
    }
}
