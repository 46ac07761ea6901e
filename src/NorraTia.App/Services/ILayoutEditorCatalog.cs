/*
 * Loads editor data for one layout id in two shapes: a panel scene model and a document model.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using NorraTia.App.TrackEditor.Model;

namespace NorraTia.App.Services;

public interface ILayoutEditorCatalog
{
    Task<EditorSceneModel> GetPanelAsync(
        Guid layoutId,
        CancellationToken cancellationToken = default);

    Task<EditorDocumentModel> GetDocumentAsync(
        Guid layoutId,
        CancellationToken cancellationToken = default);
}
