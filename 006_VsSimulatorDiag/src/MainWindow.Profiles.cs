/*
 * Keeps the tool editor grid in step with a named profile. SetProfile loads a profile's tools into
 * toolEditor as copies, so grid edits leave the stored lists untouched until CommitProfile
 * validates and saves them. Choosing a name in the combo or typing one and leaving the box
 * switches the grid, and the comparison is refreshed only when no trial is loaded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using VsSimulatorDiag.Domain;
using VsSimulatorDiag.Resources;
using VsSimulatorDiag.Services;
using WpfButton = System.Windows.Controls.Button;
using WpfCheckBox = System.Windows.Controls.CheckBox;
using WpfMessageBox = System.Windows.MessageBox;
using WpfRoutedEventArgs = System.Windows.RoutedEventArgs;

namespace VsSimulatorDiag;

public partial class MainWindow
{
    /// <summary>
    /// updating keeps ChangeProfile from reacting to the rebinding of the combo. Each tool,
    /// including its AdditionalScores list, is copied into the grid. An unknown name leaves the
    /// grid empty.
    /// </summary>
    void SetProfile(string name)
    {
        updating = true;
        try
        {
            profileName = name;
            Profile.ItemsSource = profiles.Keys.Order().ToList();
            Profile.Text = name;
            toolEditor.Clear();
            if (profiles.TryGetValue(name, out var tools))
                foreach (var t in tools)
                {
                    toolEditor.Add(new ToolSpec
                    {
                        Number = t.Number,
                        Criterion = t.Criterion,
                        VerdictField = t.VerdictField,
                        ScoreField = t.ScoreField,
                        AdditionalScores = t.AdditionalScores?.ToList()
                    });
                }
        }
        finally { updating = false; }
    }

    /// <summary>
    /// Commits the cell, then the row, so text still being typed is kept. An empty name throws, and
    /// the validated list is returned to the caller, which StartFollow uses as the tool
    /// definitions.
    /// </summary>
    List<ToolSpec> CommitProfile()
    {
        Specs.CommitEdit(DataGridEditingUnit.Cell, true);
        Specs.CommitEdit(DataGridEditingUnit.Row, true);
        var name = Profile.Text.Trim();
        if (name.Length == 0) throw new InvalidDataException(ResDiagnostic.IndiqueLeNumeroEtLeNomDuProgramme);
        var tools = ToolSpec.Validate(toolEditor);
        journal.SaveProfile(name, tools);
        profiles[name] = tools;
        SetProfile(name);
        return tools;
    }

    void ChangeProfile(object sender, SelectionChangedEventArgs e)
    {
        if (!ready || updating || Profile.SelectedItem is not string name || name == profileName) return;
        SetProfile(name);
        if (before is null && after is null) RefreshComparison();
    }

    /// <summary>
    /// Acts only once focus has left the whole combo, its text box included. A name not yet saved
    /// opens an empty grid.
    /// </summary>
    void ProfileLostFocus(object sender, System.Windows.Input.KeyboardFocusChangedEventArgs e)
    {
        if (!ready || updating || Profile.IsKeyboardFocusWithin) return;
        var name = Profile.Text.Trim();
        if (name == profileName) return;
        SetProfile(name);
        if (before is null && after is null) RefreshComparison();
    }

    void SaveProfile(object sender, WpfRoutedEventArgs e)
    {
        try
        {
            CommitProfile();
            RefreshComparison();
            SetStatus(() => ResDiagnostic.ProfilEnregistre + profileName);
        }
        catch (Exception ex) { Error(ex); }
    }

    /// <summary>
    /// The current row is committed first so the new row does not discard its edits; the new tool
    /// is then put straight into edit mode on its first column.
    /// </summary>
    void AddTool(object sender, WpfRoutedEventArgs e)
    {
        Specs.CommitEdit(DataGridEditingUnit.Row, true);
        var tool = new ToolSpec();
        toolEditor.Add(tool);
        Specs.SelectedItem = tool;
        Specs.ScrollIntoView(tool);
        Specs.CurrentCell = new(tool, Specs.Columns[0]);
        Specs.Focus();
        Specs.BeginEdit();
    }

    void RemoveTool(object sender, WpfRoutedEventArgs e)
    {
        if (Specs.SelectedItem is ToolSpec tool) toolEditor.Remove(tool);
    }

    /// <summary>
    /// Shows the innermost exception's message in the status line.
    /// </summary>
    void Error(Exception ex) => SetStatus(() => ResDiagnostic.Erreur + ex.GetBaseException().Message);
}
