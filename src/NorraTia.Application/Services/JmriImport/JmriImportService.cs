/*
 * Converts between JMRI panel XML and layout entities through three operations that share TryLoad
 * and Items. Import parses the file and loads the layout. It then runs one generic local step per
 * enabled element kind in a fixed sequence, staging new entities in the context, and commits them
 * with one SaveChanges at the end. Validation parses and counts elements without touching the
 * database. Export queries each enabled entity set for the layout and writes a layout-config
 * document. Kinds links each item element name to its container element.
 */
using System.Diagnostics;
using System.Xml.Linq;
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities;

namespace NorraTia.Application.Services.JmriImport;

/// <summary>
/// Reads and writes JMRI panel files (layout-config XML). Each JMRI element kind maps to one
/// layout entity keyed by its system name; a name the layout already holds is skipped. JMRI blocks
/// have no layout entity and are reported as unsupported.
/// </summary>
public sealed class JmriImportService : IJmriImportService
{
    /// <summary>Container element, item element, the entity set it lands in.</summary>
    private static readonly (string Container, string Item)[] Kinds =
    {
        ("turnouts", "turnout"), ("sensors", "sensor"), ("blocks", "block"), ("signalheads", "signalhead"),
        ("signalmasts", "signalmast"), ("lights", "light"), ("reporters", "reporter"), ("memories", "memory"),
        ("routes", "route"), ("sections", "section"), ("transits", "transit"),
    };

    private readonly IApplicationDbContext _context;

    public JmriImportService(IApplicationDbContext context) => _context = context;

    public async Task<Result<JmriImportResult>> ImportPanelFileAsync(Guid layoutId, string xmlContent, JmriImportOptions options, CancellationToken cancellationToken = default)
    {
        // The reported Duration covers parsing, every query and the final save.
        var watch = Stopwatch.StartNew();
        // Unreadable or non-JMRI input fails before any database access.
        if (!TryLoad(xmlContent, out var doc, out var error)) return Result<JmriImportResult>.Failure(error!);
        var layout = await _context.Layouts.FirstOrDefaultAsync(l => l.Id == layoutId, cancellationToken);
        if (layout is null) return Result<JmriImportResult>.Failure($"Layout {layoutId} not found");
        // Only the layout's organisation id is used, and it is passed to every entity's Create.
        var org = layout.OrganizationId;
        var result = new JmriImportResult();

        // Generic over the entity set. The "LayoutId" lookup through EF.Property requires each T
        // to map a property of that name. The count callback updates the per-kind total on the
        // shared result.
        async Task Import<T>(bool enabled, string item, DbSet<T> set, Func<T, string> nameOf, Func<string, string?, T> create, Action count) where T : class
        {
            if (!enabled) return;
            // Full entities for the layout are loaded just to collect their names.
            // OrdinalIgnoreCase makes "IT1" and "it1" count as the same name.
            var existing = (await set.Where(e => EF.Property<Guid>(e, "LayoutId") == layoutId).ToListAsync(cancellationToken))
                .Select(nameOf).ToHashSet(StringComparer.OrdinalIgnoreCase);
            foreach (var (systemName, userName) in Items(doc!, item))
            {
                // The prefix is applied before the duplicate check. Importing system name IT1 with
                // prefix "A:" checks and stores "A:IT1", so re-importing with another prefix
                // creates new entities.
                var name = (options.SystemNamePrefix ?? string.Empty) + systemName;
                if (existing.Contains(name))
                {
                    result.EntitiesSkipped++;
                    continue;
                }
                // Only ArgumentException from Create is caught and recorded against the element.
                // Any other exception leaves the method before SaveChanges runs.
                try
                {
                    set.Add(create(name, userName));
                    // Adding the new name makes a repeated item later in the same file count as
                    // skipped.
                    existing.Add(name);
                    count();
                }
                catch (ArgumentException ex)
                {
                    result.Errors.Add(new JmriImportError { ElementType = item, SystemName = name, Message = ex.Message });
                }
            }
        }

        // Each kind is awaited in turn because one context cannot run queries concurrently.
        // Turnouts are matched on Name instead of SystemName and get fixed arguments instead of
        // the user name.
        await Import(options.ImportTurnouts, "turnout", _context.LayoutTurnouts, e => e.Name, (n, u) => LayoutTurnout.Create(layoutId, org, n, "JMRI", 0m, 0m), () => result.TurnoutsImported++);
        await Import(options.ImportSensors, "sensor", _context.LayoutSensors, e => e.SystemName, (n, u) => LayoutSensor.Create(layoutId, org, n, u), () => result.SensorsImported++);
        await Import(options.ImportSignalHeads, "signalhead", _context.LayoutSignalHeads, e => e.SystemName, (n, u) => LayoutSignalHead.Create(layoutId, org, n, u), () => result.SignalHeadsImported++);
        await Import(options.ImportSignalMasts, "signalmast", _context.LayoutSignalMasts, e => e.SystemName, (n, u) => LayoutSignalMast.Create(layoutId, org, n, "JMRI", u), () => result.SignalMastsImported++);
        await Import(options.ImportLights, "light", _context.LayoutLights, e => e.SystemName, (n, u) => LayoutLight.Create(layoutId, org, n, u), () => result.LightsImported++);
        await Import(options.ImportReporters, "reporter", _context.LayoutReporters, e => e.SystemName, (n, u) => LayoutReporter.Create(layoutId, org, n, u), () => result.ReportersImported++);
        await Import(options.ImportMemories, "memory", _context.LayoutMemories, e => e.SystemName, (n, u) => LayoutMemory.Create(layoutId, org, n, u), () => result.MemoriesImported++);
        await Import(options.ImportRoutes, "route", _context.LayoutRoutes, e => e.SystemName, (n, u) => LayoutRoute.Create(layoutId, org, n, u), () => result.RoutesImported++);
        await Import(options.ImportSections, "section", _context.LayoutSections, e => e.SystemName, (n, u) => LayoutSection.Create(layoutId, org, n, u), () => result.SectionsImported++);
        await Import(options.ImportTransits, "transit", _context.LayoutTransits, e => e.SystemName, (n, u) => LayoutTransit.Create(layoutId, org, n, u), () => result.TransitsImported++);
        // Blocks only produce one warning per element; nothing is staged for them.
        if (options.ImportBlocks)
            foreach (var (systemName, _) in Items(doc!, "block"))
                result.Warnings.Add(new JmriImportWarning { ElementType = "block", SystemName = systemName, Message = "JMRI blocks are not imported" });

        // All kinds are committed by this single save, so a failure here persists none of them.
        await _context.SaveChangesAsync(cancellationToken);
        result.Duration = watch.Elapsed;
        return Result<JmriImportResult>.Success(result);
    }

    /// <summary>
    /// Never returns Failure: a parse error comes back as a success result holding the message in
    /// ValidationErrors, with IsValid not set to true.
    /// </summary>
    public Task<Result<JmriValidationResult>> ValidatePanelFileAsync(string xmlContent, CancellationToken cancellationToken = default)
    {
        var result = new JmriValidationResult();
        if (!TryLoad(xmlContent, out var doc, out var error))
        {
            result.ValidationErrors.Add(error!);
            return Task.FromResult(Result<JmriValidationResult>.Success(result));
        }
        var root = doc!.Root!;
        var version = root.Element("jmriversion");
        // Built from the major and minor child text; a file with only a major of 4 gives "4.".
        result.JmriVersion = version is null ? null : $"{version.Element("major")?.Value}.{version.Element("minor")?.Value}";
        // The panel name is the name attribute of the first root child whose element name ends in
        // "editor", in any case.
        result.PanelName = root.Elements().FirstOrDefault(e => e.Name.LocalName.EndsWith("Editor", StringComparison.OrdinalIgnoreCase) || e.Name.LocalName.EndsWith("editor"))?.Attribute("name")?.Value;
        // Each count enumerates the document again.
        int Count(string item) => Items(doc, item).Count();
        result.TurnoutCount = Count("turnout");
        result.SensorCount = Count("sensor");
        result.BlockCount = Count("block");
        result.SignalHeadCount = Count("signalhead");
        result.SignalMastCount = Count("signalmast");
        result.LightCount = Count("light");
        result.ReporterCount = Count("reporter");
        result.MemoryCount = Count("memory");
        result.RouteCount = Count("route");
        result.SectionCount = Count("section");
        result.TransitCount = Count("transit");
        // Root children whose names are in Kinds go to SupportedElements, except "blocks", which
        // goes to UnsupportedElements because import only warns about it. Every other root child,
        // such as jmriversion, is also unsupported.
        var known = Kinds.Select(k => k.Container).ToHashSet();
        foreach (var e in root.Elements().Select(e => e.Name.LocalName).Distinct())
            (known.Contains(e) && e != "blocks" ? result.SupportedElements : result.UnsupportedElements).Add(e);
        result.IsValid = true;
        return Task.FromResult(Result<JmriValidationResult>.Success(result));
    }

    public async Task<Result<string>> ExportToPanelFileAsync(Guid layoutId, JmriExportOptions options, CancellationToken cancellationToken = default)
    {
        var layout = await _context.Layouts.AsNoTracking().FirstOrDefaultAsync(l => l.Id == layoutId, cancellationToken);
        if (layout is null) return Result<string>.Failure($"Layout {layoutId} not found");
        // "4.24" gives major 4 and minor 24, while "5" gives minor "0".
        var parts = options.JmriVersion.Split('.');
        var root = new XElement("layout-config",
            new XElement("jmriversion", new XElement("major", parts[0]), new XElement("minor", parts.ElementAtOrDefault(1) ?? "0")));

        // An enabled kind always writes its container element, even with no rows. A null user name
        // adds no userName element, because XElement ignores null content.
        async Task Export<T>(bool enabled, string container, string item, IQueryable<T> set, Func<T, (string, string?)> names) where T : class
        {
            if (!enabled) return;
            var rows = await set.AsNoTracking().Where(e => EF.Property<Guid>(e, "LayoutId") == layoutId).ToListAsync(cancellationToken);
            root.Add(new XElement(container, rows.Select(names).Select(n => new XElement(item,
                new XElement("systemName", n.Item1), n.Item2 is null ? null : new XElement("userName", n.Item2)))));
        }

        // Turnouts export Name without a user name, matching how they are imported. Sections and
        // transits have no export step, and neither do blocks.
        await Export(options.ExportTurnouts, "turnouts", "turnout", _context.LayoutTurnouts, e => (e.Name, null));
        await Export(options.ExportSensors, "sensors", "sensor", _context.LayoutSensors, e => (e.SystemName, e.UserName));
        await Export(options.ExportSignalHeads, "signalheads", "signalhead", _context.LayoutSignalHeads, e => (e.SystemName, e.UserName));
        await Export(options.ExportSignalMasts, "signalmasts", "signalmast", _context.LayoutSignalMasts, e => (e.SystemName, e.UserName));
        await Export(options.ExportLights, "lights", "light", _context.LayoutLights, e => (e.SystemName, e.UserName));
        await Export(options.ExportReporters, "reporters", "reporter", _context.LayoutReporters, e => (e.SystemName, e.UserName));
        await Export(options.ExportMemories, "memories", "memory", _context.LayoutMemories, e => (e.SystemName, e.UserName));
        await Export(options.ExportRoutes, "routes", "route", _context.LayoutRoutes, e => (e.SystemName, e.UserName));
        return Result<string>.Success(new XDocument(new XDeclaration("1.0", "UTF-8", null), root).ToString());
    }

    /// <summary>
    /// Two failure cases: malformed XML and a root element other than layout-config. Comparing
    /// LocalName lets a namespaced root pass.
    /// </summary>
    private static bool TryLoad(string xml, out XDocument? doc, out string? error)
    {
        doc = null;
        error = null;
        try
        {
            doc = XDocument.Parse(xml);
        }
        catch (System.Xml.XmlException ex)
        {
            error = $"Not a well-formed XML file: {ex.Message}";
            return false;
        }
        if (doc.Root?.Name.LocalName != "layout-config")
        {
            error = "Not a JMRI panel file (root element is not layout-config)";
            return false;
        }
        return true;
    }

    /// <summary>System and user name of each item; JMRI writes them as attributes (older files) or child elements.</summary>
    private static IEnumerable<(string SystemName, string? UserName)> Items(XDocument doc, string item)
    {
        // First throws for an item name not listed in Kinds. The child element wins over the
        // attribute. Items with no system name are dropped, so they are neither imported, skipped
        // nor counted.
        var container = Kinds.First(k => k.Item == item).Container;
        return doc.Root!.Elements(container).Elements(item)
            .Select(e => (SystemName: (string?)e.Element("systemName") ?? (string?)e.Attribute("systemName") ?? string.Empty,
                          UserName: (string?)e.Element("userName") ?? (string?)e.Attribute("userName")))
            .Where(n => n.SystemName.Length > 0);
    }
}
