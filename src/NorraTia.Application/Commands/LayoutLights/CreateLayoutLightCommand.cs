/*
 * Holds the input for creating a layout light and the outcome returned for it. The result reports
 * Success, the new Id and an ErrorMessage, and these types carry data only, with no checks of
 * their own.
 */
using NorraTia.Application.Common;
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.LayoutLights;

public class CreateLayoutLightCommand : ICommand<CreateLayoutLightResult>
{
    public Guid LayoutId { get; set; }
    public Guid OrganizationId { get; set; }
    public string SystemName { get; set; } = string.Empty;
    public string? UserName { get; set; }
    public string? Comment { get; set; }
    /// <summary>
    /// LightType defaults to "Standard" when a caller leaves it unset, and SystemName defaults to
    /// an empty string rather than null.
    /// </summary>
    public string LightType { get; set; } = "Standard";
    public string? LightAddress { get; set; }
    public int? MinIntensity { get; set; }
    public int? MaxIntensity { get; set; }
    public int? TransitionTime { get; set; }
    public Guid? ControlSensorId { get; set; }
    public Guid? ControlTurnoutId { get; set; }
    public decimal? X { get; set; }
    public decimal? Y { get; set; }
}

public class CreateLayoutLightResult
{
    public bool Success { get; set; }
    public Guid Id { get; set; }
    public string? ErrorMessage { get; set; }
}
