/*
 * Holds one file or directory entry of a workspace template tree for data binding. It raises
 * change notifications for the name and for expand, select and drop-target state, alongside event
 * arguments that pair a parent path with an existing path.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace Valrolor.UI;

public sealed class WorkspaceTemplateNode : INotifyPropertyChanged
{
    bool expanded, selected, dropTarget;

    /// <summary>
    /// Raises Name and DisplayPath on every set, even when the value is equal, because DisplayPath
    /// shows Name when Path is empty.
    /// </summary>
    public string Name { get => name; internal set { name = value; PropertyChanged?.Invoke(this, new(nameof(Name))); PropertyChanged?.Invoke(this, new(nameof(DisplayPath))); } }
    string name = "";
    public string Path { get; internal set; } = "";
    public bool IsDirectory { get; internal set; }
    public long Length { get; internal set; }
    public ObservableCollection<WorkspaceTemplateNode> Children { get; } = [];
    /// <summary>
    /// Example: Path "docs/a.txt" displays as "docs / a.txt", while an empty Path shows Name.
    /// </summary>
    public string DisplayPath => Path.Length == 0 ? Name : Path.Replace("/", " / ");
    public bool IsExpanded { get => expanded; set { if (expanded != value) { expanded = value; PropertyChanged?.Invoke(this, new(nameof(IsExpanded))); } } }
    public bool IsSelected { get => selected; set { if (selected != value) { selected = value; PropertyChanged?.Invoke(this, new(nameof(IsSelected))); } } }
    public bool IsDropTarget { get => dropTarget; internal set { if (dropTarget != value) { dropTarget = value; PropertyChanged?.Invoke(this, new(nameof(IsDropTarget))); } } }
    public event PropertyChangedEventHandler? PropertyChanged;
}

public sealed class WorkspaceTemplateFileEventArgs : EventArgs
{
    internal WorkspaceTemplateFileEventArgs(string parentPath, string existingPath) { ParentPath = parentPath; ExistingPath = existingPath; }
    public string ParentPath { get; }
    public string ExistingPath { get; }
}
