using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Layouts;

/// <summary>
/// Command to delete a model railroad layout from the current organization.
/// </summary>
public class DeleteLayoutCommand : ICommand<DeleteLayoutResult>
{
    /// <summary>
    /// Id of the layout to soft-delete. It must belong to the caller's organization.
    /// </summary>
    public Guid Id { get; set; }
}
