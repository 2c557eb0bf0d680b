/*
 * Rebuilds the A/B comparison between the before and after trials and drives the inspection tab
 * from it. RefreshComparison recomputes the comparison and rebinds the tool list, statistics and
 * coverage line, then hands over to FilterImages, which narrows the rows and restores the
 * selection, and that in turn calls ShowImage to fill the detail grid and load the photo. The
 * selection handlers return early while ready is false or updating is true, so rebinding done
 * inside this chain does not start it again. SetTag writes reference verdicts for the selected
 * images, ShowGaps jumps from a statistic to its divergent images, and Export writes the
 * comparison to CSV on a background task.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Valrolor.UI;
using Microsoft.Win32;
using VsSimulatorDiag.Domain;
using VsSimulatorDiag.Resources;
using VsSimulatorDiag.Services;
using WpfButton = System.Windows.Controls.Button;
using WpfCheckBox = System.Windows.Controls.CheckBox;
using WpfGrid = System.Windows.Controls.Grid;
using WpfMessageBox = System.Windows.MessageBox;
using WpfRoutedEventArgs = System.Windows.RoutedEventArgs;

namespace VsSimulatorDiag;

public partial class MainWindow
{
    /// <summary>
    /// Rebuilds everything that depends on the trials, tags, profile or the image-reference
    /// checkbox. The image and detail selections are captured first because replacing the
    /// ItemsSource values further down drops them.
    /// </summary>
    void RefreshComparison()
    {
        var selected = Images.SelectedItem as InspectionRow;
        var selectedNumber = (Details.SelectedItem as TagRow)?.Number;
        // The tag program comes from the after trial, then the before trial, then the profile
        // being edited. With no trial loaded, tags and the profile therefore follow the tool
        // editor.
        tagProgram = after?.Trial.Program ?? before?.Trial.Program ?? profileName;
        tags = journal.Tags(tagProgram);
        comparison = new(lot, folder, before, after,
            profiles.GetValueOrDefault(tagProgram) ?? [],
            tags, selectedTool, journal.ImageLabels(), useImageReference.IsChecked == true,
            journal.MovedPhotos());
        // Reset in the finally block so that an exception while rebinding cannot leave every
        // selection handler silenced.
        updating = true;  // Pour éviter les re-appels
        try
        {
            RefreshLabelFilter();
            ToolBox.ItemsSource = comparison.Tools;
            // Keeps the tool the user chose if it still exists, otherwise the first tool with a
            // score field, otherwise the first tool. Example: the chosen tool 5 is gone, tool 1
            // has no score field and tool 2 has one, so tool 2 is shown.
            var fallback = comparison.Tools.FirstOrDefault(t => t.Number == selectedTool)
                ?? comparison.Tools.FirstOrDefault(t => t.ScoreField.Length > 0)
                ?? comparison.Tools.FirstOrDefault();
            ToolBox.SelectedItem = fallback;
            // Re-syncs selectedTool with what the box shows, so ShowImage looks up scores for the
            // tool that is actually displayed.
            selectedTool = fallback?.Number;
            Stats.ItemsSource = comparison.Stats;
            // Passages with no Path were not matched to any image of the lot, so they are listed
            // on their own.
            Unknown.ItemsSource = after?.Results.Where(p => p.Path is null).ToList();
            SummaryNames.Text = $"A · {before?.Trial.Caption ?? "—"}     /     B · {after?.Trial.Caption ?? "—"}";
            // Counts the rows present in both trials, the unmatched passages of B and the total of
            // missed triggers in B.
            Coverage.Text = ResDiagnostic.Format("CoverageSummary", Traffic(before), Traffic(after),
                comparison.Rows.Count(r => r.Before is not null && r.After is not null),
                after?.Results.Count(p => p.Path is null) ?? 0,
                after?.Results.Sum(p => p.Missed) ?? 0L);
        }
        finally { updating = false; }
        // Runs after the flag is cleared and passes the captured image and criterion, so the
        // filtered list and the detail grid come back to the same place.
        FilterImages(selected?.Source, selectedNumber);
    }

    /// <summary>
    /// Does nothing until a comparison exists. The filter index follows the order built in
    /// RefreshFilterOptions: 1 any gap, 2 false accept, 3 false reject, 4 missing from A or B, 5
    /// score delta at least Minimum, anything else shows all rows.
    /// </summary>
    void FilterImages(SourceImage? retain = null, string? number = null)
    {
        if (comparison is null) return;
        // An unparsable Minimum leaves minimum at 0, so filter 5 then keeps every row that has a
        // delta at all. Example: "abc" gives 0, and a delta of -0.2 is kept because |−0.2| ≥ 0.
        double.TryParse(Minimum.Text, out var minimum);
        // A tag filter at index 0 means all tags. A null criterionFilter applies no criterion, an
        // empty one keeps rows whose overall verdict diverges, and any other value keeps rows
        // where that tool's comparison diverges.
        var visible = comparison.Rows
            .Where(r => Filter.SelectedIndex switch
            {
                1 => r.HasGap,
                2 => r.Comparison == Judge.FalseAccept,
                3 => r.Comparison == Judge.FalseReject,
                4 => r.Before is null || r.After is null,
                5 => r.Delta is { } delta && Math.Abs(delta) >= minimum,
                _ => true
            }).Where(r => labelFilter.SelectedIndex <= 0 || r.Labels.Contains(
                labelFilter.SelectedItem as string ?? "", StringComparer.OrdinalIgnoreCase))
            .Where(r => criterionFilter is null
                ? true
                : criterionFilter.Length == 0
                    ? Judge.Gap(r.Comparison)
                    : r.Tools.Any(t => t.Number == criterionFilter && Judge.Gap(t.Comparison)))
            .ToList();
        // Without an explicit image to keep, the one currently selected is kept.
        retain ??= (Images.SelectedItem as InspectionRow)?.Source;
        // Supprimer le filtre ne doit pas casser la sélection pour autant, 
        // donc on la retient et on la reselectionne selon les besoins.
        var selectedKeys = Images.SelectedItems.OfType<InspectionRow>().Select(r => r.TagKey).ToHashSet();
        // Keeps the selection handlers quiet while the ItemsSource and the selection are rewritten
        // below.
        updating = true;
        Images.ItemsSource = visible; // Affiche les résultats
        displayedCount.Text = ResDiagnostic.Format("DisplayedImages", visible.Count, comparison.Rows.Count);
        var selectedVisible = visible.Where(r => selectedKeys.Contains(r.TagKey)).ToList();
        // The retained image wins if it is still selected and visible, then any still-visible
        // selected row. The first visible row is taken only when nothing was selected before, so a
        // selection hidden entirely by the filter leaves no row selected.
        Images.SelectedItem = selectedVisible.FirstOrDefault(r => r.Source == retain) // Prend la référence
            ?? selectedVisible.FirstOrDefault()
            ?? (selectedKeys.Count == 0 ? visible.FirstOrDefault() : null);
        // Adding rows to SelectedItems restores a multiple selection around the primary item.
        foreach (var row in selectedVisible) // Et les autres si sélections multiples
            if (row != Images.SelectedItem) Images.SelectedItems.Add(row);
        updating = false;
        // Shows the detail once after all rebinding, with number keeping the previously selected
        // criterion.
        ShowImage(number);
    }

    /// <summary>
    /// Clears the detail selection so that ShowImage lands on the new tool's row. A full refresh is
    /// needed because the fallback tool and the score columns depend on it.
    /// </summary>
    void ChangeTool(object sender, SelectionChangedEventArgs e)
    {
        if (!ready || updating) return;
        selectedTool = (ToolBox.SelectedItem as ToolSpec)?.Number;
        Details.SelectedItem = null;
        RefreshComparison();
    }

    /// <summary>
    /// A filter picked by hand drops the criterion set by ShowGaps, so "all divergences" then
    /// covers every criterion.
    /// </summary>
    void ChangeFilter(object sender, SelectionChangedEventArgs e)
    {
        if (!ready || updating) return;
        criterionFilter = null;
        FilterImages();
    }

    /// <summary>
    /// Non-numeric, infinite or negative values only set a status message and leave the list as it
    /// was. Example: "-1" is rejected, "0.5" refilters.
    /// </summary>
    void ChangeMinimum(object sender, TextChangedEventArgs e)
    {
        if (!ready) return;
        if (!double.TryParse(Minimum.Text, out var parsed) ||
            !double.IsFinite(parsed) || parsed < 0)
        {
            SetStatus(() => ResDiagnostic.IndiqueUnEcartDeScorePositifOuNul);
            return;
        }
        FilterImages();
    }

    /// <summary>
    /// Resets all three filters. Changing labelFilter can already trigger a refilter through its
    /// own handler; the last call covers the case where no index actually changed.
    /// </summary>
    void ClearFilter(object sender, WpfRoutedEventArgs e)
    {
        criterionFilter = null;
        labelFilter.SelectedIndex = 0;
        Filter.SelectedIndex = 0;
        FilterImages();
    }

    /// <summary>
    /// Re-shows the current image while keeping the criterion chosen in the detail grid.
    /// </summary>
    void SelectImage(object sender, SelectionChangedEventArgs e)
    {
        if (ready && !updating) ShowImage((Details.SelectedItem as TagRow)?.Number);
    }

    /// <summary>
    /// N formats a nullable score with three decimals, or as a dash when it is missing.
    /// </summary>
    void ShowImage(string? number = null)
    {
        string N(double? r) => r?.ToString("N3") ?? "—";
        UpdateSelectionActions();
        // Revealing is possible only for a row whose photo path is non-empty.
        revealPhoto.IsEnabled = Images.SelectedItem is InspectionRow { Photo.Length: > 0 };
        ShowLabels(Images.SelectedItem as InspectionRow);
        // With nothing selected, displayedPath is cleared so that selecting the same photo again
        // reloads it.
        if (Images.SelectedItem is not InspectionRow row)
        {
            displayedPath = null;
            photoViewer.Visibility = Visibility.Hidden;
            PhotoHint.Text = ResDiagnostic.AucuneImageSelectionnee;
            PhotoName.Text = ScoreLine.Text = "";
            Details.ItemsSource = null;
            return;
        }
        PhotoName.Text = row.File;
        // Each trial supplies its own score field name for the tool, so A and B can label
        // different fields.
        var scoreA = before?.Tools.FirstOrDefault(t => t.Number == selectedTool)?.ScoreField;
        var scoreB = after?.Tools.FirstOrDefault(t => t.Number == selectedTool)?.ScoreField;
        ScoreLine.Text = $"{ResDiagnostic.Outil} {selectedTool ?? "—"}    Score A{Point(scoreA)} " +
            $"{N(row.ScoreA)}    Score B{Point(scoreB)} {N(row.ScoreB)}    Δ {N(row.Delta)}";
        // The first detail row is a synthetic overall verdict with an empty number. SetTag,
        // ShowGaps and the tool-output view all treat an empty number as the overall verdict.
        var tools = new List<TagRow> { new(string.Empty, ResDiagnostic.Get("OverallVerdict"), row.Expected, row.A, row.B, null, null, true) };
        tools.AddRange(row.Tools);
        Details.ItemsSource = tools;
        // Selects the requested criterion, else the current tool, else the overall row that is
        // always present at index 0.
        Details.SelectedItem = tools.FirstOrDefault(t => t.Number == (number ?? selectedTool)) ?? tools[0];
        // A refresh on the same photo, for example from the poll timer during a live follow, does
        // not reload the file.
        if (displayedPath == row.Photo && row.Photo is not null) return;
        displayedPath = row.Photo;
        // The viewer stays hidden until its FrameUpdated event shows it; a failed load arrives
        // through ImageLoadFailed instead.
        photoViewer.Visibility = Visibility.Hidden;
        if (row.Photo is null)
        {
            PhotoHint.Text = ResDiagnostic.ChoisisLeDossierDesPhotosDansPreparerLe;
            return;
        }
        PhotoHint.Text = ResDiagnostic.ChargementDeLaPhoto;
        // Only errors thrown synchronously by the call are caught here and shown in the hint.
        try { photoViewer.SetImageFromFile(row.Photo); }
        catch (Exception error) { PhotoHint.Text = error.GetBaseException().Message; }
    }

    /// <summary>
    /// Writes the clicked button's content as the reference for the chosen criterion on every
    /// selected image. Only "OK" and "NG" are reported as verdicts; any other content is reported
    /// as a cleared reference.
    /// </summary>
    void SetTag(object sender, WpfRoutedEventArgs e)
    {
        if (Images.SelectedItems.Count == 0 || Details.SelectedItem is not TagRow line) return;
        // Tags are keyed by program, so without a program name there is nowhere to store them.
        if (tagProgram.Length == 0)
        {
            SetStatus(() => ResDiagnostic.IndiqueLeNumeroEtLeNomDuProgramme);
            return;
        }
        try
        {
            var value = ((WpfButton)sender).Content.ToString()!;
            var keys = SelectedImageKeys();
            journal.SetReferences(tagProgram, keys, line.Number, value);
            // Affiche instantanément…
            RefreshComparison();
            SetStatus(() => ResDiagnostic.Format("ReferenceUpdated",
                line.Number == "" ? ResDiagnostic.Get("OverallVerdict") : line.Criterion, keys.Length,
                value is "OK" or "NG" ? value : ResDiagnostic.Get("ReferenceCleared")));
        }
        catch (Exception ex) { Error(ex); }
    }

    /// <summary>
    /// Shows the divergent images for the chosen statistic on the inspection tab. criterionFilter
    /// is set after the filter index because a selection change handled by ChangeFilter resets it
    /// to null.
    /// </summary>
    void ShowGaps(object sender, WpfRoutedEventArgs e)
    {
        if (Stats.SelectedItem is not Statistic stat) return;
        Filter.SelectedIndex = 1;
        criterionFilter = stat.Number;
        Tabs.SelectedIndex = 1;
        FilterImages();
        SetStatus(() => ResDiagnostic.Format("GapsInCriterion", stat.Number == ""
            ? ResDiagnostic.Get("OverallVerdict") : stat.Criterion, stat.Gaps));
    }

    /// <summary>
    /// The comparison and both trials are captured on the UI thread before the background task
    /// starts.
    /// </summary>
    async void Export(object sender, WpfRoutedEventArgs e)
    {
        if (comparison is null) return;
        var dialog = new SaveFileDialog
        {
            Filter = ResDiagnostic.Get("CsvReport") + "|*.csv",
            FileName = "VsSimulatorDiag.csv"
        };
        if (dialog.ShowDialog(this) != true) return;
        // Les deux essais peuvent être remplacés pendant un export en tâche de fond
        var data = comparison;
        // Copies the results lists so that passages added by a live follow cannot change a list
        // while the export enumerates it.
        var a = SnapshotTools(before);
        var b = SnapshotTools(after);
        // The culture is read on the UI thread and passed to the export.
        var language = UiLanguage.Current.Culture;
        try
        {
            await Task.Run(() => data.Export(dialog.FileName, a, b, language));
            SetStatus(() => ResDiagnostic.RapportExporte + dialog.FileName);
        }
        catch (Exception ex) { Error(ex); }
    }
}
