using System.Text.Json;
using FluentValidation;
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Domain.Constants;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Rules;

/// <summary>
/// Upload a candidate rule bundle (signed JSON) and persist a preview
/// (PENDING status) for admin review.
/// </summary>
public sealed record UploadRuleImportCommand(
    Guid SystemRulebookId,
    Guid OrganizationId,
    string UploadedBy,
    string UploadedJson,
    RuleImportSourceKind SourceKind,
    Guid? WebbAuthoringSessionId) : ICommand<Result<UploadRuleImportResult>>;

/// <summary>
/// Returned after an upload. It holds the stored preview's id and the number of issues and diff
/// entries recorded for it.
/// </summary>
public sealed record UploadRuleImportResult(
    Guid PreviewId,
    int IssuesCount,
    int DiffEntriesCount);
