/*
 * Names the exhibit to publish by Id alone; the organization comes from the context's current
 * tenant, not from the command.
 */
using FluentValidation;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Exhibits;
using NorraTia.Application.Interfaces;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Exhibits;

public class PublishExhibitCommand : ICommand<Common.Result<ExhibitDto>>
{
    public Guid Id { get; set; }
}
