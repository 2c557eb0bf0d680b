/*
 * Opens a modal window listing the raw outputs one tool recorded for the selected image in trials
 * A and B. It requires a selected image and a detail row with a non-empty number, so the overall
 * verdict row opens nothing. Values come from each passage's tool entry through RecordedFields,
 * read with that trial's own definition of the tool.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using VsSimulatorDiag.Domain;
using VsSimulatorDiag.Resources;

namespace VsSimulatorDiag;

public partial class MainWindow
{
    /// <summary>
    /// Returns silently when no image or no tool row is selected.
    /// </summary>
    void ShowToolOutputs()
    {
        if (Images.SelectedItem is not InspectionRow image ||
            Details.SelectedItem is not TagRow { Number.Length: > 0 } tool) return;
        // A missing passage, tool entry or definition gives an empty dictionary instead of
        // failing.
        Dictionary<string, string> Values(Passage? passage, TrialData? trial) => passage?
            .Tools.GetValueOrDefault(tool.Number)
            ?.RecordedFields(trial?.Tools.FirstOrDefault(t => t.Number == tool.Number))
            ?? [];
        IEnumerable<string> Fields(TrialData? trial) =>
            trial?.Tools.FirstOrDefault(t => t.Number == tool.Number)?.MeasureFields ?? [];
        // Example: a field recorded only in A appears with a dash in column B; a field defined in
        // a tool but recorded in neither trial is left out.
        var a = Values(image.Before, before);
        var b = Values(image.After, after);
        // The tool definition's fields come first; only fields recorded for this image are listed.
        var rows = Fields(after).Concat(Fields(before)).Concat(a.Keys).Concat(b.Keys).Distinct()
            .Where(key => a.ContainsKey(key) || b.ContainsKey(key))
            .Select(key => new { Field = key, A = a.GetValueOrDefault(key) ?? "—", B = b.GetValueOrDefault(key) ?? "—" })
            .ToList();

        var grid = new DataGrid
        {
            IsReadOnly = true,
            AutoGenerateColumns = false,
            CanUserAddRows = false,
            ItemsSource = rows
        };
        // The field column takes three star shares and each trial one, so the names get 60 % of
        // the width.
        foreach (var (header, path, width) in new[]
        {
            (ResDiagnostic.Get("RecordedOutput"), "Field", 3),
            (ResDiagnostic.EssaiA, "A", 1),
            (ResDiagnostic.EssaiB, "B", 1)
        })
            grid.Columns.Add(new DataGridTextColumn
            {
                Header = header,
                Binding = new Binding(path),
                Width = new DataGridLength(width, DataGridLengthUnitType.Star)
            });
        var layout = new DockPanel { Margin = new(12) };
        var title = new TextBlock
        {
            Text = image.File,
            TextWrapping = TextWrapping.Wrap,
            Margin = new(0, 0, 0, 8)
        };
        DockPanel.SetDock(title, Dock.Top);
        layout.Children.Add(title);
        var selection = new TextBlock
        {
            Text = rows.Count == 0 ? ResDiagnostic.Get("NoRecordedOutput") :
                $"A · {before?.Trial.Caption ?? "—"}     B · {after?.Trial.Caption ?? "—"}",
            TextWrapping = TextWrapping.Wrap
        };
        DockPanel.SetDock(selection, Dock.Bottom);
        layout.Children.Add(selection);
        layout.Children.Add(grid);
        var window = new Window
        {
            Owner = this,
            Title = tool.Number + " · " + tool.Criterion,
            Width = 700,
            Height = 470,
            Content = layout,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };
        // Resource references keep the window on the Page and Ink theme resources of the owner.
        window.SetResourceReference(BackgroundProperty, "Page");
        window.SetResourceReference(ForegroundProperty, "Ink");
        window.ShowDialog();
    }
}
