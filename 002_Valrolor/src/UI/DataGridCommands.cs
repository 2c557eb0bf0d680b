/*
 * An attached behaviour adds table commands to a WPF DataGrid: cell copy, cut and paste; row copy,
 * cut and paste; moving rows; and deleting rows. Setting IsEnabled on a grid registers shared
 * CanExecute and Execute handlers for every command, hooks right-click selection and edit refusal,
 * and supplies a context menu. Both handlers branch on the command. Row changes go to an
 * IDataGridRowEditor, deletion goes to an existing removal button, and clipboard access goes
 * through a replaceable provider. A row copy stores a snapshot, a token and the copied text in
 * static fields shared by all grids. Row paste is offered only while the clipboard still holds
 * that same token and text.
 */
namespace Valrolor.UI;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using Valrolor.Properties;

/// <summary>
/// Common cell and row commands for editable tables.
/// Standard TextBox copy/cut/paste remains handled by WPF. Pending DataGrid edits are
/// committed before a row deletion.
/// </summary>
public static class DataGridCommands {
    // Cell and row clipboards stay distinct so a bound DataGrid never pastes a
    // range into a static sequence, while row clipboards enforce a type token.
    private const string RowFormat = "Valrolor.TableRows.Token";
    /// <summary>
    /// Random token from the most recent successful row copy. It is compared with the clipboard's
    /// RowFormat entry before row paste is allowed.
    /// </summary>
    private static string? clipboardToken;
    /// <summary>
    /// Tab-separated text from the most recent row copy. It is compared with the clipboard text so
    /// that any later clipboard write disables row paste.
    /// </summary>
    private static string? clipboardText;
    /// <summary>
    /// Editor snapshot from the most recent row copy. It is null when the copying grid had no
    /// editor, which keeps row paste disabled.
    /// </summary>
    private static object? clipboardSnapshot;
    /// <summary>
    /// Loaded on the first enabled grid that has no context menu of its own, then reused for every
    /// later grid.
    /// </summary>
    private static ResourceDictionary? resources;

    /// <summary>
    /// Existing button used to define the business removal action and its
    /// context-dependent CanExecute.
    /// </summary>
    public static ButtonBase? GetRemovalButton(DependencyObject value) => (ButtonBase?)value.GetValue(RemovalButtonProperty);

    /// <summary>
    /// Existing button reused by the business deletion path.
    /// </summary>
    [Category("Comportement"), Description("Bouton existant portant le parcours métier de retrait de ligne.")]
    public static void SetRemovalButton(DependencyObject value, ButtonBase? button) => value.SetValue(RemovalButtonProperty, button);

    /// <summary>
    /// Marks a button inside a row template. FindRemovalButton picks it when the grid has no
    /// RemovalButton attached.
    /// </summary>
    public static bool GetIsRowRemovalButton(DependencyObject value) => (bool)value.GetValue(IsRowRemovalButtonProperty);

    public static void SetIsRowRemovalButton(DependencyObject value, bool enabled)
        => value.SetValue(IsRowRemovalButtonProperty, enabled);

    /// <summary>
    /// Returns null when the current item has no generated row container. That disables DeleteRows
    /// in CanExecute.
    /// </summary>
    private static ButtonBase? RemovalButton(DataGrid grid) {
        // The attached button wins; a flagged button inside the current row is the fallback.
        return GetRemovalButton(grid) ?? FindRemovalButton(grid.ItemContainerGenerator.ContainerFromItem(grid.CurrentItem) as DataGridRow);
    }

    /// <summary>
    /// Depth-first search of the visual tree, in child order. The first flagged button found wins,
    /// and the node itself counts.
    /// </summary>
    private static ButtonBase? FindRemovalButton(DependencyObject? node) {
        if (node is null) return null;
        if (node is ButtonBase button && GetIsRowRemovalButton(button)) return button;
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(node); i++) {
            var found = FindRemovalButton(VisualTreeHelper.GetChild(node, i));
            if (found is not null) return found;
        }
        return null;
    }

    // Clipboard providers keep WPF availability failures recoverable. The system
    // provider constructor stays inert.
    public static IDataGridClipboard GetClipboardProvider(DependencyObject value)
        => (IDataGridClipboard?)value.GetValue(ClipboardProviderProperty) ?? systemClipboard;

    /// <summary>Optional clipboard replacement, for instance in tests.</summary>
    public static void SetClipboardProvider(DependencyObject value, IDataGridClipboard? provider)
        => value.SetValue(ClipboardProviderProperty, provider);

    /// <summary>Routed commands and context menu on a Design tab or other simple table.</summary>
    public static bool GetIsEnabled(DependencyObject value) => (bool)value.GetValue(IsEnabledProperty);

    /// <summary>
    /// Setting true on a DataGrid installs the commands through OnEnabled, and setting false
    /// removes them. Any other element type makes OnEnabled throw.
    /// </summary>
    [Category("Comportement"), Description("Active les commandes communes de tableau."), DefaultValue(false)]
    public static void SetIsEnabled(DependencyObject value, bool enabled)
        => value.SetValue(IsEnabledProperty, enabled);

    /// <summary>
    /// Business policy for ordered deletion, line movement, copy and inserting back after the snapshot token.
    /// </summary>
    public static IDataGridRowEditor? GetRowEditor(DependencyObject value)
        => (IDataGridRowEditor?)value.GetValue(RowEditorProperty);

    /// <summary>
    /// Without an editor, row paste, row cut and all moves stay disabled. Row copy still writes
    /// text but stores a null snapshot.
    /// </summary>
    [Category("Comportement"), Description("Fournit les opérations autorisées sur les lignes du tableau.")]
    public static void SetRowEditor(DependencyObject value, IDataGridRowEditor? editor)
        => value.SetValue(RowEditorProperty, editor);

    /// <summary>
    /// The property inherits, so a value set on the grid or on any ancestor also reaches every row.
    /// </summary>
    public static bool GetIsRowReadOnly(DependencyObject value) => (bool)value.GetValue(IsRowReadOnlyProperty);

    /// <summary>
    /// Read-only row: the DataGrid stays interactive, but editing and cell
    /// paste cannot alter this row or its descendants.
    /// </summary>
    [Category("Comportement"), Description("Interdit les modifications de la ligne."), DefaultValue(false)]
    public static void SetIsRowReadOnly(DependencyObject value, bool readOnly)
        => value.SetValue(IsRowReadOnlyProperty, readOnly);

    /// <summary>
    /// Command of the additional MenuItem in the common context menu.
    /// </summary>
    public static ICommand? GetAdditionalCommand(DependencyObject value) => (ICommand?)value.GetValue(AdditionalCommandProperty);

    /// <summary>
    /// OnEnabled binds tagged menu items to this value, so a later change reaches the menu without
    /// re-enabling.
    /// </summary>
    public static void SetAdditionalCommand(DependencyObject value, ICommand? command)
        => value.SetValue(AdditionalCommandProperty, command);

    public static string? GetAdditionalCommandText(DependencyObject value) => (string?)value.GetValue(AdditionalCommandTextProperty);

    public static void SetAdditionalCommandText(DependencyObject value, string? text)
        => value.SetValue(AdditionalCommandTextProperty, text);

    /// <summary>
    /// Only Execute writes this value. It is cleared at the start of each run and set to a resource
    /// message when a paste is refused or the clipboard fails.
    /// </summary>
    public static string? GetLastError(DependencyObject value) => (string?)value.GetValue(LastErrorProperty);

    /// <summary>
    /// Teardown always runs first, so switching the flag on twice never doubles the handlers or the
    /// command bindings.
    /// </summary>
    private static void OnEnabled(DependencyObject value, DependencyPropertyChangedEventArgs args) {
        if (value is not DataGrid grid) throw new ArgumentException("DataGrid requis.", nameof(value));
        grid.PreviewMouseDown -= OnRightClick;
        grid.BeginningEdit -= OnBeginningEdit;
        // Only bindings whose routed command is owned by this class are removed. Other command
        // bindings on the grid are left alone.
        foreach (var binding in grid.CommandBindings.Cast<CommandBinding>()
            .Where(b => b.Command is RoutedCommand { OwnerType: var owner } && owner == typeof(DataGridCommands)).ToArray())
            grid.CommandBindings.Remove(binding);
        if (!(bool)args.NewValue) return;
        // In the designer, the grid keeps no handlers, commands or menu.
        if (DesignerProperties.GetIsInDesignMode(grid)) return;
        // All ten commands share one CanExecute and one Execute, which branch on the command.
        foreach (var command in new[] { CopyCells, CutCell, PasteCell, CopyRows, CutRows, PasteRows, MoveRows, MoveUp, MoveDown, DeleteRows })
            grid.CommandBindings.Add(new(command, Execute, CanExecute));
        grid.PreviewMouseDown += OnRightClick;
        grid.BeginningEdit += OnBeginningEdit;
        // Each grid gets its own context menu (x:Shared="False") from the command dictionary.
        if (grid.ContextMenu is null) {
            resources ??= new() { Source = new("/Valrolor;component/Dictionaries/TableCommands.xaml", UriKind.Relative) };
            grid.ContextMenu ??= (ContextMenu)resources["ValrolorTableContextMenu"];
        }
        // Tagged items are also searched in a menu the grid already had, so a custom menu can host
        // the additional command.
        foreach (var item in grid.ContextMenu.Items.OfType<MenuItem>().Where(item => item.Tag as string == "ValrolorAdditionalCommand")) {
            item.SetBinding(MenuItem.CommandProperty, new Binding { Source = grid, Path = new(AdditionalCommandProperty) });
            item.SetBinding(HeaderedItemsControl.HeaderProperty, new Binding { Source = grid, Path = new(AdditionalCommandTextProperty) });
        }
    }

    /// <summary>
    /// Reads the flag from the row being edited. That value may be inherited from the grid or an
    /// ancestor.
    /// </summary>
    private static void OnBeginningEdit(object? sender, DataGridBeginningEditEventArgs e) {
        // The inherited flag refuses edits of read-only rows.
        if (GetIsRowReadOnly(e.Row)) e.Cancel = true;
    }

    /// <summary>
    /// Runs on PreviewMouseDown, so the right-clicked cell becomes current before the menu and the
    /// commands read the selection.
    /// </summary>
    private static void OnRightClick(object sender, MouseButtonEventArgs args) {
        if (args.ChangedButton != MouseButton.Right) return;
        var grid = (DataGrid)sender;
        // Clicks outside a data cell, such as on headers or empty space, change nothing.
        var cell = Ancestor<DataGridCell>(args.OriginalSource as DependencyObject);
        if (cell is null) return;
        var row = Ancestor<DataGridRow>(cell);
        if (row is null) return;
        var info = new DataGridCellInfo(row.Item, cell.Column);
        // In full-row mode, an unselected row replaces the selection. If it still is not selected
        // afterwards, the menu stays closed.
        if (grid.SelectionUnit == DataGridSelectionUnit.FullRow) {
            if (!grid.SelectedItems.Contains(row.Item)) {
                if (grid.SelectionMode == DataGridSelectionMode.Single) grid.SetCurrentValue(Selector.SelectedItemProperty, row.Item);
                else { grid.SelectedItems.Clear(); row.IsSelected = true; }
            }
            if (!grid.SelectedItems.Contains(row.Item)) return;
        } else if (!grid.SelectedCells.Contains(info)) {
            grid.SelectedCells.Clear();
            grid.SelectedCells.Add(info);
        }
        grid.CurrentCell = info;
        // Only a menu tagged as the table menu is opened here, with the grid as its placement
        // target. The event is marked handled so the click is not processed further.
        if ((grid.ContextMenu as ContextMenu)?.Tag as string == "ValrolorTableMenu") {
            args.Handled = true;
            grid.ContextMenu!.PlacementTarget = grid;
            grid.ContextMenu.IsOpen = true;
        }
    }

    // Preserve the visible row order.
    private static object[] Selected(DataGrid grid) {
        // Example: SelectedItems holds C then A, and Items is A, B, C. The result is [A, C], so
        // the copied text and the moves follow the view order, not the click order.
        if (grid.SelectedItems.Count == 0) return Array.Empty<object>();
        var selected = new HashSet<object>(grid.SelectedItems.Cast<object>());
        return grid.Items.Cast<object>()
            .Where(row => row != CollectionView.NewItemPlaceholder && selected.Contains(row))
            .ToArray();
    }

    /// <summary>
    /// Move and row paste require this, because the positions they pass to the editor are read from
    /// grid.Items indexes.
    /// </summary>
    private static bool Ordered(DataGrid grid)
        => grid.Items.SortDescriptions.Count == 0 && grid.Items.GroupDescriptions.Count == 0 && grid.Items.Filter is null;

    // Number of data rows, without the new-item placeholder.
    private static int RowCount(DataGrid grid)
        => grid.Items.Count - (grid.Items.Contains(CollectionView.NewItemPlaceholder) ? 1 : 0);

    /// <summary>
    /// Decides whether CutCell and PasteCell can open the current cell for text editing.
    /// </summary>
    private static bool Editable(DataGrid grid) {
        // Avoids prematurely creating a cell editor from a keyboard-shortcut CanExecute.
        if (!grid.CurrentCell.IsValid || grid.CurrentColumn is DataGridCheckBoxColumn) return false;
        // This is the cell's displayed content, before any edit has begun.
        var cell = grid.CurrentColumn.GetCellContent(grid.CurrentItem);
        var combo = Find<ComboBox>(cell);
        // A template without an editor, that is to say a static Text block, is read-only.
        if (combo is not null && !combo.IsEditable) return false;
        // A template column with no editing template and no TextBox or DatePicker in its display
        // has nothing a paste could write to.
        if (grid.CurrentColumn is DataGridTemplateColumn template && template.CellEditingTemplate is null && Find<TextBox>(cell) is not { } && Find<DatePicker>(cell) is not { }) return false;
        var row = grid.ItemContainerGenerator.ContainerFromItem(grid.CurrentItem) as DataGridRow;
        // Disabled or read-only settings on the grid, the column or the row each block editing, as
        // does a missing row container.
        return grid.IsEnabled && !grid.IsReadOnly && grid.CurrentCell.IsValid && !grid.CurrentColumn.IsReadOnly
            && row is not null && row.IsEnabled && !GetIsRowReadOnly(row);
    }

    /// <summary>
    /// Every branch sets CanExecute and marks the event handled, so these commands never route past
    /// the grid.
    /// </summary>
    private static void CanExecute(object sender, CanExecuteRoutedEventArgs e) {
        var grid = (DataGrid)sender;
        // A grid whose IsEnabled flag is off, or which is disabled, refuses every command,
        // including a binding left over from elsewhere.
        if (!GetIsEnabled(grid) || !grid.IsEnabled) { e.CanExecute = false; e.Handled = true; return; }
        var rows = Selected(grid);
        var editor = GetRowEditor(grid);
        // In full-row mode, only the current cell is copied, so it must be valid, not the
        // placeholder, and in a visible column of this grid. In cell mode, any selection is
        // enough.
        if (e.Command == CopyCells) e.CanExecute = grid.ClipboardCopyMode != DataGridClipboardCopyMode.None && (grid.SelectionUnit == DataGridSelectionUnit.FullRow ? grid.CurrentCell.IsValid && grid.CurrentCell.Item != CollectionView.NewItemPlaceholder && grid.Items.Contains(grid.CurrentCell.Item) && grid.Columns.Contains(grid.CurrentCell.Column) && grid.CurrentCell.Column.Visibility == Visibility.Visible : grid.SelectedCells.Count > 0);
        else if (e.Command == DeleteRows) e.CanExecute = rows.Length > 0 && RemovalButton(grid) is { IsEnabled: true, IsVisible: true };
        else if (e.Command == CopyRows) e.CanExecute = rows.Length > 0;
        else if (e.Command == PasteCell || e.Command == CutCell)
            e.CanExecute = Editable(grid) && grid.SelectedItems.Count <= 1 && (grid.SelectionUnit == DataGridSelectionUnit.FullRow || grid.SelectedCells.Count <= 1);
        else if (e.Command == PasteRows) e.CanExecute = !grid.IsReadOnly && editor is not null && Ordered(grid) && SnapshotAvailable(grid) && editor.CanPaste(clipboardSnapshot);
        else if (e.Command == CutRows) e.CanExecute = !grid.IsReadOnly && editor is not null && rows.Length > 0 && editor.CanRemove(rows);
        else e.CanExecute = !grid.IsReadOnly && Ordered(grid) && rows.Length > 0 && editor is not null && editor.CanMove(rows)
            && (e.Command != MoveUp || grid.Items.IndexOf(rows[0]) > 0)
            && (e.Command != MoveDown || grid.Items.IndexOf(rows[^1]) < RowCount(grid) - 1);
        e.Handled = true;
    }

    /// <summary>
    /// The snapshot fields are static, so rows copied in one grid can be offered to another grid,
    /// whose editor decides through CanPaste.
    /// </summary>
    private static bool SnapshotAvailable(DataGrid grid) {
        var clipboard = GetClipboardProvider(grid);
        // Any clipboard write after the row copy changes the token or the text, which disables row
        // paste. A busy clipboard counts as unavailable.
        try { return clipboardSnapshot is not null && clipboard.GetData(RowFormat) as string == clipboardToken && clipboard.GetText() == clipboardText; }
        catch (ExternalException) { return false; }
    }

    private static void Execute(object sender, ExecutedRoutedEventArgs e) {
        var grid = (DataGrid)sender;
        // Direct invocations are checked against CanExecute again.
        if (e.Command is RoutedCommand routed && !routed.CanExecute(e.Parameter, grid)) return;
        // From here on, the event is handled even when a branch returns early.
        e.Handled = true;
        var rows = Selected(grid);
        var editor = GetRowEditor(grid);
        try {
            // Clearing first means a stale error never outlives a later successful command.
            grid.SetValue(LastErrorProperty, "");
            if (e.Command == CopyCells) {
                var cells = grid.SelectionUnit == DataGridSelectionUnit.FullRow ? new[] { grid.CurrentCell } : grid.SelectedCells.ToArray();
                // Columns are sorted by display position. Rows follow grid order, and a cell
                // missing from a ragged selection becomes an empty field.
                var columns = cells.Select(cell => cell.Column).Distinct().OrderBy(column => column.DisplayIndex).ToArray();
                // Example: cells (A, col2) and (B, col1) are selected. The columns are col1, col2,
                // and the lines are "\tA2" and "B1\t".
                var selected = cells.GroupBy(cell => cell.Item).ToDictionary(group => group.Key, group => group.Select(cell => cell.Column).ToHashSet());
                var records = grid.Items.Cast<object>().Where(row => row != CollectionView.NewItemPlaceholder && selected.ContainsKey(row))
                    .Select(row => string.Join("\t", columns.Select(column => selected[row].Contains(column) ? EscapeCell(CellText(column, row)) : "")));
                // The header row follows the displayed column order.
                if (grid.ClipboardCopyMode == DataGridClipboardCopyMode.IncludeHeader) records = new[] { string.Join("\t", columns.Select(column => EscapeCell(Convert.ToString(column.Header, CultureInfo.CurrentCulture) ?? ""))) }.Concat(records);
                // Cell copy writes text only. It leaves the static row snapshot alone, but the new
                // clipboard content disables row paste.
                var data = new DataObject();
                data.SetText(string.Join(Environment.NewLine, records));
                GetClipboardProvider(grid).SetData(data);
            } else if (e.Command == DeleteRows) {
                // Commit pending edits first; if validation refuses them, the deletion stops.
                if (!grid.CommitEdit(DataGridEditingUnit.Cell, true) || !grid.CommitEdit(DataGridEditingUnit.Row, true)) return;
                // Rechecked because committing the edits can change the selection or the button's
                // state. This also ensures the button used below is not null.
                if (!DeleteRows.CanExecute(null, grid)) return;
                // CommitEdit can leave no selected row while the edited row remains CurrentItem.
                if (grid.SelectedItems.Count == 0 && grid.CurrentCell.IsValid) grid.SelectedItem = grid.CurrentCell.Item;
                // The business removal button carries the actual deletion.
                var button = RemovalButton(grid)!;
                // Buttons without a command still get their Click handler.
                if (button.Command is RoutedCommand buttonCommand) {
                    // A routed command is sent to the button's CommandTarget, or to the button
                    // itself when that is null, so it routes from the button's position.
                    buttonCommand.Execute(button.CommandParameter, button.CommandTarget ?? button);
                } else if (button.Command is not null) {
                    button.Command.Execute(button.CommandParameter);
                } else {
                    button.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent, button));
                }
            } else if (e.Command == CopyRows || e.Command == CutRows) {
                // The editor captures the row snapshot before the clipboard is written.
                var text = string.Join(Environment.NewLine, rows.Select(row =>
                    string.Join("\t", grid.Columns.OrderBy(c => c.DisplayIndex).Where(c => c.Visibility == Visibility.Visible)
                        .Select(column => EscapeCell(CellText(column, row))))));
                // Captured before any clipboard write. The static fields change only after SetData
                // succeeds, so a clipboard failure leaves the previous snapshot and removes no
                // rows.
                var snapshot = editor?.Capture(rows);
                // A fresh 32-hex-digit token for each copy makes an older clipboard entry fail the
                // SnapshotAvailable check.
                var token = Guid.NewGuid().ToString("N");
                var data = new DataObject();
                // The token proves the clipboard entry belongs to the paired snapshot.
                data.SetText(text);
                data.SetData(RowFormat, token);
                GetClipboardProvider(grid).SetData(data);
                clipboardSnapshot = snapshot;
                clipboardToken = token;
                clipboardText = text;
                // Rows are removed only after the clipboard holds them. CanExecute has already
                // confirmed the editor is not null and allows the removal.
                if (e.Command == CutRows) editor!.Remove(rows);
            } else if (e.Command == CutCell || e.Command == PasteCell) {
                grid.Focus();
                // Begin the grid edit before a ComboBox swaps
                // its Presenter for the editable TextBox.
                if (!grid.BeginEdit()) return;
                // Forces the editing template to be built, so the TextBox search below finds the
                // editor and not the display element.
                grid.UpdateLayout();
                var box = Find<TextBox>(grid.CurrentColumn.GetCellContent(grid.CurrentItem));
                // Keep native business edits such as numeric spinners and DatePicker.
                if (box is null || box.IsReadOnly || !box.IsEnabled || !box.Focus()) return;
                if (e.Command == CutCell) {
                    // With no selection, cut takes the whole cell text.
                    if (box.SelectionLength == 0) box.SelectAll();
                    var data = new DataObject();
                    // Only plain text is placed on the clipboard.
                    data.SetText(box.SelectedText);
                    GetClipboardProvider(grid).SetData(data);
                    // Reached only after SetData succeeds, so a clipboard failure never erases the
                    // text.
                    box.SelectedText = "";
                } else {
                    if (box.SelectionLength == 0) box.SelectAll();
                    // An empty clipboard yields empty text. With the whole text selected, that
                    // clears the cell.
                    var text = GetClipboardProvider(grid).GetText();
                    // No silent truncation: refuse text that would exceed the column
                    // limit, or multiple lines in a single-line box.
                    if (box.MaxLength > 0 && box.Text.Length - box.SelectionLength + text.Length > box.MaxLength
                        || !box.AcceptsReturn && (text.Contains('\n') || text.Contains('\r'))) {
                        grid.SetValue(LastErrorProperty, ResTableCommands.PasteRejected);
                        return;
                    }
                    // Replacing the selection goes through the TextBox, so the normal edit commit
                    // later writes the value back to the row.
                    box.SelectedText = text;
                }
            } else if (e.Command == PasteRows) {
                // The snapshot goes below the selection, or at the top without one; a selected
                // new-item placeholder puts it after the last real row.
                editor!.Paste(clipboardSnapshot, Math.Min(RowCount(grid), Math.Max(0, grid.Items.IndexOf(grid.SelectedItem) + 1)));
            } else {
                // Positions are based on the index of the first selected row, so a block moves as
                // a unit.
                var position = grid.Items.IndexOf(rows[0]);
                if (e.Command == MoveUp) position--;
                else if (e.Command == MoveDown) position++;
                else {
                    // The dialog offers every position the moved block can take.
                    var window = new TableRowMoveWindow(RowCount(grid) - rows.Length + 1, position + 1) { Owner = Window.GetWindow(grid) };
                    // The dialog uses 1-based positions. With 6 data rows and 2 moved, it offers 6
                    // - 2 + 1 = 5 places, and index 2 is shown as 3. Cancelling leaves the rows
                    // where they are.
                    if (window.ShowDialog() != true) return;
                    position = window.Position - 1;
                }
                // Reselecting afterwards lets repeated MoveUp or MoveDown keep acting on the same
                // block.
                editor!.Move(rows, position);
                // Keep the moved rows selected.
                if (grid.SelectionMode == DataGridSelectionMode.Single) grid.SetCurrentValue(Selector.SelectedItemProperty, rows[0]);
                else { grid.SelectedItems.Clear(); foreach (var row in rows) grid.SelectedItems.Add(row); }
            }
        } catch (ExternalException) {
            // Only clipboard failures are caught and reported through LastError. Any other
            // exception propagates to the caller.
            grid.SetValue(LastErrorProperty, ResTableCommands.ClipboardUnavailable);
        }
    }

    /// <summary>
    /// Fields containing a tab, a line break or a quote are wrapped in quotes, with inner quotes
    /// doubled. Example: a"b becomes "a""b". Plain values pass through unchanged.
    /// </summary>
    private static string EscapeCell(string value)
        => value.IndexOfAny(['\t', '\r', '\n', '"']) >= 0 ? $"\"{value.Replace("\"", "\"\"")}\"" : value;

    /// <summary>
    /// Produces the display text of one cell for both cell copy and row copy, without needing the
    /// cell to be realized on screen.
    /// </summary>
    private static string CellText(DataGridColumn column, object row) {
        // Bound columns provide their clipboard content directly.
        var content = column.OnCopyingCellClipboardContent(row);
        if (content is not null) return Convert.ToString(content, CultureInfo.CurrentCulture) ?? "";
        // Columns other than template columns with no clipboard content copy as an empty field.
        if (column is not DataGridTemplateColumn templated || templated.CellTemplate is null) return "";
        if (templated.CellTemplate.LoadContent() is not FrameworkElement cell) return "";
        // Instantiate only the actual cell template and evaluate its declared conversion.
        BindingBase? binding = null;
        // Lookup priority is a ComboBox, then a TextBox, then a TextBlock. The first element of
        // that kind found in the template is used.
        var combo = Find<ComboBox>(cell);
        var box = Find<TextBox>(cell);
        var text = Find<TextBlock>(cell);
        if (combo is not null)
            binding = BindingOperations.GetBindingBase(combo, ComboBox.TextProperty) ?? BindingOperations.GetBindingBase(combo, Selector.SelectedValueProperty);
        else if (box is not null)
            binding = BindingOperations.GetBindingBase(box, TextBox.TextProperty);
        else if (text is not null)
            binding = BindingOperations.GetBindingBase(text, TextBlock.TextProperty);
        // A read-only label already contains its displayed value.
        if (binding is null) return text?.Text ?? "";
        // A probe TextBlock evaluates the binding and its converter against the row.
        var probe = new TextBlock { DataContext = row };
        // The probe reuses the template's binding, so its path and converter produce the same text
        // the cell shows.
        BindingOperations.SetBinding(probe, TextBlock.TextProperty, binding);
        // The update is forced so the text is read at once, not after a layout pass.
        probe.GetBindingExpression(TextBlock.TextProperty)?.UpdateTarget();
        return probe.Text;
    }

    /// <summary>
    /// Walks up the visual parents, starting with the element itself, and returns the nearest match
    /// or null.
    /// </summary>
    private static T? Ancestor<T>(DependencyObject? value) where T : DependencyObject {
        while (value is not null) {
            if (value is T result) return result;
            value = VisualTreeHelper.GetParent(value);
        }
        return null;
    }

    /// <summary>
    /// Depth-first, pre-order search, including the starting element. It returns the first match in
    /// child order.
    /// </summary>
    private static T? Find<T>(DependencyObject? value) where T : DependencyObject {
        if (value is T result) return result;
        if (value is null) return null;
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(value); i++) {
            if (Find<T>(VisualTreeHelper.GetChild(value, i)) is { } child) return child;
        }
        return null;
    }

    /// <summary>
    /// Each command's owner type is this class, which is how OnEnabled recognizes and removes its
    /// own bindings.
    /// </summary>
    public static RoutedUICommand DeleteRows { get; } = new("DeleteRows", "DeleteRows", typeof(DataGridCommands));

    /// <summary>
    /// When set, this button takes precedence over any flagged button inside the current row.
    /// </summary>
    public static readonly DependencyProperty RemovalButtonProperty = DependencyProperty.RegisterAttached(
        "RemovalButton", typeof(ButtonBase), typeof(DataGridCommands));

    public static readonly DependencyProperty IsRowRemovalButtonProperty = DependencyProperty.RegisterAttached(
        "IsRowRemovalButton", typeof(bool), typeof(DataGridCommands), new PropertyMetadata(false));

    /// <summary>
    /// Used whenever a grid has no ClipboardProvider attached.
    /// </summary>
    private static readonly IDataGridClipboard systemClipboard = new SystemClipboard();

    /// <summary>
    /// The text of each command equals its name. No input gestures are attached in this class.
    /// </summary>
    public static RoutedUICommand CopyCells { get; } = new("CopyCells", "CopyCells", typeof(DataGridCommands));
    public static RoutedUICommand CutCell { get; } = new("CutCell", "CutCell", typeof(DataGridCommands));
    public static RoutedUICommand PasteCell { get; } = new("PasteCell", "PasteCell", typeof(DataGridCommands));
    public static RoutedUICommand CopyRows { get; } = new("CopyRows", "CopyRows", typeof(DataGridCommands));
    public static RoutedUICommand CutRows { get; } = new("CutRows", "CutRows", typeof(DataGridCommands));
    public static RoutedUICommand PasteRows { get; } = new("PasteRows", "PasteRows", typeof(DataGridCommands));
    public static RoutedUICommand MoveRows { get; } = new("MoveRows", "MoveRows", typeof(DataGridCommands));
    public static RoutedUICommand MoveUp { get; } = new("MoveUp", "MoveUp", typeof(DataGridCommands));
    public static RoutedUICommand MoveDown { get; } = new("MoveDown", "MoveDown", typeof(DataGridCommands));
    /// <summary>
    /// Defaults to false. The callback runs only when the value actually changes, so setting false
    /// on a fresh grid does nothing.
    /// </summary>
    public static readonly DependencyProperty IsEnabledProperty = DependencyProperty.RegisterAttached(
        "IsEnabled", typeof(bool), typeof(DataGridCommands), new PropertyMetadata(false, OnEnabled));

    public static readonly DependencyProperty RowEditorProperty = DependencyProperty.RegisterAttached(
        "RowEditor", typeof(IDataGridRowEditor), typeof(DataGridCommands));

    // Inherited: a read-only row marks itself once and its cells follow.
    public static readonly DependencyProperty IsRowReadOnlyProperty = DependencyProperty.RegisterAttached(
        "IsRowReadOnly", typeof(bool), typeof(DataGridCommands),
        new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.Inherits));

    /// <summary>
    /// Bound to tagged context-menu items by OnEnabled, together with AdditionalCommandText as the
    /// item header.
    /// </summary>
    public static readonly DependencyProperty AdditionalCommandProperty = DependencyProperty.RegisterAttached(
        "AdditionalCommand", typeof(ICommand), typeof(DataGridCommands));

    public static readonly DependencyProperty AdditionalCommandTextProperty = DependencyProperty.RegisterAttached(
        "AdditionalCommandText", typeof(string), typeof(DataGridCommands), new PropertyMetadata(""));

    /// <summary>
    /// Defaults to an empty string, which Execute also writes after each successful start.
    /// </summary>
    public static readonly DependencyProperty LastErrorProperty = DependencyProperty.RegisterAttached(
        "LastError", typeof(string), typeof(DataGridCommands), new PropertyMetadata(""));

    /// <summary>
    /// Has no default value. GetClipboardProvider substitutes the system clipboard for null.
    /// </summary>
    public static readonly DependencyProperty ClipboardProviderProperty = DependencyProperty.RegisterAttached(
        "ClipboardProvider", typeof(IDataGridClipboard), typeof(DataGridCommands));

    // Default provider over the WPF clipboard; copied data stays available after the application exits.
    private sealed class SystemClipboard : IDataGridClipboard {
        /// <summary>
        /// Reading can throw ExternalException while another process holds the clipboard. Callers
        /// catch that exception.
        /// </summary>
        public string GetText() => System.Windows.Clipboard.GetText();
        public object? GetData(string format) => System.Windows.Clipboard.GetData(format);
        /// <summary>
        /// The true flag asks the system clipboard to keep a copy of the data.
        /// </summary>
        public void SetData(IDataObject data) => System.Windows.Clipboard.SetDataObject(data, true);
    }
}
