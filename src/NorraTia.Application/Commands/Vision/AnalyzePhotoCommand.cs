/*
 * Carries a request to run AI vision analysis on one stored photo, named by its id within an
 * organization. It is tagged with its own operation code for subscription tracking, separate from
 * the box and receipt scan code.
 */
using System;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.Common.Models;
using NorraTia.Application.Interfaces;
using NorraTia.Application.Services;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Interfaces;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Vision;

/// <summary>
/// Command to analyze a photo using AI vision
/// </summary>
public class AnalyzePhotoCommand : ICommand<AnalyzePhotoResult>, ITrackedCommand
{
    public Guid PhotoId { get; set; }
    public Guid OrganizationId { get; set; }

    /// <summary>ITrackedCommand: operation code for subscription tracking.</summary>
    public string OperationCode => "AI_PHOTO_SCAN";

    /// <summary>
    /// Both ids are required at construction; the setters still allow later changes.
    /// </summary>
    public AnalyzePhotoCommand(Guid photoId, Guid organizationId)
    {
        PhotoId = photoId;
        OrganizationId = organizationId;
    }
}
