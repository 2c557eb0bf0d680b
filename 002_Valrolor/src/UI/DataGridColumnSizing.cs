/*
 * Attached behaviour for DataGrid. When a column header gripper drag starts, the grid's visible
 * column widths are pinned to their current pixel sizes, so star and auto columns do not
 * redistribute while one column is dragged. A snapshot of the declared widths is stored on the
 * grid in a private attached property. A completed drag keeps the pixel widths and drops the
 * snapshot; a cancelled drag, an unload or disabling the behaviour restores it.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace Valrolor.UI;

/// <summary>
/// Fige en pixels les largeurs des colonnes pendant un redimensionnement manuel de la grille.
/// </summary>
public static class DataGridColumnSizing
{
    public static readonly DependencyProperty IsEnabledProperty = DependencyProperty.RegisterAttached("IsEnabled", typeof(bool), typeof(DataGridColumnSizing), new PropertyMetadata(false, OnIsEnabledChanged));
    private static readonly DependencyProperty ResizeStateProperty = DependencyProperty.RegisterAttached("ResizeState", typeof(ColumnSize[]), typeof(DataGridColumnSizing));

    [System.ComponentModel.Category("Comportement")]
    [System.ComponentModel.DefaultValue(false)]
    [System.ComponentModel.Description("Conserve les largeurs des autres colonnes pendant un redimensionnement manuel.")]
    [AttachedPropertyBrowsableForType(typeof(DataGrid))]
    public static bool GetIsEnabled(DependencyObject element) => (bool)element.GetValue(IsEnabledProperty);
    public static void SetIsEnabled(DependencyObject element, bool value) => element.SetValue(IsEnabledProperty, value);

    /// <summary>
    /// Non-DataGrid targets are ignored. Disabling restores any snapshot still pending before the
    /// handlers are removed.
    /// </summary>
    private static void OnIsEnabledChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
    {
        if (sender is not DataGrid grid)
            return;

        if ((bool)e.NewValue)
        {
            // The final true subscribes even to events already marked handled, since the header
            // grippers can handle their drag events before they reach the grid.
            grid.AddHandler(Thumb.DragStartedEvent, new DragStartedEventHandler(OnDragStarted), true);
            grid.AddHandler(Thumb.DragCompletedEvent, new DragCompletedEventHandler(OnDragCompleted), true);
            grid.Unloaded += OnUnloaded;
            return;
        }

        RestoreWidths(grid);
        grid.RemoveHandler(Thumb.DragStartedEvent, new DragStartedEventHandler(OnDragStarted));
        grid.RemoveHandler(Thumb.DragCompletedEvent, new DragCompletedEventHandler(OnDragCompleted));
        grid.Unloaded -= OnUnloaded;
    }

    private static void OnDragStarted(object sender, DragStartedEventArgs e)
    {
        // Ignores drags that cannot resize a column of this grid: the grid is disabled, resizing
        // is off, the source is not a header gripper with a column, or the header belongs to a
        // nested grid.
        DataGrid grid = (DataGrid)sender;
        if (!grid.IsEnabled || !grid.CanUserResizeColumns
            || e.OriginalSource is not Thumb gripper
            || Ancestor<DataGridColumnHeader>(gripper) is not { Column: not null } header
            || Ancestor<DataGrid>(header) != grid)
            return;

        // The right gripper resizes its own column. The left gripper resizes the nearest visible
        // column displayed before it; for example, a header at DisplayIndex 3 with visible columns
        // at 0, 1 and 2 selects index 2. Any other thumb yields null.
        DataGridColumn changedColumn = gripper.Name == "PART_RightHeaderGripper"
            ? header.Column
            : gripper.Name == "PART_LeftHeaderGripper"
                ? grid.Columns.Where(column => column.Visibility == Visibility.Visible && column.DisplayIndex < header.Column.DisplayIndex)
                      .OrderByDescending(column => column.DisplayIndex)
                      .FirstOrDefault()
                : null;
        if (changedColumn is not { CanUserResize: true, IsFrozen: false })
            return;

        // Only visible columns with a finite, positive measured width are captured, so collapsed
        // or unmeasured columns keep their declared width.
        ColumnSize[] sizes = grid.Columns.Where(column => column.Visibility == Visibility.Visible && column.ActualWidth > 0
            && !double.IsInfinity(column.ActualWidth) && !double.IsNaN(column.ActualWidth))
            .Select(column => new ColumnSize(column)).ToArray();
        grid.SetValue(ResizeStateProperty, sizes);
        // Star widths are pinned first, then every captured column is set to its measured pixels.
        // SetCurrentValue changes the effective width without replacing a binding or local value
        // on Width.
        foreach (ColumnSize size in sizes.Where(size => size.Width.IsStar))
            size.Column.SetCurrentValue(DataGridColumn.WidthProperty, new DataGridLength(size.Pixels));
        foreach (ColumnSize size in sizes)
            size.Column.SetCurrentValue(DataGridColumn.WidthProperty, new DataGridLength(size.Pixels));
    }

    private static void OnDragCompleted(object sender, DragCompletedEventArgs e)
    {
        DataGrid grid = (DataGrid)sender;
        // After a completed drag the snapshot is discarded, so former star or auto columns keep
        // fixed pixel widths.
        if (e.Canceled)
            RestoreWidths(grid);
        else
            grid.ClearValue(ResizeStateProperty);
    }

    private static void OnUnloaded(object sender, RoutedEventArgs e) => RestoreWidths((DataGrid)sender);

    /// <summary>
    /// The snapshot is cleared before widths are written back, so a repeated call does nothing.
    /// Columns removed from the grid since the snapshot are skipped.
    /// </summary>
    private static void RestoreWidths(DataGrid grid)
    {
        if (grid.GetValue(ResizeStateProperty) is not ColumnSize[] sizes)
            return;
        grid.ClearValue(ResizeStateProperty);
        foreach (ColumnSize size in sizes.Where(size => grid.Columns.Contains(size.Column)))
            size.Column.SetCurrentValue(DataGridColumn.WidthProperty, size.Width);
    }

    /// <summary>
    /// Walks the visual tree upward from the parent of child and returns the nearest T, or null at
    /// the root.
    /// </summary>
    private static T Ancestor<T>(DependencyObject child) where T : DependencyObject
    {
        for (DependencyObject parent = VisualTreeHelper.GetParent(child); parent != null; parent = VisualTreeHelper.GetParent(parent))
            if (parent is T typed)
                return typed;
        return null;
    }

    /// <summary>
    /// Records a column's declared width, which may be star or auto, together with its measured
    /// pixels at capture time.
    /// </summary>
    private sealed class ColumnSize
    {
        internal ColumnSize(DataGridColumn column) { Column = column; Width = column.Width; Pixels = column.ActualWidth; }
        internal DataGridColumn Column { get; }
        internal DataGridLength Width { get; }
        internal double Pixels { get; }
    }
}
