namespace DrareTor.Studio.ViewModels;

/// <summary>One undoable step of the open project: <see cref="Undo"/> restores the state before it, <see cref="Redo"/> the state after.</summary>
internal sealed record ProjectHistoryEntry(string Description, Action Undo, Action Redo);
