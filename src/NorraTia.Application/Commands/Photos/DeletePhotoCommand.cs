/*
 * Carries the id of one photo to delete and validates it; NotEmpty on a Guid rejects Guid.Empty.
 */
using FluentValidation;
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Photos;

public class DeletePhotoCommand : ICommand<bool>
{
    public Guid Id { get; set; }
}

public class DeletePhotoCommandValidator : AbstractValidator<DeletePhotoCommand>
{
    public DeletePhotoCommandValidator()
    {
        RuleFor(x => x.Id).NotEmpty().WithMessage("Photo ID is required");
    }
}
