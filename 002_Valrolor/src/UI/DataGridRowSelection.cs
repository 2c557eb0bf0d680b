/*
 * An attached boolean turns a DataGrid cell into a toggle for its row's selection. Setting it to
 * true hooks preview mouse and key handlers on the cell. A left click or a single Space press then
 * flips IsSelected on the enclosing row. Both handlers share one routine that walks up the visual
 * tree to find the row and the grid. They mark the input handled only when a toggle actually
 * happened, so the grid's own selection logic does not also act on it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;

namespace Valrolor.UI;

/// <summary>
/// Active via <c>clic</c> ou <c>espace</c> la sélection de la ligne contenant la cellule voulue.
/// </summary>
public static class DataGridRowSelection
{
    public static readonly DependencyProperty IsSelectionCellProperty =
        DependencyProperty.RegisterAttached("IsSelectionCell", typeof(bool), typeof(DataGridRowSelection),
            new PropertyMetadata(false, OnSelectionCellChanged));

    [AttachedPropertyBrowsableForType(typeof(DataGridCell))]
    [System.ComponentModel.Category("Comportement")]
    [System.ComponentModel.Description("Réserve la cellule au basculement de sélection de sa ligne.")]
    [System.ComponentModel.DefaultValue(false)]
    public static bool GetIsSelectionCell(DependencyObject cell)
    {
        return (bool)cell.GetValue(IsSelectionCellProperty);
    }

    public static void SetIsSelectionCell(DependencyObject cell, bool value)
    {
        cell.SetValue(IsSelectionCellProperty, value);
    }

    private static void OnSelectionCellChanged(DependencyObject value, DependencyPropertyChangedEventArgs args)
    {
        if (value is not DataGridCell cell)
        {
            return;
        }

        // Detaching first means setting true twice does not subscribe twice, and setting false
        // leaves no handler behind.
        cell.PreviewMouseDown -= OnMouseDown;
        cell.PreviewKeyDown -= OnKeyDown;
        if (!(bool)args.NewValue)
        {
            return;
        }

        cell.PreviewMouseDown += OnMouseDown;
        cell.PreviewKeyDown += OnKeyDown;
    }

    private static void OnMouseDown(object sender, MouseButtonEventArgs args)
    {
        // Other mouse buttons, and clicks where the toggle is refused, pass through to the grid
        // untouched.
        if (args.ChangedButton is MouseButton.Left && Toggle((DataGridCell)sender))
        {
            args.Handled = true;
        }
    }

    private static void OnKeyDown(object sender, KeyEventArgs args)
    {
        // Repeats from a held Space key are ignored, so holding the key flips the row once instead
        // of on every repeat.
        if (args.Key is Key.Space && !args.IsRepeat && Toggle((DataGridCell)sender))
        {
            args.Handled = true;
        }
    }

    private static bool Toggle(DataGridCell cell)
    {
        var row = Ancestor<DataGridRow>(cell);
        var grid = Ancestor<DataGrid>(cell);
        // The placeholder row used for adding a new item has no real item, so it is never toggled.
        if (!cell.IsEnabled || row is null || grid is null || row.Item == CollectionView.NewItemPlaceholder)
        {
            return false;
        }

        // Focus is moved to the grid explicitly, because the triggering event is then marked
        // handled.
        grid.Focus();
        row.IsSelected = !row.IsSelected;
        return true;
    }

    private static T? Ancestor<T>(DependencyObject value) where T : DependencyObject
    {
        // The search starts at the element itself and returns null when the parent chain ends
        // without a match, for example on a cell not yet in a visual tree.
        for (var current = value; current is not null; current = VisualTreeHelper.GetParent(current))
        {
            if (current is T typed)
            {
                return typed;
            }
        }

        return null;
    }
}
