/*
 * Data shapes for attaching external hardware panels. Panels come in two forms: a registration,
 * which has no identity, and a definition, which carries an Id and a connection flag. Input
 * bindings tie a hardware address and input type to an action on a target control, and input
 * results report how an event was handled. Output bindings and commands carry values the other
 * way, from a source control to a hardware address.
 */
using NorraTia.Domain.Entities.Operations.Npc;

namespace NorraTia.Application.Interfaces;

/// <summary>
/// Panel details supplied when adding a panel, with no Id or connection state, unlike
/// ExternalPanelDefinition.
/// </summary>
public class ExternalPanelRegistration
{
    public ExternalPanelType PanelType { get; init; }
    public string Name { get; init; } = string.Empty;
    public string? ConnectionString { get; init; }
    public int InputCount { get; init; }
    public int OutputCount { get; init; }
    public string? Description { get; init; }
}

public class ExternalPanelDefinition
{
    /// <summary>
    /// Each new instance gets a fresh Guid unless the initializer sets one.
    /// </summary>
    public Guid Id { get; init; } = Guid.NewGuid();
    public ExternalPanelType PanelType { get; init; }
    public string Name { get; init; } = string.Empty;
    public string? ConnectionString { get; init; }
    public int InputCount { get; init; }
    public int OutputCount { get; init; }
    /// <summary>
    /// The only settable member, so connection state can change after creation while the other
    /// members stay fixed.
    /// </summary>
    public bool IsConnected { get; set; }
    public string? Description { get; init; }
}

public class ExternalInputBinding
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public int HardwareAddress { get; init; }
    public HardwareInputType InputType { get; init; }
    public Guid TargetControlId { get; init; }
    public ExternalInputAction Action { get; init; }
    /// <summary>
    /// Untyped, so what it holds can differ for each Action.
    /// </summary>
    public object? ActionValue { get; init; }
    public string? Description { get; init; }
}

public class HardwareInputEvent
{
    public int HardwareAddress { get; init; }
    public HardwareInputType InputType { get; init; }
    public object? Value { get; init; }
    /// <summary>
    /// Defaults to the UTC time the object is created when no timestamp is supplied.
    /// </summary>
    public DateTime TimestampUtc { get; init; } = DateTime.UtcNow;
}

public class ExternalInputResult
{
    public bool Success { get; init; }
    public string? ErrorMessage { get; init; }
    public Guid? TargetControlId { get; init; }
    public ExternalInputAction? ActionPerformed { get; init; }

    public static ExternalInputResult Ok(Guid controlId, ExternalInputAction action)
        => new() { Success = true, TargetControlId = controlId, ActionPerformed = action };

    /// <summary>
    /// NoBinding and Fail set Success to false and leave TargetControlId and ActionPerformed null;
    /// only Ok fills them.
    /// </summary>
    public static ExternalInputResult NoBinding()
        => new() { Success = false, ErrorMessage = "No binding for this hardware address and input type" };

    public static ExternalInputResult Fail(string error)
        => new() { Success = false, ErrorMessage = error };
}

public class ExternalOutputBinding
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public int HardwareAddress { get; init; }
    public HardwareOutputType OutputType { get; init; }
    public Guid SourceControlId { get; init; }
    public ExternalOutputCondition Condition { get; init; }
    /// <summary>
    /// Two candidate values sent to the hardware, paired with the true and false outcomes of
    /// Condition.
    /// </summary>
    public object? OnTrueValue { get; init; }
    public object? OnFalseValue { get; init; }
    public string? Description { get; init; }
}

public class HardwareOutputCommand
{
    public int HardwareAddress { get; init; }
    public HardwareOutputType OutputType { get; init; }
    public object? Value { get; init; }
    public DateTime TimestampUtc { get; init; } = DateTime.UtcNow;
}
