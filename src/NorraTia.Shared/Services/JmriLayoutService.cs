/*
 * Reads JMRI panel XML into a JmriLayout model and writes a layout back out as Layout Editor XML.
 * DiscoverPanels only counts and classifies the editor panels in a file, so a caller can pick one;
 * ImportFromXml then collects every system definition in the document and builds geometry, either
 * by copying Layout Editor elements or by rebuilding track from the icon positions of a Panel
 * Editor or Control Panel Editor panel. The rebuild writes icon positions back onto turnout and
 * sensor definitions, so definitions must be loaded before visuals. ExportToXml writes track
 * geometry only, with attribute spellings and invariant-culture numbers that the import helpers
 * read back.
 */
using System.Xml.Linq;
using System.Globalization;
using NorraTia.Shared.Models;
using NorraTia.Shared.Models.Layout;
namespace NorraTia.Shared.Services;
public class JmriLayoutService
{
    private const string JmriNamespace = "jmri.jmrit.display.layoutEditor.configurexml";

    /// <summary>
    /// Builds one summary per panel without importing anything. Index numbers run first across all
    /// Layout Editor panels, then Panel Editor, then Control Panel Editor panels, so they follow
    /// that grouping rather than document order. Element names are matched case-sensitively exactly
    /// as written, and Descendants finds panels at any depth.
    /// </summary>
    public List<JmriPanelInfo> DiscoverPanels(string xmlContent)
    {
        var doc = XDocument.Parse(xmlContent);
        var panels = new List<JmriPanelInfo>();
        int index = 0;

        // A Layout Editor panel is always a recommended schematic; its total covers only turnouts,
        // track segments and labels that are direct children of the panel element.
        foreach (var le in doc.Descendants("LayoutEditor"))
        {
            int turnouts = le.Elements("layoutturnout").Count();
            int tracks = le.Elements("tracksegment").Count();
            int labels = le.Elements("positionablelabel").Count();
            panels.Add(new JmriPanelInfo
            {
                Index = index++,
                Name = GetAttribute(le, "name") ?? "Layout Editor",
                Format = "Layout Editor",
                Width = GetFloatAttribute(le, "windowwidth", 0),
                Height = GetFloatAttribute(le, "windowheight", 0),
                TurnoutIconCount = turnouts,
                TrackIconCount = tracks,
                LabelCount = labels,
                TotalElements = turnouts + tracks + labels,
                TypeHint = "Track Schematic",
                IsRecommended = true,
            });
        }

        foreach (var pe in doc.Descendants("paneleditor"))
        {
            int turnoutIcons = pe.Elements("turnouticon").Count();
            // A track label is an icon label (icon="yes") whose icon url contains "track/"; a
            // missing icon element or url counts as not track.
            int trackLabels = pe.Elements("positionablelabel").Count(l => GetAttribute(l, "icon") == "yes" && (l.Element("icon")?.Attribute("url")?.Value?.Contains("track/") ?? false));
            int sensorIcons = pe.Elements("sensoricon").Count() + pe.Elements("multisensoricon").Count();
            // Text labels are the positionablelabels not flagged as icons, including those with no
            // icon attribute at all.
            int labels = pe.Elements("positionablelabel").Count(l => GetAttribute(l, "icon") != "yes");
            int total = turnoutIcons + trackLabels + sensorIcons + labels;

            string hint;
            bool recommended;
            // The checks run in order and the first hit wins. Example: 8 turnout icons and 12
            // track labels give a recommended schematic; 1 turnout icon alone gives an
            // unrecommended schematic; no turnouts or track with 7 sensor icons and 3 labels gives
            // a status panel; 7 sensors with 7 labels falls through to control panel, because
            // labels must be fewer than sensors.
            if (turnoutIcons > 5 && trackLabels > 10)
            {
                hint = "Track Schematic";
                recommended = true;
            }
            else if (turnoutIcons > 0 || trackLabels > 0)
            {
                hint = "Track Schematic";
                recommended = false;
            }
            else if (sensorIcons > 5 && labels < sensorIcons)
            {
                hint = "Status Panel";
                recommended = false;
            }
            else
            {
                hint = "Control Panel";
                recommended = false;
            }

            panels.Add(new JmriPanelInfo
            {
                Index = index++,
                Name = GetAttribute(pe, "name") ?? "Panel",
                Format = "Panel Editor",
                Width = GetFloatAttribute(pe, "width", 0),
                Height = GetFloatAttribute(pe, "height", 0),
                TurnoutIconCount = turnoutIcons,
                TrackIconCount = trackLabels,
                SensorIconCount = sensorIcons,
                LabelCount = labels,
                TotalElements = total,
                TypeHint = hint,
                IsRecommended = recommended,
            });
        }

        // Control Panel Editor panels are listed with their size only; their icon counts stay at
        // the model defaults and they are never recommended.
        foreach (var cpe in doc.Descendants("ControlPanelEditor"))
        {
            panels.Add(new JmriPanelInfo
            {
                Index = index++,
                Name = GetAttribute(cpe, "name") ?? "Control Panel",
                Format = "Control Panel Editor",
                Width = GetFloatAttribute(cpe, "width", 0),
                Height = GetFloatAttribute(cpe, "height", 0),
                TypeHint = "Control Panel",
                IsRecommended = false,
            });
        }

        return panels;
    }

    /// <summary>
    /// Builds a new layout from one panel's visuals plus all system definitions in the document.
    /// Throws InvalidOperationException when there is no editor panel and no turnout or sensor
    /// definitions; XDocument.Parse throws on malformed XML.
    /// </summary>
    public JmriLayout ImportFromXml(string xmlContent, string? panelName = null)
    {
        var doc = XDocument.Parse(xmlContent);
        var layout = new JmriLayout();

        // The version is joined as "major.minor" with a missing part read as 0, so major 4 with no
        // minor element gives "4.0". Without a jmriversion element the layout keeps its default.
        var versionElement = doc.Descendants("jmriversion").FirstOrDefault();
        if (versionElement != null)
        {
            string major = versionElement.Element("major")?.Value ?? "0";
            string minor = versionElement.Element("minor")?.Value ?? "0";
            layout.JmriVersion = $"{major}.{minor}";
        }

        // Definitions come first because ImportPanelEditorVisuals looks up layout.TurnoutDefs and
        // layout.Sensors to attach icon positions, and the data-only fallback below tests their
        // counts.
        ImportSystemData(doc, layout);

        var layoutEditors = doc.Descendants("LayoutEditor").ToList();
        var panelEditors = doc.Descendants("paneleditor").ToList();
        var controlEditors = doc.Descendants("ControlPanelEditor").ToList();
        var switchboardEditors = doc.Descendants("switchboardeditor").ToList();

        // A requested name is matched case-insensitively against Layout Editor, then Panel Editor,
        // then Control Panel Editor panels, and the first kind with a match sets the format. When
        // no panel carries that name, the result holds only definitions and takes the requested
        // name.
        if (!string.IsNullOrEmpty(panelName))
        {
            var match = layoutEditors.FirstOrDefault(le => string.Equals(GetAttribute(le, "name"), panelName, StringComparison.OrdinalIgnoreCase));
            if (match != null)
            {
                layout.SourceFormat = JmriPanelFormat.LayoutEditor;
                ImportLayoutEditorVisuals(match, layout);
            }
            else if (panelEditors.FirstOrDefault(pe => string.Equals(GetAttribute(pe, "name"), panelName, StringComparison.OrdinalIgnoreCase)) is { } peMatch)
            {
                layout.SourceFormat = JmriPanelFormat.PanelEditor;
                // A one-element list makes ImportPanelEditorVisuals use exactly the matched panel.
                ImportPanelEditorVisuals([peMatch], layout, panelName);
            }
            else if (controlEditors.FirstOrDefault(cp => string.Equals(GetAttribute(cp, "name"), panelName, StringComparison.OrdinalIgnoreCase)) is { } cpMatch)
            {
                layout.SourceFormat = JmriPanelFormat.ControlPanelEditor;
                ImportPanelEditorVisuals([cpMatch], layout, panelName);
            }
            else
            {
                layout.SourceFormat = JmriPanelFormat.DataOnly;
                layout.Name = panelName;
            }
        }
        else if (layoutEditors.Count > 0)
        {
            layout.SourceFormat = JmriPanelFormat.LayoutEditor;
            ImportLayoutEditorVisuals(layoutEditors[0], layout);
        }
        else if (panelEditors.Count > 0)
        {
            layout.SourceFormat = JmriPanelFormat.PanelEditor;
            ImportPanelEditorVisuals(panelEditors, layout);
        }
        else if (controlEditors.Count > 0)
        {
            layout.SourceFormat = JmriPanelFormat.ControlPanelEditor;
            ImportPanelEditorVisuals(controlEditors, layout);
        }
        else if (switchboardEditors.Count > 0)
        {
            layout.SourceFormat = JmriPanelFormat.SwitchboardEditor;
        }
        else if (layout.TurnoutDefs.Count > 0 || layout.Sensors.Count > 0)
        {
            layout.SourceFormat = JmriPanelFormat.DataOnly;
            layout.Name = "Imported JMRI Configuration";
        }
        else
        {
            throw new InvalidOperationException("No recognized JMRI data found in XML. This file does not appear to be a JMRI panel or configuration file.");
        }

        // Every Panel Editor and Control Panel Editor panel is recorded as a summary, whichever
        // panel was imported and even when the import came from a Layout Editor panel. Control
        // panel summaries get no x or y.
        foreach (var pe in panelEditors)
        {
            layout.Panels.Add(new JmriPanel
            {
                Name = GetAttribute(pe, "name") ?? "Panel",
                Width = GetFloatAttribute(pe, "width", 0),
                Height = GetFloatAttribute(pe, "height", 0),
                X = GetIntAttribute(pe, "x", 0),
                Y = GetIntAttribute(pe, "y", 0),
                Format = JmriPanelFormat.PanelEditor,
            });
        }
        foreach (var cpe in controlEditors)
        {
            layout.Panels.Add(new JmriPanel
            {
                Name = GetAttribute(cpe, "name") ?? "Control Panel",
                Width = GetFloatAttribute(cpe, "width", 0),
                Height = GetFloatAttribute(cpe, "height", 0),
                Format = JmriPanelFormat.ControlPanelEditor,
            });
        }

        // Initialize runs only once every collection and the format have been filled in.
        layout.Initialize();
        return layout;
    }

    /// <summary>
    /// Each kind of definition is read from the whole document with Descendants, so nesting depth
    /// doesn't matter; none of these readers uses another's output, so their order has no effect.
    /// </summary>
    private void ImportSystemData(XDocument doc, JmriLayout layout)
    {
        ImportSensorDefs(doc, layout);
        ImportTurnoutDefs(doc, layout);
        ImportSignalHeadDefs(doc, layout);
        ImportSignalMastDefs(doc, layout);
        ImportBlockDefs(doc, layout);
        ImportRouteDefs(doc, layout);
        ImportLightDefs(doc, layout);
    }

    /// <summary>
    /// Entries with a missing or empty systemName element are skipped. Each debounce time is 0 when
    /// the debounceTimers element is absent or the child's text isn't an integer; the inactive
    /// child is read under the name goingInActive.
    /// </summary>
    private void ImportSensorDefs(XDocument doc, JmriLayout layout)
    {
        foreach (var sensor in doc.Descendants("sensor"))
        {
            string? sysName = sensor.Element("systemName")?.Value;
            if (string.IsNullOrEmpty(sysName)) continue;
            var debounce = sensor.Element("debounceTimers");
            layout.Sensors.Add(new JmriSensor
            {
                SystemName = sysName,
                UserName = sensor.Element("userName")?.Value,
                Comment = sensor.Element("comment")?.Value,
                Inverted = GetBoolAttribute(sensor, "inverted"),
                DebounceActive = debounce != null && int.TryParse(debounce.Element("goingActive")?.Value, out int ga) ? ga : 0,
                DebounceInactive = debounce != null && int.TryParse(debounce.Element("goingInActive")?.Value, out int gi) ? gi : 0,
            });
        }
    }

    private void ImportTurnoutDefs(XDocument doc, JmriLayout layout)
    {
        foreach (var turnout in doc.Descendants("turnout"))
        {
            // A turnout nested in a beansetting is a block path's reference, which ImportBlockDefs
            // reads, not a definition, so it is skipped here.
            if (turnout.Parent?.Name.LocalName == "beansetting") continue;
            string? sysName = turnout.Element("systemName")?.Value;
            if (string.IsNullOrEmpty(sysName)) continue;
            // Feedback falls back to "DIRECT" when the attribute is missing; inverted is set only
            // by yes, true or 1 through GetBoolAttribute.
            layout.TurnoutDefs.Add(new JmriTurnoutDef
            {
                SystemName = sysName,
                UserName = turnout.Element("userName")?.Value,
                Comment = turnout.Element("comment")?.Value,
                Feedback = GetAttribute(turnout, "feedback") ?? "DIRECT",
                Inverted = GetBoolAttribute(turnout, "inverted"),
            });
        }
    }

    private void ImportSignalHeadDefs(XDocument doc, JmriLayout layout)
    {
        foreach (var signal in doc.Descendants("signalhead"))
        {
            string? sysName = signal.Element("systemName")?.Value;
            if (string.IsNullOrEmpty(sysName)) continue;
            var def = new JmriSignalHead
            {
                SystemName = sysName,
                UserName = signal.Element("userName")?.Value,
                Comment = signal.Element("comment")?.Value,
                SignalClass = GetAttribute(signal, "class") ?? "",
            };
            // Each turnoutname child names the output for one aspect through its defines
            // attribute, compared case-insensitively; other values are ignored, and a repeated
            // colour keeps the last one read.
            foreach (var tOut in signal.Elements("turnoutname"))
            {
                string? defines = GetAttribute(tOut, "defines")?.ToLower();
                if (defines == "green") def.GreenTurnout = tOut.Value;
                else if (defines == "yellow") def.YellowTurnout = tOut.Value;
                else if (defines == "red") def.RedTurnout = tOut.Value;
            }
            layout.SignalHeads.Add(def);
        }
    }

    private void ImportSignalMastDefs(XDocument doc, JmriLayout layout)
    {
        foreach (var mast in doc.Descendants("signalmast"))
        {
            string? sysName = mast.Element("systemName")?.Value;
            if (string.IsNullOrEmpty(sysName)) continue;
            layout.SignalMasts.Add(new JmriSignalMast
            {
                SystemName = sysName,
                UserName = mast.Element("userName")?.Value,
                SignalClass = GetAttribute(mast, "class") ?? "",
            });
        }
    }

    private void ImportBlockDefs(XDocument doc, JmriLayout layout)
    {
        // The system name is taken from a child element first and an attribute second, so blocks
        // written either way are accepted.
        foreach (var block in doc.Descendants("block"))
        {
            string? sysName = block.Element("systemName")?.Value ?? GetAttribute(block, "systemName");
            if (string.IsNullOrEmpty(sysName)) continue;

            // For a repeated system name a later block replaces the earlier one only when it has
            // path children, and a later block without paths is dropped. Example: a bare B1
            // followed by a B1 with two paths leaves one B1 with two paths; in the reverse order
            // the first B1 is kept.
            int existingIndex = layout.Blocks.FindIndex(existing => existing.SystemName == sysName);
            if (existingIndex >= 0)
            {
                if (!block.Elements("path").Any())
                    continue;
                // Removing and re-adding moves the replacing block to the end of the list.
                layout.Blocks.RemoveAt(existingIndex);
            }

            // Permissive is true only for a permissive element whose text is "yes" in any case;
            // length and curve fall back to 0 when missing or unparsable.
            var jmriBlock = new JmriBlock
            {
                SystemName = sysName,
                UserName = block.Element("userName")?.Value,
                Comment = block.Element("comment")?.Value,
                Length = GetFloatAttribute(block, "length", 0),
                Curve = GetIntAttribute(block, "curve", 0),
                Permissive = block.Element("permissive")?.Value?.ToLower() == "yes",
                OccupancySensor = block.Element("occupancysensor")?.Value,
            };
            foreach (var path in block.Elements("path"))
            {
                var jmriPath = new JmriBlockPath
                {
                    ToDirection = GetIntAttribute(path, "todir", 0),
                    FromDirection = GetIntAttribute(path, "fromdir", 0),
                    ConnectedBlock = GetAttribute(path, "block"),
                };
                // A bean setting without a turnout child is skipped; the turnout name comes from
                // its systemName attribute, else its text, and a blank name is stored as null
                // rather than empty.
                foreach (var beanSetting in path.Elements("beansetting"))
                {
                    var turnoutEl = beanSetting.Element("turnout");
                    if (turnoutEl == null) continue;
                    string turnoutName = GetAttribute(turnoutEl, "systemName") ?? turnoutEl.Value;
                    jmriPath.BeanSettings.Add(new JmriPathBeanSetting
                    {
                        Setting = GetIntAttribute(beanSetting, "setting", 0),
                        TurnoutName = string.IsNullOrWhiteSpace(turnoutName) ? null : turnoutName,
                    });
                }
                jmriBlock.Paths.Add(jmriPath);
            }
            layout.Blocks.Add(jmriBlock);
        }
    }

    private void ImportRouteDefs(XDocument doc, JmriLayout layout)
    {
        foreach (var route in doc.Descendants("route"))
        {
            string? sysName = route.Element("systemName")?.Value;
            if (string.IsNullOrEmpty(sysName)) continue;
            // The user name prefers a child element and falls back to an attribute; the control
            // turnout fields stay null when absent.
            var jmriRoute = new JmriRoute
            {
                SystemName = sysName,
                UserName = route.Element("userName")?.Value ?? GetAttribute(route, "userName"),
                ControlTurnout = GetAttribute(route, "controlTurnout"),
                ControlTurnoutState = GetAttribute(route, "controlTurnoutState"),
            };
            // Output and trigger entries keep empty strings for a missing name, state or mode, so
            // each list has one entry per matching child element.
            foreach (var output in route.Elements("routeOutputTurnout"))
                jmriRoute.TurnoutOutputs.Add(new JmriRouteOutput { SystemName = GetAttribute(output, "systemName") ?? "", State = GetAttribute(output, "state") ?? "" });
            foreach (var output in route.Elements("routeOutputSensor"))
                jmriRoute.SensorOutputs.Add(new JmriRouteOutput { SystemName = GetAttribute(output, "systemName") ?? "", State = GetAttribute(output, "state") ?? "" });
            foreach (var sensor in route.Elements("routeSensor"))
                jmriRoute.TriggerSensors.Add(new JmriRouteSensor { SystemName = GetAttribute(sensor, "systemName") ?? "", Mode = GetAttribute(sensor, "mode") ?? "" });
            layout.Routes.Add(jmriRoute);
        }
    }

    private void ImportLightDefs(XDocument doc, JmriLayout layout)
    {
        // Lights default to intensity 0 to 1 and a transition time of 0 when the attributes are
        // missing or unparsable.
        foreach (var light in doc.Descendants("light"))
        {
            string? sysName = light.Element("systemName")?.Value;
            if (string.IsNullOrEmpty(sysName)) continue;
            layout.Lights.Add(new JmriLight
            {
                SystemName = sysName,
                UserName = light.Element("userName")?.Value,
                MinIntensity = GetFloatAttribute(light, "minIntensity", 0),
                MaxIntensity = GetFloatAttribute(light, "maxIntensity", 1),
                TransitionTime = GetFloatAttribute(light, "transitionTime", 0),
            });
        }
    }

    /// <summary>
    /// Copies a Layout Editor panel's geometry directly, with fallback size 1200 by 800 and grid
    /// 10. The element readers use Descendants, so elements nested below the panel element are
    /// picked up too.
    /// </summary>
    private void ImportLayoutEditorVisuals(XElement layoutEditor, JmriLayout layout)
    {
        layout.Name = GetAttribute(layoutEditor, "name") ?? "Imported Layout";
        layout.Width = GetFloatAttribute(layoutEditor, "windowwidth", 1200);
        layout.Height = GetFloatAttribute(layoutEditor, "windowheight", 800);
        layout.GridSize = GetFloatAttribute(layoutEditor, "gridSize", 10f);
        // The background comes from its three colour channels, as on the other panel editors; a
        // panel without them keeps the model's default background.
        if (GetAttribute(layoutEditor, "redBackground") is not null)
            layout.BackgroundColor = $"#{GetIntAttribute(layoutEditor, "redBackground", 0):X2}{GetIntAttribute(layoutEditor, "greenBackground", 0):X2}{GetIntAttribute(layoutEditor, "blueBackground", 0):X2}";

        // These readers don't cross-reference one another: segments keep only the names and types
        // of their ends, and those names aren't checked against the turnouts and points read here.
        ImportTurnouts(layoutEditor, layout);
        ImportPositionablePoints(layoutEditor, layout);
        ImportTrackSegments(layoutEditor, layout);
        ImportLevelCrossings(layoutEditor, layout);
        ImportTurntables(layoutEditor, layout);
    }

    /// <summary>
    /// Rebuilds track from an icon-only panel: rows of track-block icons become runs, turnout icons
    /// on a run split it, each turnout gets a diverging branch that is bent onto a neighbouring run
    /// when one exists, and the other icon kinds are copied as positioned icons. The P, T and TO
    /// ids are numbered from 1 here, independent of anything already in the layout.
    /// </summary>
    private void ImportPanelEditorVisuals(List<XElement> panels, JmriLayout layout, string? panelName = null)
    {
        // With a name the matching panel is used, falling back to the largest by width times
        // height when none matches; without a name the largest wins. Missing sizes count as 0, and
        // First throws on an empty list.
        var panel = !string.IsNullOrEmpty(panelName)
            ? panels.FirstOrDefault(p => string.Equals(GetAttribute(p, "name"), panelName, StringComparison.OrdinalIgnoreCase))
              ?? panels.OrderByDescending(p => GetFloatAttribute(p, "width", 0) * GetFloatAttribute(p, "height", 0)).First()
            : panels.OrderByDescending(p => GetFloatAttribute(p, "width", 0) * GetFloatAttribute(p, "height", 0)).First();
        layout.Name = GetAttribute(panel, "name") ?? "Imported Panel";
        layout.Width = GetFloatAttribute(panel, "width", 1200);
        layout.Height = GetFloatAttribute(panel, "height", 800);
        // Grid size is fixed at 20, and each missing background channel becomes 00, so a panel
        // with no colour attributes is black, "#000000".
        layout.GridSize = 20;
        int redBg = GetIntAttribute(panel, "redBackground", 0);
        int greenBg = GetIntAttribute(panel, "greenBackground", 0);
        int blueBg = GetIntAttribute(panel, "blueBackground", 0);
        layout.BackgroundColor = $"#{redBg:X2}{greenBg:X2}{blueBg:X2}";

        // Turnout definitions are reachable by system or user name, case-insensitively; TryAdd
        // keeps the first definition when two share a key.
        var turnoutDefLookup = new Dictionary<string, JmriTurnoutDef>(StringComparer.OrdinalIgnoreCase);
        foreach (var def in layout.TurnoutDefs)
        {
            turnoutDefLookup.TryAdd(def.SystemName, def);
            if (!string.IsNullOrEmpty(def.UserName))
                turnoutDefLookup.TryAdd(def.UserName, def);
        }

        bool hasTurnouticon = panel.Elements("turnouticon").Any();
        // Track-block icons are considered only when the panel has at least one turnout icon;
        // otherwise no runs exist and no track is built. An icon counts when its url contains
        // "track/block/".
        var trackParts = (hasTurnouticon ? panel.Elements("positionablelabel").Where(l => GetAttribute(l, "icon") == "yes") : [])
        .Where(l => {
            string url = l.Element("icon")?.Attribute("url")?.Value ?? "";
            return url.Contains("USS/track/block/") || url.Contains("track/block/");
        })
        .Select(l => {
            float x = GetFloatAttribute(l, "x", 0);
            float y = GetFloatAttribute(l, "y", 0);
            string url = l.Element("icon")?.Attribute("url")?.Value ?? "";
            // Length comes from the url's last segment, lower-cased, looked up in a fixed table;
            // unlisted file names get 85.
            string file = url.Split('/')[^1].ToLower();
            float len = file switch {
                "line025.gif" => 24, "line050.gif" => 44, "line075.gif" => 65, "line1.gif" => 85,
                "line15.gif" => 125, "line2.gif" => 163, "line25.gif" => 203, "line3.gif" => 243,
                "line4.gif" => 323, "line5.gif" => 401, "line6.gif" => 481, "line7.gif" => 559,
                "b-outline.gif" => 30, "b-dark.gif" => 30,
                "b-short.gif" => 8, "block.gif" => 30, "crossing.gif" => 30, "crossing-dark.gif" => 30,
                "gap.gif" => 21, "blackgap.gif" => 25, "longgap.gif" => 45, "dashline.gif" => 46,
                "dashlineplain.gif" => 45, "dashlineshort.gif" => 36, "eotblk.gif" => 26,
                "eotred.gif" => 26, "eotwht.gif" => 26,
                _ => 85 };
            return (x, y, len);
        }).ToList();

        // Parts are visited top to bottom and join the first row whose y lies within 5 of theirs,
        // and a row keeps the y of its first part. Example: parts at y 100 and 104 share the row
        // at 100, while one at 106 is 6 away and starts a row at 106.
        var rowGroups = new List<(float y, List<(float x, float len)>)>();
        foreach (var part in trackParts.OrderBy(i => i.y))
        {
            bool added = false;
            foreach (var row in rowGroups)
            {
                if (MathF.Abs(row.y - part.y) <= 5)
                {
                    row.Item2.Add((part.x, part.len));
                    added = true;
                    break;
                }
            }
            if (!added)
                rowGroups.Add((part.y, [(part.x, part.len)]));
        }

        // In each row, parts sorted by x are chained while the gap from the run's end to the next
        // start is at most 100, and a run is kept only when longer than 100; rows with fewer than
        // two parts are ignored. Example: parts at x 0 and 150, each 85 long: the gap 150 − 85 =
        // 65 extends the run to 235; a part at 400 leaves a gap of 165, so 0..235 is stored, and
        // 400..485 is dropped as only 85 long.
        var rawBlockRuns = new List<(float startX, float endX, float y)>();
        foreach (var row in rowGroups)
        {
            if (row.Item2.Count < 2) continue;
            var sorted = row.Item2.OrderBy(i => i.x).ToList();
            float runStart = sorted[0].x;
            float runEnd = sorted[0].x + sorted[0].len;
            for (int i = 1; i < sorted.Count; i++)
            {
                if (sorted[i].x - runEnd <= 100)
                    runEnd = sorted[i].x + sorted[i].len;
                else
                {
                    if (runEnd - runStart > 100)
                        rawBlockRuns.Add((runStart, runEnd, row.y));
                    runStart = sorted[i].x;
                    runEnd = sorted[i].x + sorted[i].len;
                }
            }
            if (runEnd - runStart > 100)
                rawBlockRuns.Add((runStart, runEnd, row.y));
        }

        // Turnout icons get ids TO1, TO2 and so on in element order, and a missing turnout
        // attribute makes the name equal the id. Positions are the icon's x and y shifted by 20
        // each, and that shifted point and the inferred type are also written onto a matching
        // definition.
        var geometryData = new List<(string id, string turnoutName, float x, float y, TurnoutType type, bool facesWest, XElement icon)>();

        int turnoutCounter = 0;
        foreach (var icon in panel.Elements("turnouticon"))
        {
            turnoutCounter++;
            string turnoutName = GetAttribute(icon, "turnout") ?? $"TO{turnoutCounter}";
            float x = GetFloatAttribute(icon, "x", 0);
            float y = GetFloatAttribute(icon, "y", 0);
            var type = InferTurnoutTypeFromIcon(icon);
            bool facesWest = InferTurnoutFacesWest(icon);
            string turnoutId = $"TO{turnoutCounter}";
            
            geometryData.Add((turnoutId, turnoutName, x + 20, y + 20, type, facesWest, icon));
            
            if (turnoutDefLookup.TryGetValue(turnoutName, out var tdef))
            {
                tdef.X = x + 20;
                tdef.Y = y + 20;
                tdef.InferredType = type;
            }
        }

        // A turnout joins at most one run: the first, in row order, whose y is within 25 of it and
        // whose x range widened by 20 on each side contains it.
        int ptCounter = 1, segCounter = 1;
        var usedTurnoutIds = new HashSet<string>();

        foreach (var run in rawBlockRuns)
        {
            var slotsInRun = geometryData.Where(t => !usedTurnoutIds.Contains(t.id) && MathF.Abs(t.y - run.y) <= 25 && t.x >= run.startX - 20 && t.x <= run.endX + 20).OrderBy(t => t.x).ToList();

            // A run with no turnouts becomes one mainline segment between two end bumpers.
            if (slotsInRun.Count == 0)
            {
                var p1 = new PositionablePoint { Id = $"P{ptCounter++}", Type = PointType.END_BUMPER, Position = new Point2D(run.startX, run.y) };
                var p2 = new PositionablePoint { Id = $"P{ptCounter++}", Type = PointType.END_BUMPER, Position = new Point2D(run.endX, run.y) };
                string segId = $"T{segCounter++}";
                var seg = new TrackSegment { Id = segId, Connect1Name = p1.Id, Connect1Type = ConnectionType.POS_POINT, Connect2Name = p2.Id, Connect2Type = ConnectionType.POS_POINT, Mainline = true };
                p1.Connect1 = segId;
                p2.Connect1 = segId;
                layout.Points.Add(p1); layout.Points.Add(p2); layout.TrackSegments.Add(seg);
                continue;
            }

            // Otherwise the run is walked left to right from a start bumper; previousConnectId and
            // previousType hold the open end the next straight segment must join, first the bumper
            // and afterwards the last turnout's B leg.
            float currentX = run.startX;
            var startConnect = new PositionablePoint { Id = $"P{ptCounter++}", Type = PointType.END_BUMPER, Position = new Point2D(run.startX, run.y) };
            layout.Points.Add(startConnect);
            string previousConnectId = startConnect.Id;
            ConnectionType previousType = ConnectionType.POS_POINT;

            foreach (var slot in slotsInRun)
            {
                usedTurnoutIds.Add(slot.id);
                // A straight mainline segment is added only when the turnout lies more than 10
                // past the last position; when it starts at the bumper, it goes into the bumper's
                // first free connection, or the second when the first is taken.
                if (slot.x - currentX > 10)
                {
                    string straightSegId = $"T{segCounter++}";
                    var straightSeg = new TrackSegment { Id = straightSegId, Connect1Name = previousConnectId, Connect1Type = previousType, Connect2Name = slot.id, Connect2Type = ConnectionType.TURNOUT_A, Mainline = true };
                    if (previousType == ConnectionType.POS_POINT)
                    {
                        var startPt = layout.Points.FirstOrDefault(p => p.Id == previousConnectId);
                        if (startPt != null)
                        {
                            if (string.IsNullOrEmpty(startPt.Connect1)) startPt.Connect1 = straightSegId; else startPt.Connect2 = straightSegId;
                        }
                    }
                    layout.TrackSegments.Add(straightSeg);
                }

                // Left-hand turnouts and crossovers branch upward, 60 above the run, and all other
                // types 60 below; a west-facing icon puts the branch 150 to the left instead of
                // the right and rotates the turnout 180 degrees. Example: an east-facing RH
                // turnout at x 300 on a run at y 200 gets its branch bumper at (450, 260).
                float hDir = slot.type is TurnoutType.LH_TURNOUT or TurnoutType.LH_XOVER ? -1f : 1f;
                float vDir = slot.facesWest ? -1f : 1f;
                
                float divergeY = run.y + (60f * hDir);
                
                // The turnout is centred on the run's y, not its icon's y; the length 20 and angle
                // 18 are provisional and recomputed in the pass below.
                var turnout = new LayoutTurnout { Id = slot.id, Type = slot.type, Center = new Point2D(slot.x, run.y), Rotation = slot.facesWest ? 180f : 0f, TurnoutName = slot.turnoutName, CLength = 20f, DivergingAngle = 18f, ConnectA = null, ConnectB = null, ConnectC = null };
                layout.Turnouts.Add(turnout);

                var divergePt = new PositionablePoint { Id = $"P{ptCounter++}", Type = PointType.END_BUMPER, Position = new Point2D(slot.x + (150f * vDir), divergeY) };
                layout.Points.Add(divergePt);
                string straightSegIdB = $"T{segCounter++}";
                // The branch leaves from leg C and isn't mainline; this segment is its bumper's
                // only connection.
                var divergeSeg = new TrackSegment { Id = straightSegIdB, Connect1Name = slot.id, Connect1Type = ConnectionType.TURNOUT_C, Connect2Name = divergePt.Id, Connect2Type = ConnectionType.POS_POINT, Mainline = false };
                divergePt.Connect1 = straightSegIdB;
                layout.TrackSegments.Add(divergeSeg);

                previousConnectId = slot.id;
                previousType = ConnectionType.TURNOUT_B;
                
                currentX = slot.x; 
            }

            // The end bumper is always added, but it is joined only when the run end lies more
            // than 10 past the last turnout.
            var endConnect = new PositionablePoint { Id = $"P{ptCounter++}", Type = PointType.END_BUMPER, Position = new Point2D(run.endX, run.y) };
            layout.Points.Add(endConnect);
            if (run.endX - currentX > 10)
            {
                string straightSegId = $"T{segCounter++}";
                var straightSeg = new TrackSegment { Id = straightSegId, Connect1Name = previousConnectId, Connect1Type = previousType, Connect2Name = endConnect.Id, Connect2Type = ConnectionType.POS_POINT, Mainline = true };
                endConnect.Connect1 = straightSegId;
                layout.TrackSegments.Add(straightSeg);
            }
        }

        // Turnouts on no run keep their icon position, unrotated, with no connections and no
        // branch.
        foreach (var slot in geometryData.Where(t => !usedTurnoutIds.Contains(t.id)))
        {
            var orphanedTurnout = new LayoutTurnout { Id = slot.id, Type = slot.type, Center = new Point2D(slot.x, slot.y), Rotation = 0f, TurnoutName = slot.turnoutName };
            layout.Turnouts.Add(orphanedTurnout);
        }

        // Second pass over every turnout: find its branch segment from leg C that ends in an end
        // bumper and reshape it. Turnouts without such a segment, including those placed on no
        // run, are skipped.
        foreach (var turnout in layout.Turnouts)
        {
            var divergeSeg = layout.TrackSegments.FirstOrDefault(s => s.Connect1Name == turnout.Id && s.Connect1Type == ConnectionType.TURNOUT_C);
            if (divergeSeg == null) continue;
            var endPt = layout.Points.FirstOrDefault(p => p.Id == divergeSeg.Connect2Name && p.Type == PointType.END_BUMPER);
            if (endPt == null) continue;

            bool divergesDown = turnout.Type is not (TurnoutType.LH_TURNOUT or TurnoutType.LH_XOVER);
            
            // The target is the nearest run more than 10 away on the branch's side whose x range,
            // widened by 80, covers the turnout's x.
            var targetScissor = rawBlockRuns
                .Where(r => divergesDown ? r.y > turnout.Center.Y + 10 : r.y < turnout.Center.Y - 10)
                .Where(r => r.startX - 80 <= turnout.Center.X && r.endX + 80 >= turnout.Center.X)
                .OrderBy(r => MathF.Abs(r.y - turnout.Center.Y))
                .FirstOrDefault();

            // With a target, the branch bumper becomes an anchor on that run, reaching 2.5 times
            // the vertical distance along x in the branch's direction, clamped to the run's
            // extent. Example: turnout at (200, 100), run at y 160 spanning 0..600, bumper to the
            // east: distance 60, x2 = 200 + 150 = 350, angle atan2(60, 150) ≈ 21.8 degrees,
            // CLength min(161.6 × 0.3, 30) = 30.
            if (targetScissor != default)
            {
                float actualVerticalDist = MathF.Abs(targetScissor.y - turnout.Center.Y);
                
                float directionX = MathF.Sign(endPt.Position.X - turnout.Center.X);
                // A branch end directly above or below the turnout is given the positive
                // direction.
                if (directionX == 0) directionX = 1f;

                float x2 = turnout.Center.X + (actualVerticalDist * 2.5f * directionX);
                x2 = MathF.Max(x2, targetScissor.startX);
                x2 = MathF.Min(x2, targetScissor.endX);

                endPt.Position = new Point2D(x2, targetScissor.y);
                endPt.Type = PointType.ANCHOR; 

                float dxEnd = MathF.Abs(x2 - turnout.Center.X);
                // dx is floored at 1, so a branch end landing directly above or below gives an
                // angle just under 90 degrees. CLength is capped at 30.
                turnout.DivergingAngle = MathF.Atan2(actualVerticalDist, MathF.Max(dxEnd, 1f)) * 180f / MathF.PI;
                turnout.CLength = MathF.Min(MathF.Sqrt(dxEnd * dxEnd + actualVerticalDist * actualVerticalDist) * 0.3f, 30f);
            }
            else
            {
                // Without a target, angle and length come from where the bumper already sits; the
                // unmoved 150 by 60 offset gives the same 21.8 degrees and 30 as above. Both
                // offsets must be non-zero, or the provisional values stay.
                float divDy = MathF.Abs(endPt.Position.Y - turnout.Center.Y);
                float divDx = MathF.Abs(endPt.Position.X - turnout.Center.X);
                if (divDy > 0 && divDx > 0)
                {
                    turnout.DivergingAngle = MathF.Atan2(divDy, divDx) * 180f / MathF.PI;
                    turnout.CLength = MathF.Min(MathF.Sqrt(divDx * divDx + divDy * divDy) * 0.3f, 30f);
                }
            }
        }

        // Sensor definitions are indexed like turnouts. A sensor icon copies its raw x and y, with
        // no offset, onto a matching definition, and the icon is added either way, with an empty
        // name when the attribute is missing.
        var sensorDefLookup = new Dictionary<string, JmriSensor>(StringComparer.OrdinalIgnoreCase);
        foreach (var def in layout.Sensors)
        {
            sensorDefLookup.TryAdd(def.SystemName, def);
            if (!string.IsNullOrEmpty(def.UserName))
                sensorDefLookup.TryAdd(def.UserName, def);
        }

        foreach (var icon in panel.Elements("sensoricon"))
        {
            string sensorName = GetAttribute(icon, "sensor") ?? "";
            float x = GetFloatAttribute(icon, "x", 0);
            float y = GetFloatAttribute(icon, "y", 0);
            if (sensorDefLookup.TryGetValue(sensorName, out var def))
            {
                def.X = x;
                def.Y = y;
            }
            layout.SensorIcons.Add(new JmriSensorIcon
            {
                SensorName = sensorName,
                X = x,
                Y = y,
            });
        }

        // A multi-sensor icon expands into one sensor icon per entry, all at the icon's position;
        // an entry without a sensor attribute is named multi-0, multi-1 and so on by its place
        // among the entries.
        foreach (var icon in panel.Elements("multisensoricon"))
        {
            float x = GetFloatAttribute(icon, "x", 0);
            float y = GetFloatAttribute(icon, "y", 0);
            int idx = 0;
            foreach (var entry in icon.Elements("entry"))
            {
                string sensorName = GetAttribute(entry, "sensor") ?? $"multi-{idx}";
                layout.SensorIcons.Add(new JmriSensorIcon
                {
                    SensorName = sensorName,
                    X = x,
                    Y = y,
                });
                idx++;
            }
        }

        foreach (var icon in panel.Elements("LightIcon"))
        {
            string lightName = GetAttribute(icon, "light") ?? "";
            float x = GetFloatAttribute(icon, "x", 0);
            float y = GetFloatAttribute(icon, "y", 0);
            string? tooltip = icon.Element("tooltip")?.Value;
            layout.LightIcons.Add(new JmriLightIcon
            {
                LightName = lightName,
                X = x,
                Y = y,
                Tooltip = tooltip,
            });
        }

        foreach (var label in panel.Elements("positionablelabel"))
        {
            // Only text labels are copied: icon labels were read as track above, and blank text is
            // skipped. Colour is set only when red, green and blue are all present and valid,
            // since each defaults to -1; font size defaults to 12.
            if (GetAttribute(label, "icon") == "yes") continue;
            string? text = GetAttribute(label, "text");
            if (string.IsNullOrWhiteSpace(text)) continue;
            float x = GetFloatAttribute(label, "x", 0);
            float y = GetFloatAttribute(label, "y", 0);
            int red = GetIntAttribute(label, "red", -1);
            int green = GetIntAttribute(label, "green", -1);
            int blue = GetIntAttribute(label, "blue", -1);
            string? color = red >= 0 && green >= 0 && blue >= 0 ? $"#{red:X2}{green:X2}{blue:X2}" : null;
            int size = GetIntAttribute(label, "size", 12);
            int style = GetIntAttribute(label, "style", 0);
            // Style bit 0x01 means bold and 0x02 italic, so style 3 is both and 0 neither.
            bool bold = (style & 0x01) != 0;
            bool italic = (style & 0x02) != 0;
            layout.TextLabels.Add(new JmriTextLabel
            {
                Text = text,
                X = x,
                Y = y,
                Color = color,
                FontSize = size,
                IsBold = bold,
                IsItalic = italic,
            });
        }

        // The remaining icon kinds are copied with position, tooltip and their reference
        // attribute, a missing reference becoming an empty string; rotation comes from the rotate
        // attribute and defaults to 0.
        foreach (var icon in panel.Elements("signalheadicon"))
        {
            layout.SignalHeadIcons.Add(new JmriSignalHeadIcon
            {
                SignalHead = GetAttribute(icon, "signalhead") ?? "",
                X = GetFloatAttribute(icon, "x", 0),
                Y = GetFloatAttribute(icon, "y", 0),
                Rotation = GetIntAttribute(icon, "rotate", 0),
                Tooltip = icon.Element("tooltip")?.Value,
            });
        }

        foreach (var icon in panel.Elements("signalmasticon"))
        {
            layout.SignalMastIcons.Add(new JmriSignalMastIcon
            {
                SignalMast = GetAttribute(icon, "signalmast") ?? "",
                X = GetFloatAttribute(icon, "x", 0),
                Y = GetFloatAttribute(icon, "y", 0),
                Rotation = GetIntAttribute(icon, "rotate", 0),
                Tooltip = icon.Element("tooltip")?.Value,
            });
        }

        // A slip icon without a slipType is recorded as SingleSlip, and its second turnout stays
        // null when absent.
        foreach (var icon in panel.Elements("slipturnouticon"))
        {
            layout.SlipTurnoutIcons.Add(new JmriSlipTurnoutIcon
            {
                Turnout = GetAttribute(icon, "turnout") ?? "",
                TurnoutB = GetAttribute(icon, "turnoutB"),
                X = GetFloatAttribute(icon, "x", 0),
                Y = GetFloatAttribute(icon, "y", 0),
                SlipType = GetAttribute(icon, "slipType") ?? "SingleSlip",
                Tooltip = icon.Element("tooltip")?.Value,
            });
        }

        foreach (var icon in panel.Elements("indicatortrackicon"))
        {
            layout.IndicatorTrackIcons.Add(new JmriIndicatorTrackIcon
            {
                OccBlock = GetAttribute(icon, "occupancyblock"),
                OccSensor = GetAttribute(icon, "occupancysensor"),
                X = GetFloatAttribute(icon, "x", 0),
                Y = GetFloatAttribute(icon, "y", 0),
                Tooltip = icon.Element("tooltip")?.Value,
            });
        }

        foreach (var icon in panel.Elements("indicatorturnouticon"))
        {
            layout.IndicatorTurnoutIcons.Add(new JmriIndicatorTurnoutIcon
            {
                Turnout = GetAttribute(icon, "turnout") ?? "",
                OccBlock = GetAttribute(icon, "occupancyblock"),
                OccSensor = GetAttribute(icon, "occupancysensor"),
                X = GetFloatAttribute(icon, "x", 0),
                Y = GetFloatAttribute(icon, "y", 0),
                Tooltip = icon.Element("tooltip")?.Value,
            });
        }

        foreach (var icon in panel.Elements("blockcontentsicon"))
        {
            layout.BlockContentsIcons.Add(new JmriBlockContentsIcon
            {
                Block = GetAttribute(icon, "blockcontents") ?? "",
                X = GetFloatAttribute(icon, "x", 0),
                Y = GetFloatAttribute(icon, "y", 0),
                Tooltip = icon.Element("tooltip")?.Value,
            });
        }

        foreach (var icon in panel.Elements("memoryicon"))
        {
            layout.MemoryIcons.Add(new JmriMemoryIcon
            {
                Memory = GetAttribute(icon, "memory") ?? "",
                X = GetFloatAttribute(icon, "x", 0),
                Y = GetFloatAttribute(icon, "y", 0),
                Tooltip = icon.Element("tooltip")?.Value,
            });
        }

        foreach (var icon in panel.Elements("reportericon"))
        {
            layout.ReporterIcons.Add(new JmriReporterIcon
            {
                Reporter = GetAttribute(icon, "reporter") ?? "",
                X = GetFloatAttribute(icon, "x", 0),
                Y = GetFloatAttribute(icon, "y", 0),
                Tooltip = icon.Element("tooltip")?.Value,
            });
        }

        foreach (var label in panel.Elements("linkinglabel"))
        {
            layout.LinkingLabels.Add(new JmriLinkingLabel
            {
                Url = GetAttribute(label, "url") ?? "",
                Text = GetAttribute(label, "text") ?? "",
                X = GetFloatAttribute(label, "x", 0),
                Y = GetFloatAttribute(label, "y", 0),
            });
        }

        foreach (var icon in panel.Elements("locoicon"))
        {
            layout.LocoIcons.Add(new JmriLocoIcon
            {
                Text = GetAttribute(icon, "text") ?? "",
                X = GetFloatAttribute(icon, "x", 0),
                Y = GetFloatAttribute(icon, "y", 0),
                Tooltip = icon.Element("tooltip")?.Value,
            });
        }

        // Clocks keep only position and scale, which defaults to 1.
        foreach (var icon in panel.Elements("analogclock2display"))
        {
            layout.AnalogClocks.Add(new JmriAnalogClockIcon
            {
                X = GetFloatAttribute(icon, "x", 0),
                Y = GetFloatAttribute(icon, "y", 0),
                Scale = GetFloatAttribute(icon, "scale", 1),
            });
        }

        // These icon kinds share one generic record; the name falls back from the name attribute
        // to text and then to the element type itself.
        foreach (var typeName in new[] { "audioicon", "logixngicon", "logixngtableicon", "globalvariableicon", "globalvariablecomboicon", "globalvariableinputicon", "globalvariablespinnericon", "memoryinputicon", "memorycomboicon", "memoryspinnericon", "blockcontentsinputicon", "rpspositionicon", "portalicon" })
        {
            foreach (var icon in panel.Elements(typeName))
            {
                layout.GenericIcons.Add(new JmriGenericIcon
                {
                    ElementType = typeName,
                    Name = GetAttribute(icon, "name") ?? GetAttribute(icon, "text") ?? typeName,
                    X = GetFloatAttribute(icon, "x", 0),
                    Y = GetFloatAttribute(icon, "y", 0),
                    Tooltip = icon.Element("tooltip")?.Value,
                });
            }
        }
    }

    /// <summary>
    /// Infers the type from the lower-cased closed and thrown icon urls joined together. Crossover
    /// markers are tested first, so a url with "left-crossover" yields LH_XOVER rather than
    /// LH_TURNOUT, and a crossover without a side marker is a double crossover. A wye is found only
    /// when no left or right marker matched, and anything else, including missing icons, is
    /// RH_TURNOUT.
    /// </summary>
    private static TurnoutType InferTurnoutTypeFromIcon(XElement icon)
    {
        string closed = (icon.Element("icons")?.Element("closed")?.Attribute("url")?.Value ?? "").ToLower();
        string thrown = (icon.Element("icons")?.Element("thrown")?.Attribute("url")?.Value ?? "").ToLower();
        string combined = closed + " " + thrown;

        if (combined.Contains("crossover") || combined.Contains("xover"))
        {
            if (combined.Contains("/left/") || combined.Contains("left-crossover") || combined.Contains("os-l-")) return TurnoutType.LH_XOVER;
            if (combined.Contains("/right/") || combined.Contains("right-crossover") || combined.Contains("os-r-")) return TurnoutType.RH_XOVER;
            return TurnoutType.DOUBLE_XOVER;
        }
        if (combined.Contains("/left/") || combined.Contains("lefthand") || combined.Contains("os-l-")) return TurnoutType.LH_TURNOUT;
        if (combined.Contains("/right/") || combined.Contains("righthand") || combined.Contains("os-r-")) return TurnoutType.RH_TURNOUT;
        if (combined.Contains("wye")) return TurnoutType.WYE_TURNOUT;
        return TurnoutType.RH_TURNOUT;
    }

    /// <summary>
    /// Only the closed-state url decides; a west, north-west or south-west marker, as a path
    /// segment or between hyphens, means the turnout faces west.
    /// </summary>
    private static bool InferTurnoutFacesWest(XElement icon)
    {
        string closed = (icon.Element("icons")?.Element("closed")?.Attribute("url")?.Value ?? "").ToLower();
        return closed.Contains("/west/") || closed.Contains("-west-") || closed.Contains("/nw/") || closed.Contains("-nw-") || closed.Contains("/sw/") || closed.Contains("-sw-");
    }

    /// <summary>
    /// Writes a layout-config document holding one Layout Editor element with track geometry only;
    /// definitions, panel summaries and icons aren't written.
    /// </summary>
    public string ExportToXml(JmriLayout layout)
    {
        var doc = new XDocument(
            new XDeclaration("1.0", "UTF-8", "no"),
            new XElement("layout-config",
                new XAttribute(XNamespace.Xmlns + "xsi", "http://www.w3.org/2001/XMLSchema-instance"),
                CreateLayoutEditorElement(layout)
            )
        );

        // The StringWriter subclass reports UTF-8, so the declaration says UTF-8 instead of
        // StringWriter's default UTF-16. The XmlWriter is disposed before ToString so all its
        // output is flushed into the string.
        using var writer = new Utf8StringWriter();
        var settings = new System.Xml.XmlWriterSettings
        {
            Indent = true,
            IndentChars = "  ",
            NewLineChars = "\n",
            OmitXmlDeclaration = false
        };
        using (var xmlWriter = System.Xml.XmlWriter.Create(writer, settings))
        {
            doc.Save(xmlWriter);
        }
        return writer.ToString();
    }

    /// <summary>
    /// Children are grouped by kind in the order turnouts, points, segments, crossings, turntables.
    /// Numbers use invariant culture so the decimal point is always "." whatever the machine's
    /// locale, matching how GetFloatAttribute reads them back.
    /// </summary>
    private XElement CreateLayoutEditorElement(JmriLayout layout)
    {
        var element = new XElement("LayoutEditor",
            new XAttribute("class", "jmri.jmrit.display.layoutEditor.configurexml.LayoutEditorXml"),
            new XAttribute("name", layout.Name),
            new XAttribute("windowwidth", layout.Width.ToString(CultureInfo.InvariantCulture)),
            new XAttribute("windowheight", layout.Height.ToString(CultureInfo.InvariantCulture)),
            new XAttribute("gridSize", layout.GridSize.ToString(CultureInfo.InvariantCulture))
        );

        foreach (var turnout in layout.Turnouts)
            element.Add(CreateTurnoutElement(turnout));

        foreach (var point in layout.Points)
            element.Add(CreatePositionablePointElement(point));

        foreach (var segment in layout.TrackSegments)
            element.Add(CreateTrackSegmentElement(segment));

        foreach (var xing in layout.LevelCrossings)
            element.Add(CreateLevelCrossingElement(xing));

        foreach (var turntable in layout.Turntables)
            element.Add(CreateTurntableElement(turntable));

        return element;
    }

    /// <summary>
    /// An unnamed turnout gets TO followed by the number of turnouts already read plus one, so a
    /// third one becomes TO3 even when the first two carried their own ids. Missing continuing,
    /// blen, clen and angle take 2, 20, 20 and 15; without a coords child the centre stays at the
    /// model default.
    /// </summary>
    private void ImportTurnouts(XElement layoutEditor, JmriLayout layout)
    {
        foreach (var elem in layoutEditor.Descendants("layoutturnout"))
        {
            var turnout = new LayoutTurnout
            {
                Id = GetAttribute(elem, "ident") ?? $"TO{layout.Turnouts.Count + 1}",
                Type = ParseTurnoutType(GetAttribute(elem, "type")),
                Rotation = GetFloatAttribute(elem, "rot", 0),
                BlockId = GetAttribute(elem, "blockname"),
                ConnectAName = GetAttribute(elem, "connectaname"),
                ConnectBName = GetAttribute(elem, "connectbname"),
                ConnectCName = GetAttribute(elem, "connectcname"),
                ConnectDName = GetAttribute(elem, "connectdname"),
                ContinuingSense = GetIntAttribute(elem, "continuing", 2),
                LengthB = GetFloatAttribute(elem, "blen", 20f),
                LengthC = GetFloatAttribute(elem, "clen", 20f),
                DivergingAngle = GetFloatAttribute(elem, "angle", 15f)
            };

            var coords = elem.Element("coords");
            if (coords != null)
            {
                turnout.Center = new Point2D(
                    GetFloatAttribute(coords, "x", 0),
                    GetFloatAttribute(coords, "y", 0)
                );
            }

            layout.Turnouts.Add(turnout);
        }
    }

    /// <summary>
    /// Connections are added in the order connect1name then connect2name, skipping blanks; a
    /// missing or unknown type becomes ANCHOR.
    /// </summary>
    private void ImportPositionablePoints(XElement layoutEditor, JmriLayout layout)
    {
        foreach (var elem in layoutEditor.Descendants("positionablepoint"))
        {
            var point = new PositionablePoint
            {
                Id = GetAttribute(elem, "ident") ?? $"P{layout.Points.Count + 1}",
                Type = ParsePointType(GetAttribute(elem, "type")),
                BlockId = GetAttribute(elem, "blockname")
            };

            string? c1 = GetAttribute(elem, "connect1name");
            if (!string.IsNullOrEmpty(c1)) point.AddConnection(c1);

            string? c2 = GetAttribute(elem, "connect2name");
            if (!string.IsNullOrEmpty(c2)) point.AddConnection(c2);

            var coords = elem.Element("coords");
            if (coords != null)
            {
                point.Position = new Point2D(
                    GetFloatAttribute(coords, "x", 0),
                    GetFloatAttribute(coords, "y", 0)
                );
            }

            layout.Points.Add(point);
        }
    }

    /// <summary>
    /// Missing end names become empty strings and unknown end types NONE. A segment flagged both
    /// arc and bezier ends up with the bezier style, because that check runs second.
    /// </summary>
    private void ImportTrackSegments(XElement layoutEditor, JmriLayout layout)
    {
        foreach (var elem in layoutEditor.Descendants("tracksegment"))
        {
            var segment = new TrackSegment
            {
                Id = GetAttribute(elem, "ident") ?? $"T{layout.TrackSegments.Count + 1}",
                Connect1Name = GetAttribute(elem, "connect1name") ?? string.Empty,
                Connect1Type = ParseConnectionType(GetAttribute(elem, "type1")),
                Connect2Name = GetAttribute(elem, "connect2name") ?? string.Empty,
                Connect2Type = ParseConnectionType(GetAttribute(elem, "type2")),
                Dashed = GetBoolAttribute(elem, "dashed"),
                Mainline = GetBoolAttribute(elem, "mainline"),
                Hidden = GetBoolAttribute(elem, "hidden"),
                BlockId = GetAttribute(elem, "blockname")
            };

            string? isArc = GetAttribute(elem, "arc");
            if (!string.IsNullOrEmpty(isArc) && isArc.ToLower() == "yes")
            {
                segment.Style = TrackStyle.ARC;
                segment.ArcAngle = GetFloatAttribute(elem, "angle", 0);
                segment.ArcFlipped = GetBoolAttribute(elem, "flip");
            }

            string? isBezier = GetAttribute(elem, "bezier");
            if (!string.IsNullOrEmpty(isBezier) && isBezier.ToLower() == "yes")
            {
                segment.Style = TrackStyle.BEZIER;
                segment.BezierControlPoints = ImportBezierPoints(elem);
            }

            segment.Circle = GetBoolAttribute(elem, "circle");

            layout.TrackSegments.Add(segment);
        }
    }

    /// <summary>
    /// Crossings keep separate block names for the A–C and B–D routes; an unnamed one gets LX plus
    /// the count read so far plus one.
    /// </summary>
    private void ImportLevelCrossings(XElement layoutEditor, JmriLayout layout)
    {
        foreach (var elem in layoutEditor.Descendants("levelxing"))
        {
            var crossing = new LevelXing
            {
                Id = GetAttribute(elem, "ident") ?? $"LX{layout.LevelCrossings.Count + 1}",
                BlockIdAC = GetAttribute(elem, "blocknameac"),
                BlockIdBD = GetAttribute(elem, "blocknamebd"),
                ConnectAName = GetAttribute(elem, "connectaname"),
                ConnectBName = GetAttribute(elem, "connectbname"),
                ConnectCName = GetAttribute(elem, "connectcname"),
                ConnectDName = GetAttribute(elem, "connectdname")
            };

            var coords = elem.Element("coords");
            if (coords != null)
            {
                crossing.Center = new Point2D(
                    GetFloatAttribute(coords, "x", 0),
                    GetFloatAttribute(coords, "y", 0)
                );
            }

            layout.LevelCrossings.Add(crossing);
        }
    }

    /// <summary>
    /// Radius defaults to 50; rays are appended in document order, each with its angle and
    /// connection name.
    /// </summary>
    private void ImportTurntables(XElement layoutEditor, JmriLayout layout)
    {
        foreach (var elem in layoutEditor.Descendants("layoutturntable"))
        {
            var turntable = new LayoutTurntable
            {
                Id = GetAttribute(elem, "ident") ?? $"TT{layout.Turntables.Count + 1}",
                Radius = GetFloatAttribute(elem, "radius", 50f)
            };

            var coords = elem.Element("coords");
            if (coords != null)
            {
                turntable.Center = new Point2D(
                    GetFloatAttribute(coords, "x", 0),
                    GetFloatAttribute(coords, "y", 0)
                );
            }

            foreach (var ray in elem.Elements("raytrack"))
            {
                int index = GetIntAttribute(ray, "index", turntable.RayTracks.Count);
                float angle = GetFloatAttribute(ray, "angle", 0);
                string? connectName = GetAttribute(ray, "connectname");

                var rayTrack = turntable.AddRayTrack(angle);
                rayTrack.ConnectName = connectName;
            }

            layout.Turntables.Add(turntable);
        }
    }

    /// <summary>
    /// Optional connection and block names are left out when empty, and rot only when 0, which
    /// import reads back as 0.
    /// </summary>
    private XElement CreateTurnoutElement(LayoutTurnout turnout)
    {
        var element = new XElement("layoutturnout",
            new XAttribute("ident", turnout.Id),
            new XAttribute("type", TurnoutTypeToString(turnout.Type)),
            new XAttribute("class", "jmri.jmrit.display.layoutEditor.configurexml.LayoutTurnoutXml")
        );

        if (!string.IsNullOrEmpty(turnout.ConnectAName))
            element.Add(new XAttribute("connectaname", turnout.ConnectAName));
        if (!string.IsNullOrEmpty(turnout.ConnectBName))
            element.Add(new XAttribute("connectbname", turnout.ConnectBName));
        if (!string.IsNullOrEmpty(turnout.ConnectCName))
            element.Add(new XAttribute("connectcname", turnout.ConnectCName));
        if (!string.IsNullOrEmpty(turnout.ConnectDName))
            element.Add(new XAttribute("connectdname", turnout.ConnectDName));
        if (!string.IsNullOrEmpty(turnout.BlockId))
            element.Add(new XAttribute("blockname", turnout.BlockId));

        element.Add(new XAttribute("continuing", turnout.ContinuingSense));
        element.Add(new XAttribute("blen", turnout.LengthB.ToString(CultureInfo.InvariantCulture)));
        element.Add(new XAttribute("clen", turnout.LengthC.ToString(CultureInfo.InvariantCulture)));
        element.Add(new XAttribute("angle", turnout.DivergingAngle.ToString(CultureInfo.InvariantCulture)));

        if (turnout.Rotation != 0)
            element.Add(new XAttribute("rot", turnout.Rotation.ToString(CultureInfo.InvariantCulture)));

        element.Add(new XElement("coords",
            new XAttribute("x", turnout.Center.X.ToString(CultureInfo.InvariantCulture)),
            new XAttribute("y", turnout.Center.Y.ToString(CultureInfo.InvariantCulture))
        ));

        return element;
    }

    /// <summary>
    /// Connection names are written whenever they are non-null, even if empty; the block name only
    /// when non-empty.
    /// </summary>
    private XElement CreatePositionablePointElement(PositionablePoint point)
    {
        var element = new XElement("positionablepoint",
            new XAttribute("ident", point.Id),
            new XAttribute("type", PointTypeToString(point.Type)),
            new XAttribute("class", "jmri.jmrit.display.layoutEditor.configurexml.PositionablePointXml")
        );

        if (point.Connect1Name != null)
            element.Add(new XAttribute("connect1name", point.Connect1Name));
        if (point.Connect2Name != null)
            element.Add(new XAttribute("connect2name", point.Connect2Name));
        if (!string.IsNullOrEmpty(point.BlockId))
            element.Add(new XAttribute("blockname", point.BlockId));

        element.Add(new XElement("coords",
            new XAttribute("x", point.Position.X.ToString(CultureInfo.InvariantCulture)),
            new XAttribute("y", point.Position.Y.ToString(CultureInfo.InvariantCulture))
        ));

        return element;
    }

    /// <summary>
    /// Flags are written as "yes" only when set, and import treats a missing flag as false, so they
    /// round-trip. Arc angle is written only when it has a value, bezier control points only when
    /// the list exists.
    /// </summary>
    private XElement CreateTrackSegmentElement(TrackSegment segment)
    {
        var element = new XElement("tracksegment",
            new XAttribute("ident", segment.Id),
            new XAttribute("connect1name", segment.Connect1Name),
            new XAttribute("type1", ConnectionTypeToString(segment.Connect1Type)),
            new XAttribute("connect2name", segment.Connect2Name),
            new XAttribute("type2", ConnectionTypeToString(segment.Connect2Type)),
            new XAttribute("class", "jmri.jmrit.display.layoutEditor.configurexml.TrackSegmentXml")
        );

        if (segment.Dashed)
            element.Add(new XAttribute("dashed", "yes"));
        if (segment.Mainline)
            element.Add(new XAttribute("mainline", "yes"));
        if (segment.Hidden)
            element.Add(new XAttribute("hidden", "yes"));
        if (!string.IsNullOrEmpty(segment.BlockId))
            element.Add(new XAttribute("blockname", segment.BlockId));

        if (segment.Style == TrackStyle.ARC)
        {
            element.Add(new XAttribute("arc", "yes"));
            if (segment.ArcAngle.HasValue)
                element.Add(new XAttribute("angle", segment.ArcAngle.Value.ToString(CultureInfo.InvariantCulture)));
            if (segment.ArcFlipped)
                element.Add(new XAttribute("flip", "yes"));
        }
        else if (segment.Style == TrackStyle.BEZIER && segment.BezierControlPoints != null)
        {
            element.Add(new XAttribute("bezier", "yes"));
            foreach (var pt in segment.BezierControlPoints)
            {
                element.Add(new XElement("controlpoint",
                    new XAttribute("x", pt.X.ToString(CultureInfo.InvariantCulture)),
                    new XAttribute("y", pt.Y.ToString(CultureInfo.InvariantCulture))
                ));
            }
        }

        if (segment.Circle)
            element.Add(new XAttribute("circle", "yes"));

        return element;
    }

    /// <summary>
    /// Written with the same attribute names that ImportLevelCrossings reads, leaving out empty
    /// connections and block names.
    /// </summary>
    private XElement CreateLevelCrossingElement(LevelXing xing)
    {
        var element = new XElement("levelxing",
            new XAttribute("ident", xing.Id),
            new XAttribute("class", "jmri.jmrit.display.layoutEditor.configurexml.LevelXingXml")
        );

        if (!string.IsNullOrEmpty(xing.ConnectAName))
            element.Add(new XAttribute("connectaname", xing.ConnectAName));
        if (!string.IsNullOrEmpty(xing.ConnectBName))
            element.Add(new XAttribute("connectbname", xing.ConnectBName));
        if (!string.IsNullOrEmpty(xing.ConnectCName))
            element.Add(new XAttribute("connectcname", xing.ConnectCName));
        if (!string.IsNullOrEmpty(xing.ConnectDName))
            element.Add(new XAttribute("connectdname", xing.ConnectDName));
        if (!string.IsNullOrEmpty(xing.BlockIdAC))
            element.Add(new XAttribute("blocknameac", xing.BlockIdAC));
        if (!string.IsNullOrEmpty(xing.BlockIdBD))
            element.Add(new XAttribute("blocknamebd", xing.BlockIdBD));

        element.Add(new XElement("coords",
            new XAttribute("x", xing.Center.X.ToString(CultureInfo.InvariantCulture)),
            new XAttribute("y", xing.Center.Y.ToString(CultureInfo.InvariantCulture))
        ));

        return element;
    }

    /// <summary>
    /// Each ray's index is written as its list position, starting at 0.
    /// </summary>
    private XElement CreateTurntableElement(LayoutTurntable turntable)
    {
        var element = new XElement("layoutturntable",
            new XAttribute("ident", turntable.Id),
            new XAttribute("radius", turntable.Radius.ToString(CultureInfo.InvariantCulture)),
            new XAttribute("class", "jmri.jmrit.display.layoutEditor.configurexml.LayoutTurntableXml")
        );

        element.Add(new XElement("coords",
            new XAttribute("x", turntable.Center.X.ToString(CultureInfo.InvariantCulture)),
            new XAttribute("y", turntable.Center.Y.ToString(CultureInfo.InvariantCulture))
        ));

        for (int i = 0; i < turntable.RayTracks.Count; i++)
        {
            var ray = turntable.RayTracks[i];
            var rayElement = new XElement("raytrack",
                new XAttribute("index", i),
                new XAttribute("angle", ray.Angle.ToString(CultureInfo.InvariantCulture))
            );

            if (!string.IsNullOrEmpty(ray.ConnectName))
                rayElement.Add(new XAttribute("connectname", ray.ConnectName));

            element.Add(rayElement);
        }

        return element;
    }

    /// <summary>
    /// Control points are read in document order, the same order the export writes them.
    /// </summary>
    private List<Point2D> ImportBezierPoints(XElement element)
    {
        var points = new List<Point2D>();
        foreach (var cp in element.Elements("controlpoint"))
        {
            points.Add(new Point2D(
                GetFloatAttribute(cp, "x", 0),
                GetFloatAttribute(cp, "y", 0)
            ));
        }
        return points;
    }

    private static string? GetAttribute(XElement element, string name)
    {
        return element.Attribute(name)?.Value;
    }

    /// <summary>
    /// Missing, empty or unparsable values return the default. Parsing uses invariant culture, so
    /// "12.5" reads as 12.5 while "12,5" is rejected.
    /// </summary>
    private static float GetFloatAttribute(XElement element, string name, float defaultValue)
    {
        string? value = element.Attribute(name)?.Value;
        if (string.IsNullOrEmpty(value))
            return defaultValue;

        if (!float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out float result))
            return defaultValue;

        return result;
    }

    /// <summary>
    /// Missing, empty or non-integer values return the default, so "12.5" yields the default rather
    /// than 12.
    /// </summary>
    private static int GetIntAttribute(XElement element, string name, int defaultValue)
    {
        string? value = element.Attribute(name)?.Value;
        if (string.IsNullOrEmpty(value))
            return defaultValue;

        if (!int.TryParse(value, out int result))
            return defaultValue;

        return result;
    }

    /// <summary>
    /// True only for "yes" or "true" in any letter case, or exactly "1"; anything else, including a
    /// missing attribute, is false.
    /// </summary>
    private static bool GetBoolAttribute(XElement element, string name)
    {
        string? value = element.Attribute(name)?.Value;
        return !string.IsNullOrEmpty(value) && (value.ToLower() == "yes" || value.ToLower() == "true" || value == "1");
    }

    /// <summary>
    /// Matching is case-insensitive, and missing or unknown names fall back to RH_TURNOUT.
    /// TurnoutTypeToString writes enum names in these same spellings, so exported types parse back.
    /// </summary>
    private static TurnoutType ParseTurnoutType(string? type)
    {
        return type?.ToUpper() switch
        {
            "RH_TURNOUT" => TurnoutType.RH_TURNOUT,
            "LH_TURNOUT" => TurnoutType.LH_TURNOUT,
            "WYE_TURNOUT" => TurnoutType.WYE_TURNOUT,
            "DOUBLE_XOVER" => TurnoutType.DOUBLE_XOVER,
            "RH_XOVER" => TurnoutType.RH_XOVER,
            "LH_XOVER" => TurnoutType.LH_XOVER,
            "SINGLE_SLIP" => TurnoutType.SINGLE_SLIP,
            "DOUBLE_SLIP" => TurnoutType.DOUBLE_SLIP,
            _ => TurnoutType.RH_TURNOUT
        };
    }

    private static string TurnoutTypeToString(TurnoutType type)
    {
        return type.ToString();
    }

    /// <summary>
    /// Missing or unknown point types become ANCHOR.
    /// </summary>
    private static PointType ParsePointType(string? type)
    {
        return type?.ToUpper() switch
        {
            "ANCHOR" => PointType.ANCHOR,
            "END_BUMPER" => PointType.END_BUMPER,
            "EDGE_CONNECTOR" => PointType.EDGE_CONNECTOR,
            _ => PointType.ANCHOR
        };
    }

    private static string PointTypeToString(PointType type)
    {
        return type.ToString();
    }

    /// <summary>
    /// Missing or unknown connection types become NONE, spelled as the enum names
    /// ConnectionTypeToString writes.
    /// </summary>
    private static ConnectionType ParseConnectionType(string? type)
    {
        return type?.ToUpper() switch
        {
            "TURNOUT_A" => ConnectionType.TURNOUT_A,
            "TURNOUT_B" => ConnectionType.TURNOUT_B,
            "TURNOUT_C" => ConnectionType.TURNOUT_C,
            "TURNOUT_D" => ConnectionType.TURNOUT_D,
            "POS_POINT" => ConnectionType.POS_POINT,
            "LEVEL_XING_A" => ConnectionType.LEVEL_XING_A,
            "LEVEL_XING_B" => ConnectionType.LEVEL_XING_B,
            "LEVEL_XING_C" => ConnectionType.LEVEL_XING_C,
            "LEVEL_XING_D" => ConnectionType.LEVEL_XING_D,
            "TURNTABLE_RAY" => ConnectionType.TURNTABLE_RAY,
            "SLIP_A" => ConnectionType.SLIP_A,
            "SLIP_B" => ConnectionType.SLIP_B,
            "SLIP_C" => ConnectionType.SLIP_C,
            "SLIP_D" => ConnectionType.SLIP_D,
            _ => ConnectionType.NONE
        };
    }

    private static string ConnectionTypeToString(ConnectionType type)
    {
        return type.ToString();
    }

    private sealed class Utf8StringWriter : StringWriter
    {
        public override System.Text.Encoding Encoding => System.Text.Encoding.UTF8;
    }
}
