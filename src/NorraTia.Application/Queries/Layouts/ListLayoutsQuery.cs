/*
 * Carries the optional filters and sort choice for listing layouts. The filter properties are
 * nullable strings and booleans, while SortDescending is a plain boolean that stays false unless
 * set.
 */
using FluentValidation;
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs;
using NorraTia.SharedKernel;
using System.Linq.Expressions;

namespace NorraTia.Application.Queries.Layouts;

/// <summary>
/// Query to list layouts with optional filtering
/// </summary>
public class ListLayoutsQuery : IQuery<List<LayoutDto>>
{
    public string? SearchTerm { get; set; }
    public string? Scale { get; set; }
    public string? Status { get; set; }
    public bool? SupportsOperations { get; set; }
    public bool? AllowVirtualOperations { get; set; }
    public string? SortBy { get; set; }
    public bool SortDescending { get; set; }
}
