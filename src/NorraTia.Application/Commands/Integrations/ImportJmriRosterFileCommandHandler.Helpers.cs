/*
 * Turns one JMRI locomotive element into a decoder configuration during the handler's import loop.
 * ProcessLocomotiveEntryAsync reads the roster attributes and matches the entry to inventory by
 * name, composed mark, road number or DCC address. It then applies the import mode and either
 * creates rolling stock plus a configuration or refreshes an existing configuration. The handler
 * passes the same configuration list, rolling-stock list and set of assigned rolling-stock ids to
 * every call, and this method changes them, so later entries in one file see what earlier entries
 * staged. The extract helpers turn CV values, function labels and the speed profile into
 * collections that are stored as JSON.
 */
using System.Text.Json;
using System.Xml.Linq;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Shared;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;

namespace NorraTia.Application.Commands.Integrations;

using RollingStock = NorraTia.Domain.Entities.RollingStock;

public partial class ImportJmriRosterFileCommandHandler
{
    /// <summary>
    /// Never throws: any exception becomes an Error result. Nothing is saved here; new entities are
    /// only added to the context and the shared lists, and the handler saves once after the loop.
    /// </summary>
    private async Task<JmriRosterEntryResult> ProcessLocomotiveEntryAsync(
        XElement locoElement,
        ImportJmriRosterFileCommand command,
        List<DecoderConfiguration> existingConfigs,
        List<RollingStock> rollingStocks,
        HashSet<Guid> assignedRollingStockIds,
        CancellationToken cancellationToken)
    {
        var result = new JmriRosterEntryResult();

        try
        {
            // Extract JMRI attributes
            var rosterId = locoElement.Attribute("id")?.Value ?? "";
            // Set before anything else can fail, so the catch block can log which roster entry
            // broke.
            result.RosterId = rosterId;

            var roadNumber = locoElement.Attribute("roadNumber")?.Value;
            var roadName = locoElement.Attribute("roadName")?.Value;
            var dccAddressStr = locoElement.Attribute("dccAddress")?.Value;
            var comment = locoElement.Attribute("comment")?.Value;
            var manufacturer = locoElement.Attribute("mfg")?.Value;
            // A missing or non-numeric dccAddress attribute parses to 0. That turns off
            // DCC-address matching, automatic DCC details and the attribute part of the address
            // fallback.
            var model = locoElement.Attribute("model")?.Value;

            // Parse DCC address
            int.TryParse(dccAddressStr, out var dccAddress);

            // Check if long address from locoaddress element
            var addressElement = locoElement.Element("locoaddress")?.Element("dcclocoaddress");
            var addressNumber = addressElement?.Attribute("number")?.Value;
            var isLongAddress = addressElement?.Attribute("longaddress")?.Value;

            // A missing or non-numeric number leaves locoAddress at 0, which the address fallback
            // below treats as absent.
            int.TryParse(addressNumber, out var locoAddress);
            // Only treat the address as long when the attribute is present
            // AND explicitly "yes".
            var isLongAddressFromDcc = string.Equals(isLongAddress, "yes", StringComparison.OrdinalIgnoreCase);

            // Extract decoder info
            var decoderElement = locoElement.Element("decoder");
            var decoderFamily = decoderElement?.Attribute("family")?.Value;
            var decoderModel = decoderElement?.Attribute("model")?.Value;
            var decoderComment = decoderElement?.Attribute("comment")?.Value;

            // Find matching RollingStock
            RollingStock? matchedRollingStock = null;

            // Matching runs in a fixed order and stops at the first hit. The roster-id checks sit
            // inside this block, so an entry without a road number is never matched by its id,
            // only by DCC address.
            if (command.MatchByRoadNumber && !string.IsNullOrWhiteSpace(roadNumber))
            {
                // First: try matching JMRI's native id attribute to our name or reporting mark (case-insensitive).
                // JMRI ids are often composed from the reporting mark and road number, e.g. "BNSFSD70MAC 9220"
                // which maps to reporting mark "BNSF" + road number "9220".
                if (!string.IsNullOrWhiteSpace(rosterId))
                {
                    // FirstOrDefault takes the earliest item in list order, so duplicate names
                    // resolve to the first stock loaded or auto-created earlier in this batch.
                    matchedRollingStock = rollingStocks.FirstOrDefault(rs =>
                        string.Equals(rs.Name, rosterId, StringComparison.OrdinalIgnoreCase));
                }

                // If no match by name, try matching JMRI id against ReportingMark + " " + RoadNumber composed string
                if (matchedRollingStock == null && !string.IsNullOrWhiteSpace(rosterId))
                {
                    // Example: ReportingMark "BNSF" and RoadNumber "9220" compose "BNSF 9220",
                    // which matches a roster id of "bnsf 9220" regardless of case.
                    matchedRollingStock = rollingStocks.FirstOrDefault(rs =>
                        !string.IsNullOrWhiteSpace(rs.ReportingMark) &&
                        !string.IsNullOrWhiteSpace(rs.RoadNumber) &&
                        string.Equals(rs.ReportingMark + " " + rs.RoadNumber, rosterId, StringComparison.OrdinalIgnoreCase));
                }

                // Then: strict road number match
                if (matchedRollingStock == null)
                {
                    matchedRollingStock = rollingStocks.FirstOrDefault(rs =>
                        string.Equals(rs.RoadNumber, roadNumber, StringComparison.OrdinalIgnoreCase));
                }

                // Then: try matching by reporting mark + road number composed from JMRI data
                if (matchedRollingStock == null && !string.IsNullOrWhiteSpace(roadName))
                {
                    // Example: roadName "Santa Fe" and roadNumber "310" give "Santa Fe 310",
                    // compared against the whole stored ReportingMark.
                    var fullMark = $"{roadName} {roadNumber}";
                    matchedRollingStock = rollingStocks.FirstOrDefault(rs =>
                        string.Equals(rs.ReportingMark, fullMark, StringComparison.OrdinalIgnoreCase));
                }
            }

            if (matchedRollingStock == null && command.MatchByDccAddress && dccAddress > 0)
            {
                // Compares the stored string with the attribute text as written, not the parsed
                // number, so "03" only matches a stored "03". The dccAddress > 0 test only decides
                // whether this step runs.
                matchedRollingStock = rollingStocks.FirstOrDefault(rs => rs.DccAddress == dccAddressStr);
            }

            // Find existing decoder configuration for this rolling stock
            DecoderConfiguration? existingConfig = null;
            // With a matched stock, the configuration is looked up by stock id. Without one, it
            // falls back to the stored JMRI roster id, so re-importing an unmatched entry still
            // finds the configuration it created before.
            if (matchedRollingStock != null)
            {
                existingConfig = existingConfigs.FirstOrDefault(dc =>
                    dc.RollingStockId == matchedRollingStock.Id);
                result.RollingStockId = matchedRollingStock.Id;
            }
            else if (!string.IsNullOrWhiteSpace(rosterId))
            {
                // Check if config exists by roster ID
                existingConfig = existingConfigs.FirstOrDefault(dc =>
                    dc.JmriRosterId == rosterId);
            }

            var isNew = existingConfig == null;
            var isUpdate = existingConfig != null;

            // Check import mode
            if (command.ImportMode == JmriImportMode.CreateOnly && !isNew)
            {
                result.Status = JmriEntryStatus.Skipped;
                result.ImportSummary = "Skipped: already exists";
                return result;
            }

            // UpdateOnly needs matched stock even when a configuration was found by roster id.
            // Matched stock with no configuration still goes down the create path below.
            if (command.ImportMode == JmriImportMode.UpdateOnly)
            {
                if (matchedRollingStock == null)
                {
                    result.Status = JmriEntryStatus.Skipped;
                    result.ImportSummary = "Skipped: no matching locomotive in inventory";
                    return result;
                }
                isNew = existingConfig == null;
                isUpdate = existingConfig != null;
            }

            // Preview returns before extraction and before anything is added or changed, so the
            // context stays untouched.
            if (command.ImportMode == JmriImportMode.Preview)
            {
                result.Status = JmriEntryStatus.Preview;
                result.ImportSummary = isNew ? "Would create new configuration" : "Would update existing configuration";
                return result;
            }

            // Extract CV values and decoder definition data
            var cvValues = ExtractCvValues(locoElement);
            // An empty dictionary becomes null rather than an empty JSON object; the same holds
            // for labels, profile and speed table.
            var cvValuesJson = cvValues.Count > 0 ? JsonSerializer.Serialize(cvValues) : null;
            var functionLabels = ExtractFunctionLabels(locoElement);
            var functionLabelsJson = functionLabels.Count > 0 ? JsonSerializer.Serialize(functionLabels) : null;
            var jmriSpeedProfile = ExtractSpeedProfile(locoElement);
            var jmriSpeedProfileJson = jmriSpeedProfile != null ? JsonSerializer.Serialize(jmriSpeedProfile) : null;

            // Build speed table (CV67-94)
            var speedTable = ExtractSpeedTable(cvValues);
            // Stored as a JSON array of the 28 speed-table values, or null when the table is
            // incomplete.
            var speedTableCsv = speedTable.Count > 0 ? JsonSerializer.Serialize(speedTable) : null;

            // Create or update RollingStock first if needed
            if (isNew)
            {
                // No inventory match and no configuration: a locomotive is created from the roster
                // data so the new configuration has stock to attach to.
                if (matchedRollingStock == null)
                {
                    // Auto-create a RollingStock entry from JMRI roster data
                    var name = !string.IsNullOrWhiteSpace(roadName) ? roadName! : rosterId;
                    // Example: roadName "Santa Fe" and roadNumber "310" give reportingMark "Santa
                    // Fe 310" and name "Santa Fe". Without a road name, both fall back to the
                    // roster id.
                    var reportingMark = !string.IsNullOrWhiteSpace(roadName) && !string.IsNullOrWhiteSpace(roadNumber)
                        ? $"{roadName} {roadNumber}"
                        : name;

                    // Scale and era are fixed values for every auto-created locomotive; the roster
                    // file does not supply them.
                    var newRollingStock = RollingStock.Create(
                        organizationId: command.OrganizationId,
                        reportingMark: reportingMark,
                        roadName: name,
                        type: RollingStockType.Locomotive,
                        scale: "HO",
                        roadNumber: roadNumber,
                        introducedEra: RailroadEra.Era4_Precision);

                    // Set the JMRI id so reports and round-trips preserve the original identifier
                    newRollingStock.SetName(rosterId);
                    newRollingStock.MarkAsParent();

                    // The address is stored as the parsed number's text, so an attribute of "03"
                    // is stored as "3".
                    if (dccAddress > 0)
                    {
                        newRollingStock.UpdateOperationalDetails(
                            couplerType: null,
                            truckType: null,
                            hasSound: false,
                            hasDcc: true,
                            dccAddress: dccAddress.ToString());
                    }

                    if (!string.IsNullOrWhiteSpace(manufacturer) || !string.IsNullOrWhiteSpace(model))
                    {
                        // Notes are written only when the roster gives a manufacturer or a model.
                        newRollingStock.UpdateNotes($"Imported from JMRI roster: {command.FileName}\n" +
                            (!string.IsNullOrWhiteSpace(manufacturer) ? $"Manufacturer: {manufacturer}\n" : "") +
                            (!string.IsNullOrWhiteSpace(model) ? $"Model: {model}\n" : ""));
                    }

                    await _context.RollingStocks.AddAsync(newRollingStock, cancellationToken);
                    // Adding the stock to the shared list lets later entries in the same file
                    // match it before anything is saved.
                    rollingStocks.Add(newRollingStock);
                    matchedRollingStock = newRollingStock;
                    result.RollingStockId = newRollingStock.Id;
                    _logger.LogInformation("Created new RollingStock '{RosterId}' ({ReportingMark}) from JMRI roster",
                        rosterId, reportingMark);
                }
                else if (assignedRollingStockIds.Contains(matchedRollingStock.Id))
                {
                    // Another JMRI entry in this batch already matched this locomotive
                    existingConfig = existingConfigs.FirstOrDefault(dc =>
                        dc.RollingStockId == matchedRollingStock.Id);

                    // Reuses a configuration that another entry already staged for this stock, so
                    // this entry becomes an update. Otherwise the entry is skipped rather than
                    // giving the stock a second configuration.
                    if (existingConfig != null)
                    {
                        isNew = false;
                        isUpdate = true;
                    }
                    else
                    {
                        result.Status = JmriEntryStatus.Skipped;
                        result.ImportSummary = $"Skipped: another roster entry already matched locomotive '{matchedRollingStock.RoadNumber ?? matchedRollingStock.Name}'";
                        return result;
                    }
                }
            }

            // Checked again because the branch above can switch isNew to false.
            if (isNew)
            {
                // Create new decoder configuration
                var decoderConfig = DecoderConfiguration.CreateFromJmriImport(
                    organizationId: command.OrganizationId,
                    rollingStockId: matchedRollingStock.Id,
                    jmriRosterId: rosterId,
                    jmriFileName: command.FileName);

                // CV8 feeds manufacturerId and CV7 feeds version; a missing CV passes null.
                decoderConfig.SetDecoderIdentity(
                    family: decoderFamily,
                    model: decoderModel,
                    manufacturerId: cvValues.TryGetValue(8, out var typeId) ? typeId : null,
                    version: cvValues.TryGetValue(7, out var mfrId) ? mfrId : null,
                    comment: decoderComment);

                // CV1 is a 7-bit field (1..127). Guard against malformed 8-bit values (>127).
                int? cv1Address = cvValues.TryGetValue(1, out var a1) && a1 >= 1 && a1 <= 127 ? a1 : null;
                // CV29 bit 5 (mask 32) sets the long-address flag. Example: CV29 = 38 is binary
                // 100110, so bit 5 is set and the flag is true.
                var cv17_18Address = CalculateExtendedAddress(cvValues);

                // Long address flag starts from CV29 bit 5.
                bool useLongFlag = cvValues.TryGetValue(29, out var cfgByte) && ((cfgByte & 0b00100000) != 0);

                // Fallback: if no CV address is available, use the
                // address from the JMRI XML attributes.
                if (!cv1Address.HasValue && !cv17_18Address.HasValue)
                {
                    // The fallback runs only when neither CV1 nor CV17/18 gives a usable address.
                    // Example: no CVs, locoaddress number 3 and longaddress "no" give cv1Address 3
                    // with the short flag. Number 1234 gives extended address 1234 with the long
                    // flag.
                    var jmriAddress = locoAddress > 0 ? locoAddress : dccAddress;
                    // Without a locoaddress number, "long" is inferred from the dccAddress
                    // attribute alone: 300 is long, 3 is short.
                    var jmriIsLong = locoAddress > 0 ? isLongAddressFromDcc : dccAddress > 127;

                    if (jmriAddress > 0)
                    {
                        if (jmriAddress >= 128)
                        {
                            // Above 9999 the extended address stays null, but the entry is still
                            // flagged long.
                            cv17_18Address = jmriAddress <= 9999 ? jmriAddress : null;
                            useLongFlag = true;
                        }
                        else
                        {
                            cv1Address = jmriAddress;
                            useLongFlag = jmriIsLong;
                        }
                    }
                }

                // The OR means a dccAddress attribute above 127 forces long addressing even when
                // CV29 bit 5 is clear. Example: CV29 = 6 and dccAddress 300 give true.
                decoderConfig.SetDccAddress(
                    primaryAddress: cv1Address,
                    extendedAddress: cv17_18Address,
                    useLongAddress: useLongFlag || dccAddress > 127);

                decoderConfig.SetSpeedControl(
                    startVoltage: cvValues.TryGetValue(2, out var cv2) ? cv2 : null,
                    midVoltage: cvValues.TryGetValue(6, out var cv6) ? cv6 : null,
                    maxVoltage: cvValues.TryGetValue(5, out var cv5) ? cv5 : null,
                    accelerationRate: cvValues.TryGetValue(3, out var cv3) ? cv3 : null,
                    decelerationRate: cvValues.TryGetValue(4, out var cv4) ? cv4 : null);

                // Set CV29 configuration byte
                if (cvValues.TryGetValue(29, out var cv29))
                {
                    // Called only when CV29 was exported, so an import without it sets no
                    // configuration byte.
                    decoderConfig.SetConfigurationByte(cv29);
                }

                decoderConfig.SetCvValues(cvValuesJson);
                decoderConfig.SetFunctionLabels(functionLabelsJson);
                decoderConfig.SetSpeedTable(speedTableCsv);
                decoderConfig.SetJmriSpeedProfile(jmriSpeedProfileJson);

                await _context.DecoderConfigurations.AddAsync(decoderConfig, cancellationToken);
                // Updating the shared list and set lets a later entry for the same stock find this
                // configuration instead of creating another one.
                existingConfigs.Add(decoderConfig);
                assignedRollingStockIds.Add(matchedRollingStock.Id);

                // Update sync timestamp
                matchedRollingStock.SetJmriSync(rosterId);

                // Created is reported before saving, so a later database failure in the handler
                // leaves nothing actually written.
                result.Status = JmriEntryStatus.Created;
                result.DecoderConfigurationId = decoderConfig.Id;
                result.ImportSummary = $"Created configuration for {matchedRollingStock.Name}";
            }

            // Mirrors the create path but writes onto the configuration the lookups found. No
            // AddAsync is made here; the handler's single save writes the changes. Matched stock
            // may be null when the configuration was found by roster id.
            if (isUpdate && existingConfig != null)
            {
                // Update existing configuration
                existingConfig.SetDecoderIdentity(
                    family: decoderFamily,
                    model: decoderModel,
                    manufacturerId: cvValues.TryGetValue(8, out var typeId) ? typeId : null,
                    version: cvValues.TryGetValue(7, out var mfrId) ? mfrId : null,
                    comment: decoderComment);

                // CV1 is a 7-bit field (1..127). Guard against malformed 8-bit values (>127).
                int? cv1Address = cvValues.TryGetValue(1, out var a1) && a1 >= 1 && a1 <= 127 ? a1 : null;
                // CV1 outside 1 to 127 and CV17/18 outside 128 to 9999 both arrive as null, which
                // sends the entry into the attribute fallback.
                var cv17_18Address = CalculateExtendedAddress(cvValues);

                // Same logic as the "new" path: CV29 bit 5 first, then fall back
                // to roster attributes for XML-only imports.
                bool useLongFlag = cvValues.TryGetValue(29, out var cfgByte) && ((cfgByte & 0b00100000) != 0);

                // Same traces as the create path: no CV address, number 1234 gives extended 1234
                // and long; number 5 gives primary 5 with the roster's long flag.
                if (!cv1Address.HasValue && !cv17_18Address.HasValue)
                {
                    var jmriAddress = locoAddress > 0 ? locoAddress : dccAddress;
                    var jmriIsLong = locoAddress > 0 ? isLongAddressFromDcc : dccAddress > 127;

                    if (jmriAddress > 0)
                    {
                        if (jmriAddress >= 128)
                        {
                            cv17_18Address = jmriAddress <= 9999 ? jmriAddress : null;
                            useLongFlag = true;
                        }
                        else
                        {
                            cv1Address = jmriAddress;
                            useLongFlag = jmriIsLong;
                        }
                    }
                }

                existingConfig.SetDccAddress(
                    primaryAddress: cv1Address,
                    extendedAddress: cv17_18Address,
                    useLongAddress: useLongFlag || dccAddress > 127);

                existingConfig.SetSpeedControl(
                    startVoltage: cvValues.TryGetValue(2, out var cv2) ? cv2 : null,
                    midVoltage: cvValues.TryGetValue(6, out var cv6) ? cv6 : null,
                    maxVoltage: cvValues.TryGetValue(5, out var cv5) ? cv5 : null,
                    accelerationRate: cvValues.TryGetValue(3, out var cv3) ? cv3 : null,
                    decelerationRate: cvValues.TryGetValue(4, out var cv4) ? cv4 : null);

                if (cvValues.TryGetValue(29, out var cv29))
                {
                    existingConfig.SetConfigurationByte(cv29);
                }

                existingConfig.SetCvValues(cvValuesJson);
                existingConfig.SetFunctionLabels(functionLabelsJson);
                existingConfig.SetSpeedTable(speedTableCsv);
                existingConfig.SetJmriSpeedProfile(jmriSpeedProfileJson);
                // Records the roster id and file name that last refreshed this configuration.
                existingConfig.SetJmriSync(rosterId, null, command.FileName);

                result.Status = JmriEntryStatus.Updated;
                result.DecoderConfigurationId = existingConfig.Id;
                // The update summary names the roster id; the create summary names the stock's
                // Name.
                result.ImportSummary = $"Updated configuration for {rosterId}";
            }

            return result;
        }
        catch (Exception ex)
        {
            // The error stays with this entry and the handler's loop goes on. Anything staged
            // before the throw, such as an added rolling stock, stays in the context and is saved
            // with the rest of the batch.
            _logger.LogWarning(ex, "Error processing roster entry {RosterId}", result.RosterId);
            result.Status = JmriEntryStatus.Error;
            result.ErrorMessage = ex.Message;
            return result;
        }
    }
    /// <summary>
    /// Descendants finds CVvalue elements at any depth under values. Both name and value must parse
    /// as integers, or the element is dropped. A repeated CV number keeps its last value.
    /// </summary>
    private Dictionary<int, int> ExtractCvValues(XElement locoElement)
    {
        var cvValues = new Dictionary<int, int>();

        // Values element contains CVvalue elements
        var valuesElement = locoElement.Element("values");
        if (valuesElement != null)
        {
            foreach (var cvElement in valuesElement.Descendants("CVvalue"))
            {
                var nameStr = cvElement.Attribute("name")?.Value;
                var valueStr = cvElement.Attribute("value")?.Value;

                if (int.TryParse(nameStr, out var cvNumber) && int.TryParse(valueStr, out var cvValue))
                {
                    cvValues[cvNumber] = cvValue;
                }
            }
        }

        return cvValues;
    }
    /// <summary>
    /// Only direct functionlabel children are read. A label with a non-numeric num or blank text is
    /// dropped, and a repeated num keeps its last text.
    /// </summary>
    private Dictionary<int, string> ExtractFunctionLabels(XElement locoElement)
    {
        var labels = new Dictionary<int, string>();

        var functionElement = locoElement.Element("functionlabels");
        if (functionElement != null)
        {
            foreach (var labelElement in functionElement.Elements("functionlabel"))
            {
                var numStr = labelElement.Attribute("num")?.Value;
                var text = labelElement.Value;

                if (int.TryParse(numStr, out var num) && !string.IsNullOrWhiteSpace(text))
                {
                    labels[num] = text;
                }
            }
        }

        return labels;
    }
    /// <summary>
    /// Values are kept as raw element text, not numbers. Returns null when there is no speedprofile
    /// element or nothing was found in it.
    /// </summary>
    private object? ExtractSpeedProfile(XElement locoElement)
    {
        var speedProfileElement = locoElement.Element("speedprofile");
        if (speedProfileElement == null)
            return null;

        var result = new Dictionary<string, object?>();

        // Parse overrun times
        var overrunForward = speedProfileElement.Element("overrunTimeForward");
        if (overrunForward != null)
            result["overrunTimeForward"] = overrunForward.Value;

        var overrunReverse = speedProfileElement.Element("overrunTimeReverse");
        if (overrunReverse != null)
            result["overrunTimeReverse"] = overrunReverse.Value;

        // Parse speed steps
        var speeds = new List<object>();
        foreach (var speedElement in speedProfileElement.Elements("speed"))
        {
            var stepStr = speedElement.Attribute("step")?.Value;
            var forward = speedElement.Element("forward")?.Value;
            var reverse = speedElement.Element("reverse")?.Value;

            // Every speed element is added, even one without step, forward or reverse, which then
            // serializes with null fields.
            speeds.Add(new
            {
                step = stepStr,
                forward,
                reverse
            });
        }

        if (speeds.Count > 0)
            result["speeds"] = speeds;

        return result.Count > 0 ? result : null;
    }
    /// <summary>
    /// All or nothing: every CV from 67 to 94 must be present. With 27 of the 28, the result is an
    /// empty list and no table is stored.
    /// </summary>
    private List<int> ExtractSpeedTable(Dictionary<int, int> cvValues)
    {
        var speedTable = new List<int>();

        // CV67-94: 28 speed steps (Speed Step 2 through 29)
        for (int cv = 67; cv <= 94; cv++)
        {
            if (cvValues.TryGetValue(cv, out var speed))
            {
                speedTable.Add(speed);
            }
        }

        if (speedTable.Count != 28)
            return [];

        return speedTable;
    }
    private int? CalculateExtendedAddress(Dictionary<int, int> cvValues)
    {
        if (cvValues.TryGetValue(17, out var cv17) && cvValues.TryGetValue(18, out var cv18))
        {
            // Example: CV17 = 196 and CV18 = 64 give (196 − 192) × 256 + 64 = 1088. CV17 = 192 and
            // CV18 = 100 give 100, which is below 128, so the result is null.
            var extendedAddr = (cv17 - 192) * 256 + cv18;
            // Validate: extended addresses are 128-9999. Corrupted JMRI exports
            // or users with edge-case decoders may produce out-of-range values.
            // Default to null so the caller falls back to the short-address CV1.
            if (extendedAddr < 128 || extendedAddr > 9999)
                return null;
            return extendedAddr;
        }
        return null;
    }
}
