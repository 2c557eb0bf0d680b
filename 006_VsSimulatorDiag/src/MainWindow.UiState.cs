/*
 * Small handlers for window-wide state: switching language, the status line, going to the
 * inspection tab, opening a trial as A or B, and resuming a trial's lot. SetStatus stores the
 * message as a function, so SwitchLanguage can evaluate it again in the new language.
 */
using System;
using VsSimulatorDiag.Resources;

namespace VsSimulatorDiag;

public partial class MainWindow
{
    void ShowAbout(object sender, System.Windows.RoutedEventArgs e) =>
        new AboutWindow { Owner = this }.ShowDialog();

    /// <summary>
    /// The filter options are rebuilt with their index kept, under updating so the rebuild does not
    /// refilter; the status, folder label and comparison are then redrawn in the new language.
    /// </summary>
    void SwitchLanguage(object sender, System.Windows.RoutedEventArgs e)
    {
        UiLanguage.Current.Toggle();
        updating = true;
        try { RefreshFilterOptions(Filter.SelectedIndex); }
        finally { updating = false; }
        Status.Text = statusMessage();
        RefreshFolderLabel();
        RefreshComparison();
    }

    void SetStatus(Func<string> message)
    {
        statusMessage = message;
        Status.Text = message();
    }

    /// <summary>
    /// Needs an indexed lot and otherwise sends the user back to the source tab. The profile is
    /// committed only when no operation is running. ReloadTrials with no ids clears both A and B
    /// before the inspection tab is shown.
    /// </summary>
    void PrepareTags(object sender, System.Windows.RoutedEventArgs e)
    {
        if (lot.Count == 0)
        {
            SetStatus(() => ResDiagnostic.ChoisisDabordUnDossierSource);
            Tabs.SelectedIndex = 0;
            return;
        }
        try
        {
            if (operation is null) CommitProfile();
            ReloadTrials();
            criterionFilter = null;
            Filter.SelectedIndex = 0;
            Tabs.SelectedIndex = 1;
            RefreshComparison();
        }
        catch (Exception ex) { Error(ex); }
    }

    void OpenTrial(object sender, System.Windows.RoutedEventArgs e)
    {
        // A button tagged "A" fills the before box, any other button the after box; the box's own
        // selection handler then loads the trial.
        if (History.SelectedItem is not VsSimulatorDiag.Domain.Trial trial) return;
        (((sender as System.Windows.Controls.Button)?.Tag as string == "A") ? BeforeBox : AfterBox).SelectedItem = trial;
        Tabs.SelectedIndex = 1;
    }

    /// <summary>
    /// The folder dialog is created before Run; the existence check runs in the background with the
    /// operation's token. If the recorded folder is gone, the user picks its current location, and
    /// cancelling that only sets a status message.
    /// </summary>
    async void ResumeLot(object sender, System.Windows.RoutedEventArgs e)
    {
        if (operation is not null || History.SelectedItem is not VsSimulatorDiag.Domain.Trial trial) return;
        var dialog = new Microsoft.Win32.OpenFolderDialog { Title = ResDiagnostic.DossierActuelDesImagesDeCetEssai };
        var location = trial.Folder;
        await Run(() => ResDiagnostic.RechercheDuDossierDeLessai, async ct =>
        {
            if (!await System.Threading.Tasks.Task.Run(() => System.IO.Directory.Exists(location), ct))
            {
                if (dialog.ShowDialog(this) != true)
                {
                    SetStatus(() => ResDiagnostic.RepriseDuLotAnnulee);
                    return;
                }
                location = dialog.FolderName;
            }
            await IndexFolder(location, ct);
            SetProfile(trial.Program);
            TrialName.Text = trial.Name;
            // Affiche l'essai repris, mais n'adopte pas un essai A/B antérieur au nouveau lot.
            ReloadTrials(right: trial.Id);
            RefreshComparison();
            Tabs.SelectedIndex = 0;
            SetStatus(() => ResDiagnostic.LotPretPourUnNouvelEssai);
        });
    }
}
