/*
 * Describes a turnout placed by its centre point and rotation, with up to four optional connection
 * ids, a DCC address and JMRI names.
 */
using System;

namespace NorraTia.Application.DTOs.Layouts;

public class LayoutTurnoutDto
{
    public Guid Id { get; set; }
    public Guid OrganizationId { get; set; }
    public Guid LayoutId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string TurnoutType { get; set; } = string.Empty;
    public decimal CenterX { get; set; }
    public decimal CenterY { get; set; }
    public decimal Rotation { get; set; }
    /// <summary>
    /// Connections A to D are each optional, so a turnout with fewer legs leaves the rest null.
    /// </summary>
    public Guid? ConnectionA_Id { get; set; }
    public Guid? ConnectionB_Id { get; set; }
    public Guid? ConnectionC_Id { get; set; }
    public Guid? ConnectionD_Id { get; set; }
    public int? DccAddress { get; set; }
    public string? DccSystem { get; set; }
    /// <summary>
    /// CurrentState is a nullable string with no default value.
    /// </summary>
    public string? CurrentState { get; set; }
    public Guid? BlockId { get; set; }
    public string? BlockName { get; set; }
    public string? JmriSystemName { get; set; }
    public string? JmriUserName { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? UpdatedAt { get; set; }
}
