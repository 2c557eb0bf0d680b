using System.Collections.Generic;
using System.Windows;

namespace Valrolor.UI;

/// <summary>
/// Clipboard access used by an editable data grid.
/// </summary>
public interface IDataGridClipboard
{
    string GetText();

    object GetData(string format);

    void SetData(IDataObject data);
}

/// <summary>
/// Copies, pastes, removes and moves rows of an editable data grid.
/// </summary>
public interface IDataGridRowEditor
{
    /// <summary>
    /// Only the object returned by Capture is meant for CanPaste and Paste, so callers should treat
    /// it as opaque.
    /// </summary>
    object Capture(IReadOnlyList<object> rows);

    bool CanPaste(object snapshot);

    void Paste(object snapshot, int index);

    bool CanRemove(IReadOnlyList<object> rows);

    void Remove(IReadOnlyList<object> rows);

    bool CanMove(IReadOnlyList<object> rows);

    void Move(IReadOnlyList<object> rows, int index);
}
