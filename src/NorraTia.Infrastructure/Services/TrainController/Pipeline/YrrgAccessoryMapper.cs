using NorraTia.Application.DTOs.TrainController;
using NorraTia.Infrastructure.Services.TrainController.Models;

namespace NorraTia.Infrastructure.Services.TrainController.Pipeline;

/// <summary>
/// Maps raw TLV-extracted <see cref="YrrgAccessory"/> list into the two-list
/// turnout + feedback DTO shape the layout importer consumes.
/// </summary>
public static class YrrgAccessoryMapper
{
    /// <summary>
    /// Splits a flat accessory list into (turnouts, contacts), dropping anything
    /// that has no cell. Panel names are dense-indexed into
    /// <see cref="TrainControllerTurnoutConfig.SwitchboardIndex"/> /
    /// <see cref="TrainControllerFeedbackWiring.SwitchboardIndex"/> so the
    /// per-panel grouping still works. The name itself is forwarded
    /// via <c>PanelName</c>.
    /// </summary>
    public static (List<TrainControllerTurnoutConfig> Turnouts, List<TrainControllerFeedbackWiring> Contacts) Map(
        IReadOnlyList<YrrgAccessory> accessories)
    {
        // Track per-panel index incrementally so the first-seen panel wins 0, etc.
        var panelIndex = new Dictionary<string, int>();
        var turnouts = new List<TrainControllerTurnoutConfig>();
        var contacts = new List<TrainControllerFeedbackWiring>();

        foreach (var acc in accessories)
        {
            // Both contacts and turnouts need a cell; dropping these keeps both lists on-canvas
            // only.
            if (!acc.HasCell)
                continue;   // no spatial position → useless for the layout canvas

            // Accessories with no panel get -1 and do not consume a panel index.
            var switchboardIndex = acc.Panel is null ? -1 : Index(panelIndex, acc.Panel);

            if (acc.Kind == YrrgAccessoryKind.Contact)
            {
                // Contacts carry the feedback address and the input.
                contacts.Add(new TrainControllerFeedbackWiring
                {
                    SensorName        = acc.Name ?? string.Empty,
                    FeedbackAddress   = acc.Address,
                    Input             = acc.Input,
                    FeedbackMode      = acc.FeedbackMode?.ToString(),
                    GridCol           = acc.Col,
                    GridRow           = acc.Row,
                    SwitchboardIndex  = switchboardIndex,
                    PanelName         = acc.Panel,
                    DigitalSystemId   = acc.SystemIndex,
                    IsWithoutConnection = acc.IsWithoutConnection,
                    ConnectionUid       = acc.Uid != 0u ? acc.Uid : null,
                });
                // Contacts never fall through to the turnout list.
                continue;
            }

            turnouts.Add(new TrainControllerTurnoutConfig
            {
                Name                = acc.Name ?? string.Empty,
                DccAddress          = acc.Address,
                TurnoutType         = acc.Kind == YrrgAccessoryKind.Toggle
                    ? "Toggle"
                    : (acc.Hand.GetValueOrDefault() == TurnoutHand.Right ? "Right" : "Left"),
                GridCol             = acc.Col,
                GridRow             = acc.Row,
                SwitchboardIndex    = switchboardIndex,
                PanelName           = acc.Panel,
                IsWithoutConnection = acc.IsWithoutConnection,
                SwitchTimeMs        = acc.SwitchTimeMs ?? 0,
                ConnectionUid       = acc.Uid != 0u ? acc.Uid : null,
            });
        }

        return (turnouts, contacts);
    }

    /// <summary>
    /// Dense first-seen numbering: panels "B", "A", "B" map to 0, 1, 0. Keys use the default string
    /// comparer, so names that differ only in case get separate indexes.
    /// </summary>
    private static int Index(Dictionary<string, int> map, string panel)
    {
        if (!map.TryGetValue(panel, out var idx))
        {
            idx = map.Count;
            map[panel] = idx;
        }

        return idx;
    }
}
