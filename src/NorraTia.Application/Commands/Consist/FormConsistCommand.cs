using System.ComponentModel.DataAnnotations;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace NorraTia.Application.Commands.Consist;

/// <summary>
/// Command to form a new consist from multiple locomotives.
/// </summary>
public class FormConsistCommand : ICommand<FormConsistResult>
{
    /// <summary>
    /// Scopes the consist to a single organization.
    /// </summary>
    public Guid OrganizationId { get; set; }

    [Required, MaxLength(255)]
    public string Name { get; set; } = string.Empty;

    public string? Description { get; set; }

    /// <summary>
    /// Basic, MU, DCC (CV19), RIP
    /// </summary>
    public string ConsistType { get; set; } = "Basic";

    /// <summary>CV19 consist address for DCC consists (1-127 short, 128-10239 long)</summary>
    public int? ConsistAddress { get; set; }
    /// <summary>
    /// May be null.
    /// </summary>
    public Guid? LayoutId { get; set; }

    /// <summary>
    /// Consist members - first member becomes leader.
    /// </summary>
    public List<ConsistMemberInput> Members { get; set; } = new();
}
