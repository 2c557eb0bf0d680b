/*
 * Runs the long actions around the image folder and the simulator's tool list. Each one goes
 * through Run, which allows only one operation at a time and supplies the cancellation token.
 * IndexFolder replaces lot and folder and refreshes the folder label and the saved-folder list,
 * and OpenFolder adds a status message and a comparison refresh. ReadAndEditTools reads the open
 * program from the simulator, discovers its tools and saves the inventory. EditTools then merges
 * profile and saved choices, opens the picker and stores the result as the program's profile.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Win32;
using VsSimulatorDiag.Domain;
using VsSimulatorDiag.Resources;
using VsSimulatorDiag.Services;
using WpfRoutedEventArgs = System.Windows.RoutedEventArgs;

namespace VsSimulatorDiag;

public partial class MainWindow
{
    async void EnterRunMode(object sender, WpfRoutedEventArgs e)
    {
        await Run(() => ResDiagnostic.SwitchingMode, async ct =>
        {
            await SimulatorMode.EnterRunAsync(ReadSimulatorAddress(), ct);
            SetStatus(() => ResDiagnostic.RunConfirmed);
        });
    }

    /// <summary>
    /// While an operation runs, the close is refused and the operation cancelled. Run's finally
    /// block calls Close again once it sees closing, and by then operation is null, so the window
    /// actually closes.
    /// </summary>
    void OnClosing(object sender, CancelEventArgs e)
    {
        if (operation is null) return;

        e.Cancel = true;
        closing = true;
        operation.Cancel();
    }

    async void ChooseFolder(object sender, WpfRoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog { Title = ResDiagnostic.DossierSourceDesImages };
        if (dialog.ShowDialog(this) != true) return;
        await OpenFolder(dialog.FolderName);
    }

    Task OpenFolder(string location) => Run(() => ResDiagnostic.IndexationDesImages, async ct =>
    {
        await IndexFolder(location, ct);
        SetStatus(() => ResDiagnostic.Format("BatchReady", lot.Count));
        RefreshComparison();
    });

    /// <summary>
    /// Progress reports that arrive after cancellation are ignored so they cannot overwrite the
    /// stop message. The reuse count is set by a callback inside the background task and copied
    /// only after the await.
    /// </summary>
    async Task IndexFolder(string location, CancellationToken ct, bool allowEmpty = false)
    {
        SetStatus(() => ResDiagnostic.IndexationDesImages);
        var progress = new Progress<(int Files, int Photos)>(p =>
        {
            if (!ct.IsCancellationRequested)
                SetStatus(() => ResDiagnostic.Format("IndexingProgress", p.Files, p.Photos));
        });
        var reused = 0;
        lot = await Task.Run(() => ImageLot.Index(location, ct, progress, journal,
            count => reused = count, allowEmpty), ct);
        // The folder is stored as a full path with no trailing separator, so the case-insensitive
        // match in ReloadSavedLots and the containment test in TransferSelected compare like with
        // like.
        folder = Path.TrimEndingDirectorySeparator(Path.GetFullPath(location));
        reusedFingerprints = reused;
        RefreshFolderLabel();
        ReloadSavedLots();
    }

    async void DetectProgram(object sender, WpfRoutedEventArgs e)
    {
        await Run(() => ResDiagnostic.LectureDuProgrammeDeVSCreator, ct => ReadAndEditTools(null, ct));
    }

    /// <summary>
    /// Uses a cached inventory for this simulator address and program when one exists. Otherwise it
    /// reads from the simulator, as its own operation when idle, or during a live follow with the
    /// follow's token while the button is disabled. Cancellation is swallowed, and the finally
    /// block re-enables the button on every path.
    /// </summary>
    async void ReopenTools(object sender, WpfRoutedEventArgs e)
    {
        try
        {
            var program = live?.Trial.Program ?? Profile.Text.Trim();
            var inventory = journal.Inventory(ReadSimulatorAddress().ToString(), program);
            if (inventory.Count > 0) { EditTools(program, inventory); return; }
            if (operation is null)
                await Run(() => ResDiagnostic.LectureDuProgrammeDeVSCreator,
                    ct => ReadAndEditTools(program, ct));
            else if (live is not null)
            {
                followToolList.IsEnabled = false;
                await ReadAndEditTools(program, operation.Token);
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { Error(ex); }
        finally { followToolList.IsEnabled = true; }
    }

    /// <summary>
    /// A null or empty expected program accepts whatever program is open; otherwise a different
    /// open program fails before any discovery.
    /// </summary>
    async Task ReadAndEditTools(string? expected, CancellationToken ct)
    {
        var address = ReadSimulatorAddress();
        await using var client = new SimulatorClient(address);
        await client.Login(ct);
        var program = await client.ReadProgram(ct);
        if (!string.IsNullOrEmpty(expected) && expected != program)
            throw new InvalidDataException(ResDiagnostic.Format("OpenProgramToRead", expected));
        var choices = await client.DiscoverTools(ProfileTools(program), journal.ToolChoices(program), ct);
        // Reading the program a second time detects a switch on the simulator during discovery,
        // which would mix tools from two programs.
        if (await client.ReadProgram(ct) != program)
            throw new InvalidDataException(ResDiagnostic.Get("ProgramChangedWhileReading"));
        if (choices.Count == 0)
            throw new InvalidDataException(ResDiagnostic.Get("ProgramHasNoTools"));
        // Checked before saving so that a cancelled read persists nothing and opens no picker.
        ct.ThrowIfCancellationRequested();
        journal.SaveInventory(address.ToString(), program, choices);
        EditTools(program, choices);
    }

    /// <summary>
    /// Pending grid edits are committed first so the current grid content counts. For the program
    /// being edited the grid's tools are validated and used; any other program uses its saved
    /// profile, or an empty list.
    /// </summary>
    List<ToolSpec> ProfileTools(string program)
    {
        Specs.CommitEdit(System.Windows.Controls.DataGridEditingUnit.Cell, true);
        Specs.CommitEdit(System.Windows.Controls.DataGridEditingUnit.Row, true);
        return profileName == program ? ToolSpec.Validate(toolEditor)
            : profiles.GetValueOrDefault(program) ?? [];
    }

    /// <summary>
    /// Each discovered tool is restored from the profile definition and the saved choice with the
    /// same number, either of which may be missing. Cancelling the picker reports it only when no
    /// live follow is running.
    /// </summary>
    void EditTools(string program, List<ToolChoice> choices)
    {
        var named = ProfileTools(program).ToDictionary(t => t.Number);
        var saved = journal.ToolChoices(program);
        foreach (var tool in choices)
            tool.Restore(named.GetValueOrDefault(tool.Number), saved.GetValueOrDefault(tool.Number));
        var editor = new ToolPicker(program, choices, live is not null) { Owner = this };
        if (editor.ShowDialog() != true)
        {
            if (live is null) SetStatus(() => ResDiagnostic.Get("SelectionCancelled"));
            return;
        }
        var defs = ToolSpec.Validate(choices.Where(t => t.Selected).Select(t => t.Spec()));
        journal.SaveProfile(program, defs, choices);
        profiles[program] = defs;
        SetProfile(program);
        SetStatus(() => ResDiagnostic.Format("ToolsSelected", program, defs.Count, choices.Count));
        // With no trial loaded, the comparison follows the profile, so it is rebuilt to use the
        // new tool list.
        if (before is null && after is null) RefreshComparison();
    }
}
