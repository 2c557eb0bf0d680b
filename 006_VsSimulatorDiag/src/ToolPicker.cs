/*
 * Builds, in code, a modal dialog that lists a program's tools in a grid and edits the output
 * settings of the selected tool below it. Selecting a grid row rebinds the lower panel: it fills
 * the verdict list, rebuilds one check box per measure, and shows the tool's remaining outputs.
 * Edits are written straight onto the ToolChoice objects in the list passed in. Save only sets
 * DialogResult to true once every monitored tool has a verdict or a measure; Cancel closes without
 * that.
 */
using System.Windows;
using System.Windows.Controls;
using VsSimulatorDiag.Resources;
using VsSimulatorDiag.Services;

namespace VsSimulatorDiag;

/// <summary>
/// Lets the operator choose, per program, which tools are monitored, and
/// which verdict and measures each produces.
/// </summary>
sealed class ToolPicker : Window
{
    internal ToolPicker(string program, List<ToolChoice> tools, bool following = false)
    {
        Title = ResDiagnostic.Format("ProgramTools", program);
        // Resource references rather than fixed brushes, so the window follows any later change to
        // the "Page" and "Ink" resources.
        SetResourceReference(BackgroundProperty, "Page");
        SetResourceReference(ForegroundProperty, "Ink");
        // Wide enough that the tool names need not be clipped; resizable so that
        // a longer path can still be seen in full after maximising the window.
        Width     = 900;
        Height    = 640;
        MinWidth  = 640;
        MinHeight = 440;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var panel = new DockPanel { Margin = new Thickness(14) };
        Content = panel;

        var hint = new TextBlock
        {
            Text = following
                ? ResDiagnostic.Get("ToolSelectionActiveHint")
                : ResDiagnostic.Get("ToolSelectionHint"),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 8)
        };
        DockPanel.SetDock(hint, Dock.Top);
        panel.Children.Add(hint);

        // Save and Cancel docked to the bottom.
        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right
        };
        DockPanel.SetDock(buttons, Dock.Bottom);
        panel.Children.Add(buttons);

        // IsCancel lets Escape close the dialog without a true DialogResult; IsDefault on Save
        // makes Enter run the save check.
        var cancel = new Button { Content = ResDiagnostic.Get("Cancel"), IsCancel = true };
        var save = new Button
        {
            Content = ResDiagnostic.Get("SaveToolSelection"),
            IsDefault = true
        };
        buttons.Children.Add(cancel);
        buttons.Children.Add(save);

        // The output settings of the selected tool, above the buttons.  Its
        // DataContext follows the selected row.
        var outputs = new StackPanel { Margin = new Thickness(0, 10, 0, 8) };
        DockPanel.SetDock(outputs, Dock.Bottom);
        panel.Children.Add(outputs);

        StackPanel boxes;
        TextBlock primary;
        TextBox other;
        DataGrid grid;
        // Set while the grid switches rows, so that filling the verdict list for the new row does
        // not write a verdict back onto a row.
        bool changingRow = false;

        void UpdateOutputControls(ToolChoice row)
        {
            // A null row or an empty Score shows the no-measurement text instead of the primary
            // score.
            primary.Text = !string.IsNullOrEmpty(row?.Score)
                ? ResDiagnostic.Format("TableScore", row.Score)
                : ResDiagnostic.Get("NoMeasurementSelected");
        }

        void RefreshMeasureChoices(ToolChoice row)
        {
            boxes.Children.Clear();
            UpdateOutputControls(row);
            if (row is null) return;
            // Empty field names are skipped, so they never get a check box.
            foreach (string field in row.Scores.Where(f => f.Length > 0))
            {
                var box = new CheckBox
                {
                    Content = field,
                    IsChecked = row.Score == field || row.AdditionalScores.Contains(field)
                };
                box.SetResourceReference(ForegroundProperty, "Ink");
                // SelectMeasure may change which measure is primary, so the summary line is
                // recomputed from the row after every click.
                box.Click += (_, _) => { row.SelectMeasure(field, box.IsChecked == true); UpdateOutputControls(row); };
                boxes.Children.Add(box);
            }
        }

        // The selected tool's verdict, chosen from the outputs it offers.
        var verdictRow = new DockPanel();
        outputs.Children.Add(verdictRow);
        verdictRow.Children.Add(new TextBlock
            { Text = ResDiagnostic.SortieVerdict, Width = 160 });
        var verdictBox = new ComboBox { MaxDropDownHeight = 300 };
        verdictRow.Children.Add(verdictBox);
        verdictBox.SelectionChanged += (_, _) =>
        {
            // Writes only a string selection from a user change; row switches and a cleared
            // selection leave Verdict alone.
            if (!changingRow
                && outputs.DataContext is ToolChoice row
                && verdictBox.SelectedItem is string value)
                row.Verdict = value;
        };

        // Its measures, each on its own line; any number may be selected.
        var measureRow = new DockPanel { Margin = new Thickness(0, 4, 0, 0) };
        outputs.Children.Add(measureRow);
        measureRow.Children.Add(new TextBlock
            { Text = ResDiagnostic.Get("MeasuresToRecord"), Width = 160 });
        boxes = new StackPanel();
        measureRow.Children.Add(new ScrollViewer
        {
            Content = boxes,
            Height = 108,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        });
        primary = new TextBlock { Margin = new Thickness(160, 2, 0, 4), TextWrapping = TextWrapping.Wrap };
        outputs.Children.Add(primary);
        other = new TextBox { IsReadOnly = true, MaxHeight = 58, TextWrapping = TextWrapping.Wrap, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        outputs.Children.Add(other);
        grid = new DataGrid
        {
            ItemsSource = tools, AutoGenerateColumns = false,
            CanUserAddRows = false, CanUserDeleteRows = false, IsReadOnly = false,
            SelectionMode = DataGridSelectionMode.Single
        };
        var check = new FrameworkElementFactory(typeof(CheckBox));
        check.SetValue(HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Center);
        // Two-way with PropertyChanged, so ticking the box updates Selected at once, not only when
        // the cell loses focus.
        check.SetBinding(CheckBox.IsCheckedProperty, new System.Windows.Data.Binding("Selected")
        {
            Mode = System.Windows.Data.BindingMode.TwoWay,
            UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged
        });
        // Rows whose CanSelect is false show a disabled box and cannot be ticked.
        check.SetBinding(CheckBox.IsEnabledProperty, new System.Windows.Data.Binding("CanSelect"));
        grid.Columns.Add(new DataGridTemplateColumn
        {
            Header = ResDiagnostic.Get("MonitorTool"), Width = 65,
            CellTemplate = new DataTemplate { VisualTree = check }
        });
        // Header, bound property and width of each text column; the widths sum with the 65 of the
        // check column to 692, under the 900 window width.
        foreach ((string header, string binding, int width) in new (string, string, int)[] { (ResDiagnostic.N, "Number", 82), (ResDiagnostic.Get("VsCreatorName"), "Name", 185), ("Type", "Type", 150), (ResDiagnostic.Get("LocalDisplayName"), "Alias", 210) })
            grid.Columns.Add(new DataGridTextColumn
            {
                Header = header, Width = width,
                // Only the alias is editable.
                IsReadOnly = binding != "Alias",
                Binding = new System.Windows.Data.Binding(binding) { UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged }
            });
        grid.SelectionChanged += (_, _) =>
        {
            var row = grid.SelectedItem as ToolChoice;
            changingRow = true;
            // Order matters: the flag is raised before the verdict list and selection are
            // replaced, and lowered only after the check boxes are rebuilt.
            outputs.DataContext = row;
            verdictBox.ItemsSource = row?.Verdicts;
            verdictBox.SelectedItem = row?.Verdict;
            RefreshMeasureChoices(row);
            changingRow = false;
            // With no row, row?.Others.Count is null and null > 0 is false, so the box is emptied
            // and collapsed.
            other.Text = row?.Others.Count > 0
                ? ResDiagnostic.Get("OtherToolOutputs") + string.Join(", ", row.Others) : "";
            other.Visibility = row?.Others.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        };

        save.Click += (_, _) =>
        {
            // Commits any open cell and then its row, so a half-typed alias or pending edit
            // reaches the ToolChoice before the check below.
            grid.CommitEdit(DataGridEditingUnit.Cell, true);
            grid.CommitEdit(DataGridEditingUnit.Row, true);
            // A monitored tool needs a verdict or a primary score; for example Verdict "" with
            // Score "Time" passes, while both empty blocks saving.
            var missing = tools.FirstOrDefault(t =>
                t.Selected && t.Verdict == "" && t.Score == "");
            if (missing is not null)
            {
                // Selecting the offending row runs the grid's SelectionChanged handler, so its
                // output settings are shown while the message is displayed.
                grid.SelectedItem = missing;
                MessageBox.Show(this, ResDiagnostic.Format(
                    "ChooseToolOutput", missing.Number, missing.Name));
                return;
            }
            // Setting DialogResult on a window shown with ShowDialog closes it and returns true to
            // the caller.
            DialogResult = true;
        };
        // Added last so that, as the DockPanel's final child, the grid fills the space left
        // between the hint and the output panel.
        panel.Children.Add(grid);
        // Selecting the first row fills the output panel at once; with an empty list it stays
        // blank.
        if (tools.Count > 0) grid.SelectedIndex = 0;
    }
}
