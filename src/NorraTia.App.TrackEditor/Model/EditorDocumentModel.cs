using System;
using System.Collections.Generic;

namespace NorraTia.App.TrackEditor.Model;

/// <summary>
/// Hierarchical editor document: a shared <see cref="LayoutId"/> with one or
/// more <see cref="EditorPanelModel"/>s. Each panel is a <c>(Row, Col, Band,
/// Code)</c> scene; one panel always exists, additional panels are tabs.
/// </summary>
/// <param name="LayoutId">The <c>Layout</c> row the panels belong to.</param>
/// <param name="Panels">Open panels, in tab order.</param>
public sealed record EditorDocumentModel(Guid LayoutId, IReadOnlyList<EditorPanelModel> Panels);
