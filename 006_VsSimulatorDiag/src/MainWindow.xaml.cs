/*
 * Builds the inspection tab's extra controls into the XAML layout and handles image tags.
 * ConfigureInspection runs once from the constructor: it reparents Images, the photo viewer and
 * the reveal button, adds columns, and wires events to FilterImages, RefreshComparison,
 * ShowToolOutputs and EditImageLabel. Tags are stored in the journal by image key. After each
 * edit, RefreshComparison rebuilds the rows, RefreshLabelFilter rebuilds the tag filter, and
 * ShowLabels shows the tags shared by the whole selection as removable buttons.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using VsSimulatorDiag.Domain;
using VsSimulatorDiag.Resources;
using WpfButton = System.Windows.Controls.Button;
using WpfGrid = System.Windows.Controls.Grid;

namespace VsSimulatorDiag;

public partial class MainWindow
{
    void ConfigureInspection()
    {
        UiLanguage.Bind(labelInput, ToolTipProperty, "TagInputHint");
        UiLanguage.Bind(resultButton, ContentProperty, "ToolResults");
        UiLanguage.Bind(revealPhoto, ContentProperty, "RevealPhoto");
        UiLanguage.Bind(revealPhoto, ToolTipProperty, "RevealPhotoHint");
        UiLanguage.Bind(exportSelection, ContentProperty, "ExportSelection");
        UiLanguage.Bind(exportSelection, ToolTipProperty, "ExportSelectionHint");
        UiLanguage.Bind(moveSelection, ContentProperty, "MoveSelection");
        UiLanguage.Bind(moveSelection, ToolTipProperty, "MoveSelectionHint");
        UiLanguage.Bind(useImageReference, ContentProperty, "UseImageReference");
        UiLanguage.Bind(useImageReference, ToolTipProperty, "UseImageReferenceHint");
        // Multiple selection is what the export, move, tag and reference actions apply to.
        Images.SelectionMode = DataGridSelectionMode.Extended;

        // Images is removed before being added to the DockPanel, because an element can have only
        // one parent; as the last child, the grid fills the remaining space.
        var layout = (WpfGrid)Images.Parent;
        layout.Children.Remove(Images);
        var stack = new DockPanel();
        var transferActions = new WrapPanel();
        DockPanel.SetDock(transferActions, Dock.Bottom);
        transferActions.Children.Add(selectionCount);
        transferActions.Children.Add(exportSelection);
        transferActions.Children.Add(moveSelection);
        stack.Children.Add(transferActions);
        stack.Children.Add(Images);
        layout.Children.Add(stack);
        exportSelection.Click += async (_, _) => await TransferSelected(false);
        moveSelection.Click += async (_, _) => await TransferSelected(true);

        var coverage = (StackPanel)SummaryNames.Parent;
        useImageReference.SetResourceReference(ForegroundProperty, "Ink");
        coverage.Children.Insert(coverage.Children.IndexOf(Coverage) + 1, useImageReference);
        // The checkbox changes the comparison's inputs, so a full rebuild is needed.
        useImageReference.Click += (_, _) => RefreshComparison();

        var viewerLayout = (WpfGrid)PhotoHint.Parent;
        // The viewer is inserted before the hint so the hint draws on top; with hit testing off,
        // the mouse still reaches the viewer.
        viewerLayout.Children.Insert(viewerLayout.Children.IndexOf(PhotoHint), photoViewer);
        PhotoHint.IsHitTestVisible = false;
        // Both viewer events are ignored when no image is selected, so a load that finishes late
        // cannot show a photo after the selection was cleared.
        photoViewer.FrameUpdated += (_, _) =>
        {
            if (displayedPath is null) return;
            photoViewer.Visibility = Visibility.Visible;
            PhotoHint.Text = "";
        };
        photoViewer.ImageLoadFailed += (_, error) =>
        {
            if (displayedPath is null) return;
            photoViewer.Visibility = Visibility.Hidden;
            PhotoHint.Text = error.GetException().GetBaseException().Message;
        };
        var detailsLayout = (WpfGrid)PhotoName.Parent;
        var nameRow = new DockPanel();
        detailsLayout.Children.Remove(PhotoName);
        DockPanel.SetDock(revealPhoto, Dock.Right);
        nameRow.Children.Add(revealPhoto);
        nameRow.Children.Add(PhotoName);
        detailsLayout.Children.Add(nameRow);
        revealPhoto.Click += (_, _) =>
        {
            if (Images.SelectedItem is not InspectionRow { Photo: { } path }) return;
            try { RevealFile(path); }
            catch (Exception error) { Error(error); }
        };

        var panel = (WrapPanel)ToolBox.Parent;
        UiLanguage.Bind(((WrapPanel)BeforeBox.Parent).Children.OfType<WpfButton>().Single(),
            ToolTipProperty, "BatchOnlyHint");
        UiLanguage.Bind(Minimum, ToolTipProperty, "MinimumScoreHint");
        panel.Children.Add(UiLanguage.Bind(new TextBlock { Margin = new(6, 5, 4, 0) },
            TextBlock.TextProperty, "FilterByTag"));
        panel.Children.Add(labelFilter);
        panel.Children.Add(displayedCount);
        labelFilter.SelectionChanged += (_, _) => { if (ready && !updating) FilterImages(); };
        // Columns are addressed by index, so these lines depend on the column order in the XAML.
        UiLanguage.Bind(Images.Columns[2], DataGridColumn.HeaderProperty, "OverallA");
        UiLanguage.Bind(Images.Columns[3], DataGridColumn.HeaderProperty, "OverallB");
        Images.Columns[2].Width = Images.Columns[3].Width = new DataGridLength(65);
        Images.Columns.Add(UiLanguage.Bind(new DataGridTextColumn
        {
            Binding = new System.Windows.Data.Binding(nameof(InspectionRow.LabelText)),
            Width = new DataGridLength(130)
        }, DataGridColumn.HeaderProperty, "ImageTags"));
        UiLanguage.Bind(Details.Columns[2], DataGridColumn.HeaderProperty, "Ref");
        // The A, B and delta scores share the three-decimal format used in the score line.
        foreach (var (header, path) in new[]
        {
            ("ScoreA", "ScoreA"),
            ("ScoreB", "ScoreB"),
            ("Score", "Delta")
        })
            Details.Columns.Add(UiLanguage.Bind(new DataGridTextColumn
            {
                Width = new DataGridLength(68),
                Binding = new System.Windows.Data.Binding(path) { StringFormat = "N3" }
            }, DataGridColumn.HeaderProperty, header));

        var detailLayout = (WpfGrid)Details.Parent;
        var referenceActions = detailLayout.Children.OfType<WrapPanel>().Single();
        UiLanguage.Bind(referenceActions.Children.OfType<TextBlock>().First(),
            TextBlock.TextProperty, "SelectionReference");
        UiLanguage.Bind(referenceActions.Children.OfType<WpfButton>().Last(), ContentProperty, "ClearReference");
        referenceActions.Children.Add(resultButton);
        resultButton.Click += (_, _) => ShowToolOutputs();
        // Only a double-click on a data row opens the outputs, not one on the header or the empty
        // area.
        Details.MouseDoubleClick += (_, e) =>
        {
            if (e.OriginalSource is not System.Windows.DependencyObject source) return;
            if (ItemsControl.ContainerFromElement(Details, source) is DataGridRow)
                ShowToolOutputs();
        };
        // The overall verdict row has an empty number and records no tool outputs, so it disables
        // the button.
        Details.SelectionChanged += (_, _) =>
            resultButton.IsEnabled = Details.SelectedItem is Domain.TagRow { Number.Length: > 0 };
        resultButton.IsEnabled = false;
        var inspectionActions = new StackPanel();
        var labelRow = new WrapPanel();
        labelRow.Children.Add(UiLanguage.Bind(new TextBlock()
        {
            Margin = new(0, 5, 6, 0)
        }, TextBlock.TextProperty, "SelectionTags"));
        labelRow.Children.Add(labelInput);
        var addLabel = UiLanguage.Bind(new WpfButton(), ContentProperty, "AddTag");
        labelRow.Children.Add(addLabel);
        addLabel.Click += (_, _) => EditImageLabel(labelInput.Text, true);
        // Enter adds the tag; marking it handled stops the key from reaching other handlers.
        labelInput.KeyDown += (_, e) =>
        {
            if (e.Key == System.Windows.Input.Key.Enter)
            {
                e.Handled = true;
                EditImageLabel(labelInput.Text, true);
            }
        };
        inspectionActions.Children.Add(labelRow);
        inspectionActions.Children.Add(new System.Windows.Controls.ScrollViewer
        {
            Content = imageLabels,
            MaxHeight = 75,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        });
        // The tag controls go into a new auto-sized row appended at the bottom of the detail grid.
        detailLayout.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = GridLength.Auto });
        WpfGrid.SetRow(inspectionActions, detailLayout.RowDefinitions.Count - 1);
        detailLayout.Children.Add(inspectionActions);
    }

    /// <summary>
    /// Tags are made distinct without case, sorted by the current culture, and placed after the
    /// "all tags" entry. An unchanged list returns early so the selection is not reset. Otherwise
    /// the previously selected tag is searched from index 1 and falls back to 0 if it has gone.
    /// </summary>
    void RefreshLabelFilter()
    {
        var labels = comparison!.Rows.SelectMany(r => r.Labels).Distinct(
            System.StringComparer.OrdinalIgnoreCase).Order(System.StringComparer.CurrentCultureIgnoreCase)
            .Prepend(ResDiagnostic.Get("AllTags")).ToArray();
        if (labels.SequenceEqual(labelFilter.Items.Cast<string>())) return;
        var selected = labelFilter.SelectedIndex > 0 ? labelFilter.SelectedItem as string : null;
        labelFilter.ItemsSource = labels;
        labelFilter.SelectedIndex = selected is null ? 0 : Math.Max(0, Array.FindIndex(labels, 1,
            name => string.Equals(name, selected, System.StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>
    /// The input is cleared only when the image changes. Only tags common to every selected row are
    /// shown. Example: one image tagged x and y, another tagged y, shows only y. The buttons are
    /// rebuilt only when that list changes.
    /// </summary>
    void ShowLabels(InspectionRow? row)
    {
        if (row?.TagKey != editingImage) labelInput.Clear();
        editingImage = row?.TagKey;
        labelInput.IsEnabled = row is not null;
        // Étiquettes communes seulement.
        var visible = (row?.Labels ?? []).Where(name =>
            Images.SelectedItems.OfType<InspectionRow>().All(r =>
                r.Labels.Contains(name, System.StringComparer.OrdinalIgnoreCase))).ToArray();
        if (visible.SequenceEqual(imageLabels.Children.OfType<WpfButton>().Select(b => (string)b.Tag)))
            return;
        imageLabels.Children.Clear();
        foreach (var name in visible)
        {
            var button = new WpfButton { Content = name + "  ×", Tag = name };
            UiLanguage.Bind(button, ToolTipProperty, "RemoveTagHint");
            button.Click += (_, _) => EditImageLabel(name, false);
            imageLabels.Children.Add(button);
        }
    }

    /// <summary>
    /// Blank labels are ignored; the input is cleared only after an add, so a removal keeps what is
    /// being typed.
    /// </summary>
    void EditImageLabel(string label, bool add)
    {
        if (Images.SelectedItems.Count == 0 || string.IsNullOrWhiteSpace(label)) return;
        try
        {
            var keys = SelectedImageKeys();
            journal.SetImageLabels(keys, label, add);
            if (add) labelInput.Clear();
            RefreshComparison();
            SetStatus(() => ResDiagnostic.Format(add ? "TagAdded" : "TagRemoved",
                label.Trim(), keys.Length));
        }
        catch (Exception error) { Error(error); }
    }

    /// <summary>
    /// Tags and references are addressed by TagKey rather than by row object, because the rows are
    /// rebuilt on every refresh.
    /// </summary>
    string[] SelectedImageKeys() => Images.SelectedItems.OfType<InspectionRow>()
        .Select(r => r.TagKey).ToArray();
}
