using System.Text.Json;
using NorraTia.Application.DTOs.TrainController;
using NorraTia.Infrastructure.Services.TrainController.Models;

namespace NorraTia.Infrastructure.Services.TrainController.Extractors;

/// <summary>
/// Extracts railroad variable and macro definitions from MFC TLV blocks.
/// Handles <c>CRailroadVariable</c> and <c>CRailroadMacro</c> objects.
/// <para>
/// Tag mapping (empirically derived from RT_XMAS pack):
/// </para>
/// <list type="table">
///   <listheader><term>Tag</term><description>Content</description></listheader>
///   <item><term>0x20 (32)</term><description>Variable type switch</description></item>
///   <item><term>0x22 (34)</term><description>Default value</description></item>
///   <item><term>0x2A (42)</term><description>Group name</description></item>
///   <item><term>0x24 (36)</term><description>Trigger type (macros only)</description></item>
///   <item><term>0x30 (48)</term><description>MacroStep target element ID (repeating)</description></item>
///   <item><term>0x31 (49)</term><description>MacroStep desired state (repeating)</description></item>
///   <item><term>0x32 (50)</term><description>MacroStep delay (repeating)</description></item>
///   <item><term>0x33 (51)</term><description>MacroStep comment (repeating, optional)</description></item>
///   <item><term>0x34 (52)</term><description>Condition tree operator (And/Or)</description></item>
///   <item><term>0x35 (53)</term><description>Condition tree element ID (repeating)</description></item>
///   <item><term>0x36 (54)</term><description>Condition tree element required state (repeating)</description></item>
/// </list>
/// </summary>
public class VariableExtractor
{
    private static readonly HashSet<string> TargetClassNames = new(StringComparer.Ordinal)
    {
        "CRailroadVariable",
        "CRailroadMacro"
    };

    /// <summary>Tag byte for PropSwitchboardVarType.</summary>
    private const byte TagVariableType = 0x20;

    /// <summary>Tag byte for PropSwitchboardVarValueAttr.</summary>
    private const byte TagDefaultValue = 0x22;

    /// <summary>Tag byte for PropSwitchboardVarGroup.</summary>
    private const byte TagGroupName = 0x2A;

    /// <summary>Tag byte for PropSwitchboardMacroTriggerType.</summary>
    private const byte TagTriggerType = 0x24;

    /// <summary>Tag byte for PropSwitchboardMacroStepTargetElement.</summary>
    private const byte TagMacroStepTarget = 0x30;

    /// <summary>Tag byte for PropSwitchboardMacroStepState.</summary>
    private const byte TagMacroStepState = 0x31;

    /// <summary>Tag byte for PropSwitchboardMacroStepDelay.</summary>
    private const byte TagMacroStepDelay = 0x32;

    /// <summary>Tag byte for PropSwitchboardMacroStepComment.</summary>
    private const byte TagMacroStepComment = 0x33;

    /// <summary>Tag byte for PropSwitchboardMacroCondTreeOp.</summary>
    private const byte TagConditionType = 0x34;

    /// <summary>Tag byte for PropSwitchboardMacroCondElement.</summary>
    private const byte TagConditionElement = 0x35;

    /// <summary>Tag byte for PropSwitchboardMacroCondReqState.</summary>
    private const byte TagConditionState = 0x36;

    /// <summary>
    /// Maps type ID integers from tag 0x20 to human-readable type strings.
    /// </summary>
    private static readonly Dictionary<int, string> VariableTypeMap = new Dictionary<int, string>
    {
        [0] = "Number",
        [1] = "Text",
        [2] = "Time",
        [3] = "Object"
    };

    /// <summary>
    /// Maps trigger type IDs to human-readable trigger strings.
    /// </summary>
    private static readonly Dictionary<int, string> TriggerTypeMap = new Dictionary<int, string>
    {
        [0] = "Manual",
        [1] = "Timer",
        [2] = "Feedback",
        [3] = "Schedule"
    };

    public VariableExtractor() { }

    public List<TrainControllerVariable> Extract(MfcParseContext context)
    {
        var results = new List<TrainControllerVariable>();

        // Blocks with a null or empty decoded name are dropped entirely, unlike turntables, which
        // keep them with an empty name.
        var relevantBlocks = context.Blocks
            .Where(b => b.NearestClass != null
                && TargetClassNames.Contains(b.NearestClass.ClassName)
                && !string.IsNullOrEmpty(b.DecodedName))
            .ToList();

        foreach (var block in relevantBlocks)
        {
            var className = block.NearestClass!.ClassName;
            // Class names are matched exactly; only CRailroadMacro gets trigger, step and
            // condition parsing.
            var isMacro = className == "CRailroadMacro";

            var dto = new TrainControllerVariable
            {
                Name = block.DecodedName!,
                IsMacro = isMacro,
                ObjectClass = className,
                TrainControllerUniqueId = block.GuidValue
            };

            // Variable type from tag 0x20
            ExtractVariableType(block, dto);

            // Default value from tag 0x22
            ExtractDefaultValue(block, dto);

            // Group name from tag 0x2A
            ExtractGroupName(block, dto);

            // Macro-specific: trigger type from tag 0x24
            if (isMacro)
            {
                ExtractTriggerType(block, dto);
                ExtractMacroSteps(block, dto);
                ExtractConditionTree(block, dto);
            }

            results.Add(dto);
        }

        return results;
    }

    private static void ExtractVariableType(TlvBlock block, TrainControllerVariable variable)
    {
        var typeTag = block.Tags.FirstOrDefault(t => t.Type == TagVariableType);
        // Only the first 0x20 tag counts; ids outside 0 to 3 leave the type unset rather than
        // defaulting.
        if (typeTag?.DecodedInt16LE is { } typeId)
        {
            if (VariableTypeMap.TryGetValue(typeId, out var typeStr))
            {
                variable.VariableType = typeStr;
            }
        }
    }

    private static void ExtractDefaultValue(TlvBlock block, TrainControllerVariable variable)
    {
        var defaultTag = block.Tags.FirstOrDefault(t => t.Type == TagDefaultValue);
        if (defaultTag != null)
        {
            // Order matters: a tag that decodes both as text and as a number is stored as text.
            if (defaultTag.DecodedString != null)
            {
                variable.DefaultValue = defaultTag.DecodedString;
            }
            else if (defaultTag.DecodedInt16LE.HasValue)
            {
                variable.DefaultValue = defaultTag.DecodedInt16LE.Value.ToString();
            }
            else if (defaultTag.DecodedFloat64.HasValue)
            {
                // "G" uses the current culture, so the decimal separator can differ between
                // machines.
                variable.DefaultValue = defaultTag.DecodedFloat64.Value.ToString("G");
            }
        }
    }

    private static void ExtractGroupName(TlvBlock block, TrainControllerVariable variable)
    {
        var groupTag = block.Tags.FirstOrDefault(t => t.Type == TagGroupName);
        var groupName = groupTag?.DecodedString;
        // The null check is covered by IsNullOrEmpty; both null and empty leave the group unset.
        if (groupName != null && !string.IsNullOrEmpty(groupName))
        {
            variable.GroupName = groupName;
        }
    }

    private static void ExtractTriggerType(TlvBlock block, TrainControllerVariable variable)
    {
        var triggerTag = block.Tags.FirstOrDefault(t => t.Type == TagTriggerType);
        // Unknown trigger ids leave the trigger unset rather than defaulting to Manual.
        if (triggerTag?.DecodedInt16LE is { } triggerId)
        {
            if (TriggerTypeMap.TryGetValue(triggerId, out var triggerStr))
            {
                variable.TriggerType = triggerStr;
            }
        }
    }

    private static void ExtractMacroSteps(TlvBlock block, TrainControllerVariable variable)
    {
        // Collect all macro step tags — they repeat in chain order
        var targetTags = block.Tags.Where(t => t.Type == TagMacroStepTarget).ToList();
        if (targetTags.Count == 0)
        {
            return;
        }

        var stateTags = block.Tags.Where(t => t.Type == TagMacroStepState).ToList();
        var delayTags = block.Tags.Where(t => t.Type == TagMacroStepDelay).ToList();
        var commentTags = block.Tags.Where(t => t.Type == TagMacroStepComment).ToList();

        var steps = new List<MacroStepDto>();
        // The step count follows the target tags alone; missing state or delay tags give 0 and
        // missing comments give null for that index.
        for (var i = 0; i < targetTags.Count; i++)
        {
            var step = new MacroStepDto
            {
                StepIndex = i,
                TargetElementId = targetTags[i].DecodedString,
                DesiredState = i < stateTags.Count ? stateTags[i].DecodedInt16LE ?? 0 : 0,
                DelayMs = i < delayTags.Count ? delayTags[i].DecodedInt16LE ?? 0 : 0,
                Comment = i < commentTags.Count ? commentTags[i].DecodedString : null
            };
            steps.Add(step);
        }

        variable.MacroStepsJson = JsonSerializer.Serialize(steps);
    }

    private static void ExtractConditionTree(TlvBlock block, TrainControllerVariable variable)
    {
        // Condition tree uses tags 0x34 (type), 0x35 (element), 0x36 (required state)
        var condTypeTags = block.Tags.Where(t => t.Type == TagConditionType).ToList();
        // Without an operator tag no tree is written, even when element tags exist.
        if (condTypeTags.Count == 0)
        {
            return;
        }

        var condElementTags = block.Tags.Where(t => t.Type == TagConditionElement).ToList();
        var condStateTags = block.Tags.Where(t => t.Type == TagConditionState).ToList();

        // First condition type tag defines the operator (And/Or) — applies to the tree root
        var rootType = condTypeTags[0].DecodedString ?? "AND";

        // Collect the leaves: each 0x35 element ID maps to 0x36 required state
        var children = new List<ConditionTreeDto>();
        // Element and state tags pair by index; a missing state leaves RequiredState null instead
        // of 0, unlike macro steps.
        for (var i = 0; i < condElementTags.Count; i++)
        {
            children.Add(new ConditionTreeDto
            {
                Type = "Leaf",
                ElementId = condElementTags[i].DecodedString,
                RequiredState = i < condStateTags.Count ? condStateTags[i].DecodedInt16LE : null
            });
        }

        // Root holds the operator and the leaf children (null when there are none)
        var rootNode = new ConditionTreeDto
        {
            Type = rootType,
            Children = children.Count > 0 ? children : null
        };

        // Serialize the root node
        variable.ConditionTreeJson = JsonSerializer.Serialize(rootNode);
    }
}
