/*
 * A saved table-column layout for one user, organization and target page. ViewType defaults to
 * "custom", ColumnSettings maps column names to on/off flags, and ColumnOrder lists the columns'
 * sequence.
 */
using System;
using System.Collections.Generic;

namespace NorraTia.Application.DTOs;

public class UserColumnPreferenceDto
{
    public Guid Id { get; set; }
    public Guid UserId { get; set; }
    public Guid OrganizationId { get; set; }
    public string ViewName { get; set; } = string.Empty;
    public string ViewType { get; set; } = "custom";
    public string TargetPage { get; set; } = string.Empty;
    public bool IsDefault { get; set; }
    public Dictionary<string, bool> ColumnSettings { get; set; } = new();
    public List<string> ColumnOrder { get; set; } = new();
    public DateTime CreatedAt { get; set; }
    public DateTime? UpdatedAt { get; set; }
}
