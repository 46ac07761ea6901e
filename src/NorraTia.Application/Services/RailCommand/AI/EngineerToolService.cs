/*
 * Holds a fixed catalog of nine tools offered to the AI engineer, each with a name the model calls
 * it by, prose guidance, and a JSON Schema string for its arguments, and hands that catalog out
 * unchanged. Nothing is built per call and no state changes. The descriptions set the call order
 * the model is told to follow: acquire_reservation before set_throttle, set_function or
 * emergency_stop on an address; query_block_state before set_turnout; query_route to plan a path,
 * then set_turnout for each step; release_reservation after a move; and handback_to_human to end
 * the session.
 */
namespace NorraTia.Application.Services.RailCommand.AI;

/// <summary>
/// Built-in tool set: locomotive control, accessory control, ownership acquire/release,
/// layout queries, and handback.
/// </summary>
public sealed class EngineerToolService : IEngineerToolService
{
    /// <summary>
    /// Built once, when the type is first initialized, from a collection expression. The raw string
    /// literals drop the indentation up to their closing quotes, so each schema stays readable
    /// JSON. The schema bounds encode DCC ranges: virtual_address 1–10239 covers short (1–127) and
    /// long (128–10239) loco addresses, speed_step 0–127, function 0–28, and accessory_address
    /// 1–2044. The defaults for idle_timeout_seconds (300) and respect_ownership (true) appear only
    /// in the description text, with no schema default keyword. Whatever consumes the calls must
    /// apply them when those arguments are missing. Renaming a tool or property changes the names
    /// in the calls that arrive.
    /// </summary>
    private static readonly IReadOnlyList<EngineerToolDefinition> Catalog =
    [
        new(
            "acquire_reservation",
            "Request exclusive control of a loco by its virtual address. Returns success with policy details, or conflict with the current owner's display name. Must be called before set_throttle, set_function, or emergency_stop on that address.",
            """
            {
              "type": "object",
              "properties": {
                "virtual_address": { "type": "integer", "minimum": 1, "maximum": 10239,
                  "description": "DCC short (1-127) or long (128-10239) loco address." },
                "policy": { "type": "string", "enum": ["cooperative", "exclusive", "sticky"],
                  "description": "cooperative=yield to humans on conflict; exclusive=fail on conflict; sticky=hold across short idle gaps." },
                "idle_timeout_seconds": { "type": "integer", "minimum": 30, "maximum": 1800,
                  "description": "Auto-release after this many idle seconds. Default 300." }
              },
              "required": ["virtual_address", "policy"]
            }
            """),

        new(
            "release_reservation",
            "Yield control of a loco. Always succeeds (no-op if not owned). Call this when you've completed a move and don't expect to act on the loco soon.",
            """
            {
              "type": "object",
              "properties": {
                "virtual_address": { "type": "integer", "minimum": 1, "maximum": 10239 }
              },
              "required": ["virtual_address"]
            }
            """),

        new(
            "set_throttle",
            "Set the speed step and direction of a reserved loco. Speed is the DCC 128-step value (0=stop, 1=emergency-stop NMRA convention is observed by the runtime, 2-127=motion). Direction switches require speed=0 first; the runtime will reject mid-motion direction flips.",
            """
            {
              "type": "object",
              "properties": {
                "virtual_address": { "type": "integer", "minimum": 1, "maximum": 10239 },
                "speed_step": { "type": "integer", "minimum": 0, "maximum": 127 },
                "direction": { "type": "string", "enum": ["forward", "reverse"] }
              },
              "required": ["virtual_address", "speed_step", "direction"]
            }
            """),

        new(
            "set_function",
            "Toggle a DCC function (F0=headlight, F1=bell, F2=horn typically; loco-specific beyond F2). Range F0-F28 covers the standard NMRA function map.",
            """
            {
              "type": "object",
              "properties": {
                "virtual_address": { "type": "integer", "minimum": 1, "maximum": 10239 },
                "function": { "type": "integer", "minimum": 0, "maximum": 28 },
                "on": { "type": "boolean" }
              },
              "required": ["virtual_address", "function", "on"]
            }
            """),

        new(
            "set_turnout",
            "Throw a turnout to normal (straight) or reverse (diverging). Address is the accessory decoder address (1-2044). Use query_block_state on adjacent blocks first to confirm the route is clear.",
            """
            {
              "type": "object",
              "properties": {
                "accessory_address": { "type": "integer", "minimum": 1, "maximum": 2044 },
                "position": { "type": "string", "enum": ["normal", "reverse"] }
              },
              "required": ["accessory_address", "position"]
            }
            """),

        new(
            "emergency_stop",
            "Slam-stop a single reserved loco. Bypasses the throttle ramp. Use only when continuing motion would cause a collision or derailment — for graceful stops, prefer set_throttle with speed_step=0.",
            """
            {
              "type": "object",
              "properties": {
                "virtual_address": { "type": "integer", "minimum": 1, "maximum": 10239 },
                "reason": { "type": "string", "maxLength": 200,
                  "description": "Free-text reason logged to the audit trail." }
              },
              "required": ["virtual_address", "reason"]
            }
            """),

        new(
            "query_block_state",
            "Read the current state of a track block: occupancy (which consist if any), signal aspect facing the block, ownership (which agent/operator holds the relevant reservation), and the timestamp of last state change.",
            """
            {
              "type": "object",
              "properties": {
                "block_id": { "type": "string",
                  "description": "Block identifier from the layout graph (e.g. \"yard-lead-3\")." }
              },
              "required": ["block_id"]
            }
            """),

        new(
            "query_route",
            "Find a path from one block to another through the current layout topology. Returns ordered block IDs and the turnout positions required, or empty if unreachable. Does NOT throw turnouts — call set_turnout for each step after evaluating safety.",
            """
            {
              "type": "object",
              "properties": {
                "from_block": { "type": "string" },
                "to_block": { "type": "string" },
                "respect_ownership": { "type": "boolean",
                  "description": "If true, refuse routes through blocks reserved by other operators. Default true." }
              },
              "required": ["from_block", "to_block"]
            }
            """),

        new(
            "handback_to_human",
            "End the autonomous session and return control to a human operator. All held reservations are released and a banner is shown in the dispatcher console with the supplied reason. Call this when you cannot make progress, when you detect an unsafe condition you cannot resolve, or when the original task has completed.",
            """
            {
              "type": "object",
              "properties": {
                "reason": { "type": "string", "maxLength": 500,
                  "description": "Why control is being handed back. Surfaced verbatim to the operator." },
                "task_complete": { "type": "boolean",
                  "description": "True if the original task succeeded; false if blocked or aborted." }
              },
              "required": ["reason", "task_complete"]
            }
            """)
    ];

    /// <summary>
    /// Returns the same static list on every call, not a copy. Each entry is a positional record
    /// with init-only string properties, so callers can read the definitions but cannot change them
    /// through this interface.
    /// </summary>
    public IReadOnlyList<EngineerToolDefinition> GetCatalog() => Catalog;
}
