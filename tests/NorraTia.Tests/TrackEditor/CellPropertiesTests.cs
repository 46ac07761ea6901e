/*
 * Builds the cell properties form from the JSON schema that SchemaResolver returns for element
 * type 7. It loads a cell whose config already holds headCount and an extra vendor key, then edits
 * the fields and applies. An out-of-range value must block the commit and set a field error. Valid
 * values must commit once, as typed JSON that keeps the vendor key and matches the request's
 * ConfigJson.
 */
using System.Text.Json.Nodes;
using NorraTia.App.TrackEditor.Model;
using NorraTia.App.ViewModels;
using NorraTia.Domain.Enums.RailCommand;

namespace NorraTia.Tests.TrackEditor;

/// <summary>The Cell Properties form built from the element type's config schema (ConfigSchemaParser).</summary>
public class CellPropertiesTests
{
    /// <summary>
    /// Five properties are declared, but the expected labels list only four, so the array-typed
    /// legs property gets no field. Labels come out as spaced words, so "headCount" shows as "Head
    /// Count".
    /// </summary>
    private const string Schema = """
        {"properties":{"headCount":{"type":"integer","minimum":1,"maximum":4},"approachDelay":{"type":"number"},
         "aspectMode":{"enum":["two_aspect","three_aspect"]},"approachLit":{"type":"boolean"},"legs":{"type":"array"}},
         "required":["headCount"]}
        """;

    [Fact]
    public void The_form_shows_the_schemas_fields_refuses_an_out_of_range_value_and_commits_typed_config_keeping_other_keys()
    {
        // The resolver returns the schema only for id 7 and null otherwise, so the cell's
        // ElementTypeId must be 7 for any fields to appear.
        var form = new CellPropertiesViewModel { SchemaResolver = id => id == 7 ? Schema : null };
        var cell = new EditorCell(Guid.NewGuid(), 2, 3, SwitchboardBand.Signals, "signal-3-aspect") { ElementTypeId = 7, ConfigJson = """{"headCount":2,"vendor":"acme"}""" };
        var commits = new List<CellPropertyCommit>();
        form.Committed += (_, c) => commits.Add(c);

        form.Load(cell);
        var fields = form.ConfigFields.ToDictionary(f => f.Key);
        Assert.Equal(["Head Count", "Approach Delay", "Aspect Mode", "Approach Lit"], form.ConfigFields.Select(f => f.Label));
        Assert.Equal("2", fields["headCount"].Text);
        // 9 exceeds the schema maximum of 4, so Apply is expected to add no commit and to put the
        // message on that field.
        fields["headCount"].Text = "9";
        form.ApplyCommand.Execute(null);
        Assert.Empty(commits);
        Assert.Equal("Must be ≤ 4.", fields["headCount"].Error);

        fields["headCount"].Text = "3";
        fields["approachDelay"].Text = "1.5";
        fields["aspectMode"].Selected = fields["aspectMode"].Options[1];
        fields["approachLit"].Flag = true;
        form.ApplyCommand.Execute(null);

        // Values are read back as typed JSON: headCount as long, approachDelay as double,
        // aspectMode as the second enum option and approachLit as bool. The untouched vendor key
        // must survive.
        var config = JsonNode.Parse(Assert.Single(commits).UpdatedCell.ConfigJson!)!;
        Assert.Equal((3L, 1.5, "three_aspect", true, "acme"), (config["headCount"]!.GetValue<long>(), config["approachDelay"]!.GetValue<double>(),
            config["aspectMode"]!.GetValue<string>(), config["approachLit"]!.GetValue<bool>(), config["vendor"]!.GetValue<string>()));
        Assert.Equal(config.ToJsonString(), commits[0].Request.ConfigJson);
    }
}
