/*
 * Copies or moves the selected images to a chosen folder. UpdateSelectionActions enables both
 * buttons only when images are selected and no operation is running. TransferSelected asks for a
 * destination, confirms a move, runs ImageLot.TransferSelection in the background through Run,
 * re-indexes the open folder when the transfer changed its contents, and lists per-file errors in
 * a separate window.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using VsSimulatorDiag.Domain;
using VsSimulatorDiag.Resources;
using VsSimulatorDiag.Services;
using WpfButton = System.Windows.Controls.Button;
using WpfMessageBox = System.Windows.MessageBox;

namespace VsSimulatorDiag;

public partial class MainWindow
{
    void UpdateSelectionActions()
    {
        var count = Images.SelectedItems.Count;
        selectionCount.Text = ResDiagnostic.Format("SelectionCount", count);
        exportSelection.IsEnabled = moveSelection.IsEnabled = count > 0 && operation is null;
    }

    async Task TransferSelected(bool move)
    {
        var rows = Images.SelectedItems.OfType<InspectionRow>().ToArray();
        if (rows.Length == 0 || operation is not null) return;
        var dialog = new OpenFolderDialog { Title = ResDiagnostic.Get(move ? "MoveDestination" : "ExportDestination") };
        if (dialog.ShowDialog(this) != true) return;
        var destination = dialog.FolderName;
        if (move && WpfMessageBox.Show(this, ResDiagnostic.Format("MoveQuestion", rows.Length, destination),
            ResDiagnostic.Get("MoveImages"), MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes)
            return;
        await Run(() => ResDiagnostic.Get(move ? "MovingImages" : "ExportingImages"), async ct =>
        {
            var report = await Task.Run(() => ImageLot.TransferSelection(rows, destination, move, journal, ct));
            // A path is inside the folder when its relative form is not rooted and does not climb
            // with "..". Example: folder C:\lot gives "sub\a.png" for C:\lot\sub\a.png (inside),
            // "..\other" for C:\other (outside), and a rooted result for D:\x (outside).
            static bool InFolder(string folder, string path)
            {
                var relative = System.IO.Path.GetRelativePath(folder, path);
                return !System.IO.Path.IsPathRooted(relative) && relative != ".." &&
                    !relative.StartsWith(".." + System.IO.Path.DirectorySeparatorChar, StringComparison.Ordinal);
            }
            // Re-indexes only when something was transferred, a folder is open, and either the
            // destination lies in that folder or a move took files out of it. Empty results are
            // allowed, so moving every image out does not fail, and no token is passed, so Stop
            // does not interrupt the re-index.
            if (report.Sources.Count > 0 && folder.Length > 0
                && (InFolder(folder, destination) || (move && report.Sources.Any(path => InFolder(folder, path)))))
                await IndexFolder(folder, CancellationToken.None, true);
            RefreshComparison();
            // A cancelled transfer reports how many of the selected images were done before it
            // stopped.
            SetStatus(() => ResDiagnostic.Format(report.Cancelled ? "TransferStopped" : "TransferComplete",
                move ? ResDiagnostic.Get("Move") : ResDiagnostic.Get("Export"),
                report.Sources.Count, rows.Length, destination));
            if (report.Errors.Count > 0)
            {
                var details = new System.Windows.Controls.TextBox
                {
                    Text = string.Join(Environment.NewLine, report.Errors),
                    IsReadOnly = true,
                    TextWrapping = TextWrapping.Wrap,
                    VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                    Margin = new(10)
                };
                new Window
                {
                    Owner = this,
                    Title = ResDiagnostic.Format("ImagesNotTransferred",
                        move ? ResDiagnostic.Get("Move") : ResDiagnostic.Get("Export"), report.Errors.Count),
                    Content = details,
                    Width = 680,
                    Height = 320,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner
                }.ShowDialog();
            }
        });
    }
}
