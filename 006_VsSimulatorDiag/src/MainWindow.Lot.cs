/*
 * Manages the source-folder panel and the trial history: the folder summary label, a list of
 * folders saved in the journal with a Reopen button, and deletion of several trials at once.
 * ConfigureLotHistory inserts these controls into the XAML layout once at startup, while
 * ReloadSavedLots runs again after each indexing. Deletion runs through Run, reloads the trials
 * while keeping the A and B ids, refreshes the comparison, then compacts the journal.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using VsSimulatorDiag.Domain;
using VsSimulatorDiag.Resources;
using VsSimulatorDiag.Services;
using WpfButton = System.Windows.Controls.Button;
using WpfMessageBox = System.Windows.MessageBox;
using WpfRoutedEventArgs = System.Windows.RoutedEventArgs;

namespace VsSimulatorDiag;

public partial class MainWindow
{
    /// <summary>
    /// The last figure is the number of fingerprints computed afresh. Example: 120 images with 100
    /// reused gives 20.
    /// </summary>
    void RefreshFolderLabel()
    {
        FolderLabel.Text = string.IsNullOrEmpty(folder) ? ResDiagnostic.AucunDossierSelectionne :
            ResDiagnostic.Format("BatchIndexSummary", folder, lot.Count,
                reusedFingerprints, lot.Count - reusedFingerprints);
    }

    /// <summary>
    /// The casts rely on FolderLabel sitting in a Border inside a StackPanel, and on ImportButton
    /// sitting in a WrapPanel; any other layout throws at startup.
    /// </summary>
    void ConfigureLotHistory()
    {
        var source = (StackPanel)((Border)FolderLabel.Parent).Parent;
        var history = new DockPanel();
        var reopen = UiLanguage.Bind(new WpfButton { IsEnabled = false }, ContentProperty, "Reopen");
        DockPanel.SetDock(reopen, Dock.Right);
        history.Children.Add(reopen);
        history.Children.Add(savedLots);
        source.Children.Insert(3, UiLanguage.Bind(new TextBlock { Margin = new(0, 5, 0, 2) },
            TextBlock.TextProperty, "SavedBatches"));
        source.Children.Insert(4, history);
        // Reopen is enabled only while a folder string is selected, and the tooltip repeats the
        // full path.
        savedLots.SelectionChanged += (_, _) =>
        {
            reopen.IsEnabled = savedLots.SelectedItem is string;
            savedLots.ToolTip = savedLots.SelectedItem;
        };
        reopen.Click += async (_, _) =>
        {
            if (savedLots.SelectedItem is string location)
                await OpenFolder(location);
        };
        ReloadSavedLots();

        History.SelectionMode = DataGridSelectionMode.Extended;
        // Deletion is enabled only when trials are selected and no operation is running; Run
        // disables and restores it too.
        History.SelectionChanged += (_, _) => deleteTrials.IsEnabled = operation is null &&
            History.SelectedItems.Count > 0;
        UiLanguage.Bind(deleteTrials, ContentProperty, "DeleteTrials");
        UiLanguage.Bind(deleteTrials, ToolTipProperty, "DeleteTrialsHint");
        deleteTrials.Click += DeleteSelectedTrials;
        ((WrapPanel)ImportButton.Parent).Children.Add(deleteTrials);
    }

    /// <summary>
    /// Selects the current folder, compared without case, otherwise the first saved folder.
    /// </summary>
    void ReloadSavedLots()
    {
        var lots = journal.SavedFolders();
        savedLots.ItemsSource = lots;
        savedLots.SelectedItem = lots.FirstOrDefault(path =>
            string.Equals(path, folder, StringComparison.OrdinalIgnoreCase)) ?? lots.FirstOrDefault();
    }

    /// <summary>
    /// Confirms with at most six trials listed. Example: nine selected gives six lines plus a "3
    /// more" line. The dialog defaults to No.
    /// </summary>
    async void DeleteSelectedTrials(object sender, WpfRoutedEventArgs e)
    {
        var selected = History.SelectedItems.OfType<Trial>().ToArray();
        if (operation is not null || selected.Length == 0) return;
        var names = string.Join("\n",
            selected.Take(6).Select(t => $"N°{t.Id} · {t.Name} · {t.Date}"));
        if (selected.Length > 6) names += "\n" +
            ResDiagnostic.Format("MoreTrials", selected.Length - 6);
        var message = ResDiagnostic.Format("DeleteTrialsQuestion", selected.Length, names);
        if (WpfMessageBox.Show(this, message, ResDiagnostic.Get("DeleteTrialsTitle"),
            MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
            return;
        await Run(() => ResDiagnostic.Get("DeletingTrials"), async ct =>
        {
            await Task.Run(() => journal.DeleteTrials(selected, ct), ct);
            // The ids of A and B are passed back, so a deleted trial is no longer found and its
            // box is left empty.
            ReloadTrials(before?.Trial.Id, after?.Trial.Id);
            RefreshComparison();
            // Une compaction impossible ne doit pas empêcher la barre d'état de revenir.
            try
            {
                // Only SQLite errors from compaction are caught here; a failed deletion still
                // reaches Run's error handler.
                await Task.Run(journal.Compact);
                SetStatus(() => ResDiagnostic.Format("TrialsDeleted", selected.Length));
            }
            catch (Microsoft.Data.Sqlite.SqliteException ex)
            {
                SetStatus(() => ResDiagnostic.Format("JournalCompactionFailed", ex.Message));
            }
        });
    }
}
