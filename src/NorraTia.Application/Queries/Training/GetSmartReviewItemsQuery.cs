/*
 * Defines the request and result shapes for a review list of questions, with MaxItems capping the
 * list size and each item carrying one correct answer, wrong answers and a strength value.
 */
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.SharedKernel;
using Microsoft.EntityFrameworkCore;

namespace NorraTia.Application.Queries.Training;

public class GetSmartReviewItemsQuery : IQuery<SmartReviewDto>
{
    public int MaxItems { get; set; } = 10;
}

public class SmartReviewDto
{
    public List<ReviewItemDto> Items { get; set; } = new();
    /// <summary>
    /// Derived from Items on each read, so it is false for an empty list.
    /// </summary>
    public bool HasItems => Items.Count > 0;
}

public class ReviewItemDto
{
    public Guid Id { get; set; }
    public string Category { get; set; } = "";
    public string Question { get; set; } = "";
    public string CorrectAnswer { get; set; } = "";
    public List<string> WrongAnswers { get; set; } = new();
    public string Explanation { get; set; } = "";
    public int Strength { get; set; }
    public Guid? ModuleId { get; set; }
    public Guid? CertificateId { get; set; }
}
