namespace Valrolor.UI;

using System;
using System.Windows.Media;

/// <summary>
/// Represents a timeline entry that can be displayed as a text-only group header, a text row with a progress bar,
/// a timeline bar (Start/Finish), or a milestone.
/// A single entry can display any <c>object</c> content (typically a <c>String</c> or a <c>Border</c>).
/// Dependency links are described by <see cref="Predecessors"/>.
/// </summary>
public sealed class TimelineEntry
{
    /// <summary>
    /// Gets or sets the content displayed in the row. Can be any UIElement (usually a String or a Border).
    /// </summary>
    public object Content { get; set; }

    /// <summary>
    /// Gets or sets the start date/time of the entry.
    /// </summary>
    public DateTime? Start { get; set; }

    /// <summary>
    /// Gets or sets the finish date/time of the entry.
    /// </summary>
    public DateTime? Finish { get; set; }

    /// <summary>
    /// Gets or sets the optional progress of the entry in [0..1].
    /// </summary>
    public double Progress { get; set; }

    /// <summary>
    /// Gets or sets whether the entry is a text-only group header (no timeline bar).
    /// </summary>
    public bool IsGroup { get; set; }

    /// <summary>
    /// Gets or sets whether the entry must be highlighted as a warning on the timeline.
    /// </summary>
    public bool IsWarning { get; set; }

    /// <summary>
    /// Gets or sets the brush used to fill the timeline bar.
    /// </summary>
    public Brush BarBrush { get; set; }

    /// <summary>
    /// Gets or sets the brush used to fill the completed portion of the timeline bar (progress overlay).
    /// </summary>
    public Brush ProgressBrush { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether the entry is rendered as a milestone instead of a bar.
    /// </summary>
    public bool IsMilestone { get; set; }

    /// <summary>
    /// Gets or sets a unique identifier for the task (used for dependency links).
    /// </summary>
    public string Id { get; set; } = "";

    /// <summary>
    /// Gets or sets an optional annotation for the entry.
    /// </summary>
    public string Annotation { get; set; } = "";

    /// <summary>
    /// Gets or sets the Ids of the predecessor tasks.
    /// </summary>
    public string[] Predecessors { get; set; } = [];

    /// <summary>
    /// Gets or sets the tooltip content of this entry.
    /// Any UIElement can be supplied (String, StackPanel, Border, etc.). When null, the entry has no tooltip.
    /// </summary>
    public object ToolTip { get; set; }
}
