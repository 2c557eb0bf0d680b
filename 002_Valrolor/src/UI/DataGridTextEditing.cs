/*
 * An attached flag on a DataGrid lets typing a printable character start editing the current cell
 * of a writable template column. The typed character goes straight into that cell's text box.
 * Enabling the flag subscribes a PreviewTextInput handler, except in design mode. The handler
 * scrolls the current cell into view, begins the edit and finds the first TextBox in the cell. It
 * selects all of that box's text and re-sends the typed text as a new composition aimed at it.
 * Only the current cell is used; row selection is left unchanged.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Valrolor.UI;

/// <summary>
/// Ajoute l'édition implicite de texte à une grille, sans changer sa sélection.
/// </summary>
public static class DataGridTextEditing
{
    public static readonly DependencyProperty IsEnabledProperty =
        DependencyProperty.RegisterAttached("IsEnabled", typeof(bool), typeof(DataGridTextEditing),
            new PropertyMetadata(false, OnIsEnabledChanged));

    [AttachedPropertyBrowsableForType(typeof(DataGrid))]
    public static bool GetIsEnabled(DataGrid grid)
    {
        ArgumentNullException.ThrowIfNull(grid);
        return (bool)grid.GetValue(IsEnabledProperty);
    }

    [System.ComponentModel.Category("Comportement")]
    [System.ComponentModel.Description("Démarre l'édition de la cellule sélectionnée dès la saisie d'un caractère.")]
    [System.ComponentModel.DefaultValue(false)]
    public static void SetIsEnabled(DataGrid grid, bool value)
    {
        ArgumentNullException.ThrowIfNull(grid);
        grid.SetValue(IsEnabledProperty, value);
    }

    private static void OnIsEnabledChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
    {
        if (sender is not DataGrid grid)
        {
            // The handler casts its sender to DataGrid, so any other target is rejected here.
            throw new ArgumentException("Cette propriété s'applique à une grille.", nameof(sender));
        }

        // Removing before adding keeps at most one subscription, and turning the flag off leaves
        // none.
        grid.PreviewTextInput -= OnPreviewTextInput;
        if ((bool)args.NewValue && !DesignerProperties.GetIsInDesignMode(grid))
        {
            grid.PreviewTextInput += OnPreviewTextInput;
        }
    }

    private static void OnPreviewTextInput(object sender, TextCompositionEventArgs args)
    {
        var grid = (DataGrid)sender;
        // Control characters such as a carriage return are rejected, so only printable input opens
        // an edit; other column kinds and read-only template columns keep the grid's default
        // behaviour.
        if (args.Handled || !grid.IsKeyboardFocusWithin || grid.IsReadOnly || !grid.IsEnabled
            || string.IsNullOrEmpty(args.Text) || HasControlCharacter(args.Text)
            || grid.CurrentColumn is not DataGridTemplateColumn { IsReadOnly: false } column
            || !grid.CurrentCell.IsValid)
        {
            return;
        }

        // Scrolling and forcing a layout pass realize the current row if it was scrolled out of
        // view, so that GetCellContent can return its element.
        grid.ScrollIntoView(grid.CurrentItem, column);
        grid.UpdateLayout();
        // The content's parent is the cell; the handler stops if the cell is already editing,
        // cannot take focus, or BeginEdit refuses the edit.
        if (column.GetCellContent(grid.CurrentItem)?.Parent is not DataGridCell cell
            || cell.IsEditing || !cell.Focus() || !grid.BeginEdit(args))
        {
            return;
        }

        // A second layout pass builds the editing template, so its TextBox exists in the visual
        // tree before the search.
        grid.UpdateLayout();
        if (FindTextBox(cell) is not { IsReadOnly: false, IsEnabled: true } input || !input.Focus())
        {
            return;
        }

        // Selecting everything makes the first character replace the old value: a cell showing
        // "12" that receives "5" ends up showing "5".
        input.SelectAll();
        // Marking the original input handled keeps the grid from processing the character; the new
        // composition delivers it to the text box instead.
        args.Handled = true;
        TextCompositionManager.StartComposition(
            new TextComposition(InputManager.Current, input, args.Text));
    }

    private static bool HasControlCharacter(string text)
    {
        return text.Any(char.IsControl);
    }

    /// <summary>
    /// A depth-first search that returns the first TextBox found, including the starting element
    /// itself, or null if there is none.
    /// </summary>
    private static TextBox? FindTextBox(DependencyObject parent)
    {
        if (parent is TextBox textBox)
        {
            return textBox;
        }

        for (var index = 0; index < VisualTreeHelper.GetChildrenCount(parent); index++)
        {
            if (FindTextBox(VisualTreeHelper.GetChild(parent, index)) is { } child)
            {
                return child;
            }
        }

        return null;
    }
}
