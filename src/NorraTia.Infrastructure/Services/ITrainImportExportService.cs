/*
 * Moves rolling stock between iTrain layout archives and the tenant database. Import opens a zip
 * archive, loads one XML entry, and passes the parsed document through the locomotive, wagon,
 * train, block and station steps in that order. All steps record counts and errors on one shared
 * ImportResult, and everything they add to the context is written by a single SaveChangesAsync at
 * the end. Export reads the organization's rolling stock, writes locomotive and wagon elements
 * under a layout root, and returns a rewound in-memory zip holding layout.xml. Small helpers parse
 * lengths, flags, DCC addresses and speed tables from element attributes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Linq.Expressions;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Xml.Linq;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Integrations;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.Infrastructure.Data;
using NorraTia.Application.Interfaces;

namespace NorraTia.Infrastructure.Services
{
    public class ITrainImportExportService : ILayoutImportService
    {
        private readonly ILogger<ITrainImportExportService> _logger;
        /// <summary>
        /// Every import step adds or modifies entities on this one context, and nothing reaches the
        /// database until ImportITrainLayout calls SaveChangesAsync.
        /// </summary>
        private readonly TenantDbContext _context;

        public ITrainImportExportService(ILogger<ITrainImportExportService> logger, TenantDbContext context)
        {
            _logger = logger;
            _context = context;
        }

        /// <summary>
        /// Reports failure through the result instead of throwing. A missing entry, unreadable XML
        /// or a failing save sets Success to false and adds one message to Errors. Per-element
        /// failures are caught inside the steps, so Success can be true while Errors is non-empty.
        /// </summary>
        public async Task<ImportResult> ImportITrainLayout(string filePath, Guid organizationId)
        {
            var result = new ImportResult
            {
                Source = "iTrain",
                FileName = Path.GetFileName(filePath),
                StartedAt = DateTime.UtcNow
            };

            try
            {
                _logger.LogInformation("Starting iTrain import from {FilePath}", filePath);

                using var archive = ZipFile.OpenRead(filePath);
                // Picks the first entry in archive order whose name ends with .xml or .tcd. The
                // comparison is case-sensitive, so an entry named LAYOUT.XML does not match.
                var xmlEntry = archive.Entries.FirstOrDefault(e => e.Name.EndsWith(".xml") || e.Name.EndsWith(".tcd"));

                if (xmlEntry == null)
                {
                    throw new InvalidOperationException("No XML file found in .tcdz archive");
                }

                using var xmlStream = xmlEntry.Open();
                // The whole document is loaded into memory here, so the steps below work only on
                // the parsed tree while the archive stays open until the method ends.
                var doc = XDocument.Load(xmlStream);

                _logger.LogInformation("Loaded iTrain XML with root element: {Root}", doc.Root?.Name.LocalName);

                // Each step catches its own per-element errors, so one bad element never stops the
                // later steps.
                await ImportLocomotives(doc, organizationId, result);
                await ImportWagons(doc, organizationId, result);
                await ImportTrains(doc, organizationId, result);
                await ImportBlocks(doc, organizationId, result);
                await ImportStations(doc, organizationId, result);

                // If this single save throws, the catch below reports failure, even though the
                // steps have already counted their items as imported.
                await _context.SaveChangesAsync();

                result.Success = true;
                result.CompletedAt = DateTime.UtcNow;

                _logger.LogInformation("iTrain import completed: {Locos} locomotives, {Wagons} wagons imported",
                    result.LocomotivesImported, result.WagonsImported);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to import iTrain layout");
                result.Success = false;
                result.Errors.Add($"Import failed: {ex.Message}");
            }

            return result;
        }

        /// <summary>
        /// Upserts locomotives keyed by the name attribute, or id when name is absent. A record
        /// already stored for the organization under that iTrain id is updated in place and counted
        /// as Updated. Otherwise a new RollingStock is built and added to the context.
        /// </summary>
        private async Task ImportLocomotives(XDocument doc, Guid organizationId, ImportResult result)
        {
            // Loc elements are read only when no locomotive element exists anywhere in the
            // document.
            var locomotives = doc.Descendants("locomotive");
            if (!locomotives.Any())
            {
                locomotives = doc.Descendants("loc");
            }

            foreach (var loc in locomotives)
            {
                try
                {
                    var name = loc.Attribute("name")?.Value ?? loc.Attribute("id")?.Value;
                    // An element with neither attribute, or with an empty value, is skipped
                    // without recording an error.
                    if (string.IsNullOrEmpty(name)) continue;

                    var existing = await _context.RollingStocks
                        .FirstOrDefaultAsync(rs => rs.OrganizationId == organizationId && rs.ITrainId == name);

                    if (existing != null)
                    {
                        UpdateLocomotiveFromITrain(existing, loc, name);
                        result.Updated++;
                        continue;
                    }

                    var roadName = loc.Attribute("roadName")?.Value ?? string.Empty;
                    // A missing or blank roadName becomes Unknown. Its upper-case form also serves
                    // as the reporting mark, e.g. roadName Santa Fe gives SANTA FE.
                    if (string.IsNullOrWhiteSpace(roadName))
                    {
                        roadName = "Unknown";
                    }
                    var roadNumber = loc.Attribute("roadNumber")?.Value ?? loc.Attribute("number")?.Value;
                    var reportingMark = roadName.ToUpperInvariant();
                    var scale = "HO";

                    var rollingStock = RollingStock.Create(organizationId, reportingMark, roadName,
                        RollingStockType.Locomotive, scale, roadNumber, RailroadEra.Modern);

                    var dccAddr = ExtractDccAddress(loc);
                    var manufacturer = loc.Attribute("manufacturer")?.Value;
                    var length = ParseLength(loc.Attribute("length")?.Value);
                    var hasSound = ParseBoolean(loc.Attribute("sound")?.Value);

                    rollingStock.SetName(name);
                    rollingStock.UpdateTechnicalSpecs(manufacturer, null, null, null);
                    rollingStock.UpdatePhysicalCharacteristics(length, null, null, null, null, null, null);
                    // The DCC flag depends on whether any address attribute was found, e.g.
                    // address="3" gives true and no address attribute gives false.
                    rollingStock.UpdateOperationalDetails(null, null, hasSound, !string.IsNullOrEmpty(dccAddr), dccAddr, null, null);

                    var decoder = loc.Element("decoder");
                    if (decoder != null)
                    {
                        var decoderVendor = decoder.Attribute("vendor")?.Value;
                        var decoderType = decoder.Attribute("type")?.Value;
                        rollingStock.SetDecoderInfo(decoderVendor, decoderType);
                    }

                    // A malformed speed table throws here. The catch below then skips this
                    // locomotive entirely, because it has not been added to the context yet.
                    await ImportSpeedMeasurements(loc, rollingStock);

                    rollingStock.SetITrainSync(name, loc.ToString());

                    _context.RollingStocks.Add(rollingStock);
                    result.LocomotivesImported++;
                }
                catch (Exception ex)
                {
                    // The error is logged and recorded, and the loop moves on to the next element.
                    _logger.LogError(ex, "Failed to import locomotive: {Name}", loc.Attribute("name")?.Value);
                    result.Errors.Add($"Failed to import locomotive: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Creates a record for every named wagon element, or car element when no wagon exists,
        /// always with type Boxcar, scale HO and era Modern. The road number comes only from the
        /// number attribute.
        /// </summary>
        private Task ImportWagons(XDocument doc, Guid organizationId, ImportResult result)
        {
            var wagons = doc.Descendants("wagon");
            if (!wagons.Any())
            {
                wagons = doc.Descendants("car");
            }

            foreach (var wagon in wagons)
            {
                try
                {
                    var name = wagon.Attribute("name")?.Value ?? wagon.Attribute("id")?.Value;
                    if (string.IsNullOrEmpty(name)) continue;

                    var roadName = wagon.Attribute("roadName")?.Value ?? string.Empty;
                    if (string.IsNullOrWhiteSpace(roadName))
                    {
                        roadName = "Unknown";
                    }
                    var roadNumber = wagon.Attribute("number")?.Value;
                    var reportingMark = roadName.ToUpperInvariant();
                    var scale = "HO";

                    var rollingStock = RollingStock.Create(organizationId, reportingMark, roadName,
                        RollingStockType.Boxcar, scale, roadNumber, RailroadEra.Modern);

                    rollingStock.SetName(name);
                    var length = ParseLength(wagon.Attribute("length")?.Value);
                    rollingStock.UpdatePhysicalCharacteristics(length, null, null, null, null, null, null);
                    rollingStock.SetITrainSync(name, wagon.ToString());

                    _context.RollingStocks.Add(rollingStock);
                    result.WagonsImported++;
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Failed to import wagon: {Name}", wagon.Attribute("name")?.Value);
                    result.Errors.Add($"Failed to import wagon: {ex.Message}");
                }
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Counts each train element that has a non-empty name. Failures are logged but, unlike in
        /// the rolling stock steps, are not added to result.Errors.
        /// </summary>
        private Task ImportTrains(XDocument doc, Guid organizationId, ImportResult result)
        {
            foreach (var train in doc.Descendants("train"))
            {
                try
                {
                    var name = train.Attribute("name")?.Value;
                    if (string.IsNullOrEmpty(name)) continue;

                    result.TrainsImported++;
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Failed to import train: {Name}", train.Attribute("name")?.Value);
                }
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Counts each named block element. Failures are only logged.
        /// </summary>
        private Task ImportBlocks(XDocument doc, Guid organizationId, ImportResult result)
        {
            foreach (var block in doc.Descendants("block"))
            {
                try
                {
                    var name = block.Attribute("name")?.Value;
                    if (string.IsNullOrEmpty(name)) continue;

                    result.BlocksImported++;
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Failed to import block: {Name}", block.Attribute("name")?.Value);
                }
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Counts each named station element. Failures are only logged.
        /// </summary>
        private Task ImportStations(XDocument doc, Guid organizationId, ImportResult result)
        {
            foreach (var station in doc.Descendants("station"))
            {
                try
                {
                    var name = station.Attribute("name")?.Value;
                    if (string.IsNullOrEmpty(name)) continue;

                    result.StationsImported++;
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Failed to import station: {Name}", station.Attribute("name")?.Value);
                }
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Builds the document from two queries, locomotives first and then every other type, so
        /// elements in the file are grouped in that order. The caller receives the returned
        /// MemoryStream and must dispose it.
        /// </summary>
        public async Task<Stream> ExportToITrain(Guid organizationId, ExportOptions options)
        {
            _logger.LogInformation("Starting iTrain export for organization {OrgId}", organizationId);

            var doc = new XDocument(new XDeclaration("1.0", "UTF-8", null),
                new XElement("layout",
                    new XAttribute("version", "5.1"),
                    new XAttribute("exported", DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss"))));

            var root = doc.Root!;

            var locomotives = await _context.RollingStocks
                .Where(rs => rs.OrganizationId == organizationId &&
                            (rs.Type == RollingStockType.Locomotive))
                .ToListAsync();

            foreach (var loc in locomotives)
            {
                // A null Name falls back to the reporting mark, a space and the road number, e.g.
                // ATSF and 1234 give ATSF 1234. A null Length is written as 0 and a null
                // DccAddress as 3. Length uses the invariant culture, so 12.5 always gets a dot,
                // which ParseLength reads back.
                var locElements = new XElement("locomotive",
                    new XAttribute("name", loc.Name ?? loc.ReportingMark + " " + loc.RoadNumber),
                    new XAttribute("roadName", loc.RoadName ?? ""),
                    new XAttribute("roadNumber", loc.RoadNumber ?? ""),
                    new XAttribute("length", loc.Length?.ToString(CultureInfo.InvariantCulture) ?? "0"),
                    new XAttribute("address", loc.DccAddress ?? "3"));

                // The decoder child is written only when a manufacturer is set. Its type is empty
                // when DecoderModel is null.
                if (!string.IsNullOrEmpty(loc.DecoderManufacturer))
                {
                    locElements.Add(new XElement("decoder",
                        new XAttribute("vendor", loc.DecoderManufacturer),
                        new XAttribute("type", loc.DecoderModel ?? "")));
                }

                root.Add(locElements);
            }

            // Any type other than Locomotive is exported as a wagon element, which ImportWagons
            // would turn into a Boxcar.
            var wagons = await _context.RollingStocks
                .Where(rs => rs.OrganizationId == organizationId &&
                            (rs.Type != RollingStockType.Locomotive))
                .ToListAsync();

            foreach (var wagon in wagons)
            {
                root.Add(new XElement("wagon",
                    new XAttribute("name", wagon.Name ?? wagon.ReportingMark + " " + wagon.RoadNumber),
                    new XAttribute("roadName", wagon.RoadName ?? ""),
                    new XAttribute("number", wagon.RoadNumber ?? ""),
                    new XAttribute("length", wagon.Length?.ToString(CultureInfo.InvariantCulture) ?? "0")));
            }

            var stream = new MemoryStream();
            // leaveOpen is true, so disposing the archive, which writes the zip directory, does
            // not close the MemoryStream. The archive must be disposed before the stream is
            // rewound.
            using (var archive = new ZipArchive(stream, ZipArchiveMode.Create, true))
            {
                var entry = archive.CreateEntry("layout.xml");
                using var entryStream = entry.Open();
                doc.Save(entryStream);
            }

            // Rewinding lets the caller read the zip from its first byte.
            stream.Position = 0;
            return stream;
        }

        /// <summary>
        /// Returns the first attribute present among address, dccAddress and addr, or null when
        /// none exist. An empty attribute value is returned as it is and ends the fallback.
        /// </summary>
        private string? ExtractDccAddress(XElement loc)
        {
            return loc.Attribute("address")?.Value ??
                   loc.Attribute("dccAddress")?.Value ??
                   loc.Attribute("addr")?.Value;
        }

        /// <summary>
        /// Strips every character except digits and dots before parsing, so 120 mm gives 120 and
        /// 12.5cm gives 12.5. A value left with several dots, such as 1.2.3, or with no characters
        /// at all yields null.
        /// </summary>
        private decimal? ParseLength(string? lengthStr)
        {
            if (string.IsNullOrEmpty(lengthStr)) return null;

            lengthStr = Regex.Replace(lengthStr, @"[^\d.]", "");
            if (decimal.TryParse(lengthStr, NumberStyles.Number, CultureInfo.InvariantCulture, out decimal length))
            {
                return length;
            }

            return null;
        }

        /// <summary>
        /// Accepts true, yes or 1 in any letter case. Anything else, including null, empty, on or
        /// 0, is false.
        /// </summary>
        private bool ParseBoolean(string? value)
        {
            if (string.IsNullOrEmpty(value)) return false;
            return value.Equals("true", StringComparison.OrdinalIgnoreCase) ||
                   value.Equals("yes", StringComparison.OrdinalIgnoreCase) ||
                   value.Equals("1", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Attributes present in the element override stored values, and absent ones keep them,
        /// e.g. no length attribute keeps existing.Length. The DCC flag stays true once set because
        /// the stored flag is ORed in. The reporting mark is always recomputed as the upper-cased
        /// road name.
        /// </summary>
        private void UpdateLocomotiveFromITrain(RollingStock existing, XElement loc, string itrainId)
        {
            var roadName = loc.Attribute("roadName")?.Value ?? existing.RoadName ?? string.Empty;
            if (string.IsNullOrWhiteSpace(roadName))
            {
                roadName = "Unknown";
            }
            var roadNumber = loc.Attribute("roadNumber")?.Value ?? existing.RoadNumber;
            var reportingMark = roadName.ToUpperInvariant();
            var length = ParseLength(loc.Attribute("length")?.Value) ?? existing.Length;
            var dccAddr = ExtractDccAddress(loc) ?? existing.DccAddress;

            existing.UpdateBasicInfo(reportingMark, roadName, roadNumber, existing.RollingStockType, existing.Scale);
            existing.UpdatePhysicalCharacteristics(length, existing.Width, existing.Height, existing.Weight,
                existing.Color, null, null);
            existing.UpdateOperationalDetails(existing.CouplerType, existing.TruckType, existing.HasSound,
                !string.IsNullOrWhiteSpace(dccAddr) || existing.HasDcc, dccAddr, existing.PowerType, existing.DecoderBrand);
            existing.SetITrainSync(itrainId, loc.ToString());
        }

        /// <summary>
        /// Maps each speed child's step attribute to its kmh value. A missing attribute parses as
        /// 0, and a repeated step keeps the last value. A non-numeric value throws, which the
        /// caller's catch turns into a skipped locomotive. When the container element exists, the
        /// dictionary is stored even if it is empty.
        /// </summary>
        private Task ImportSpeedMeasurements(XElement loc, RollingStock rollingStock)
        {
            var speedsElement = loc.Element("speeds") ?? loc.Element("speedMeasurements");
            if (speedsElement == null) return Task.CompletedTask;

            var speeds = new Dictionary<int, decimal>();
            foreach (var speed in speedsElement.Elements("speed"))
            {
                var step = int.Parse(speed.Attribute("step")?.Value ?? "0");
                speeds[step] = decimal.Parse(speed.Attribute("kmh")?.Value ?? "0");
            }

            rollingStock.SetCustomField("SpeedMeasurements", speeds);

            return Task.CompletedTask;
        }
    }
}
