/*
 * Holds the state shared by every part of the main window: the lot, profiles, the A, B and live
 * trials, the comparison, the filters and the update flags. The constructor adds extra controls to
 * the XAML layout and loads the journal. Run is the single gate for background work: one
 * CancellationTokenSource in operation, buttons disabled while it runs, and a finally block that
 * stops polling, refreshes a live trial one last time and re-enables the controls. During
 * StartFollow, passages are added on the UI thread and set dirty, and the one-second poll timer
 * rebuilds the comparison at most once per tick.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Markup;
using System.Windows.Threading;
using Valrolor.BaseViews.Images;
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

public partial class MainWindow : Window
{
    /// <summary>
    /// Hidden until a frame has been drawn, so the hint text shows while a photo loads.
    /// </summary>
    readonly Image2DViewer photoViewer = new() { Visibility = Visibility.Hidden, ShowOverlayCounter = false };
    readonly ComboBox labelFilter = new() { MinWidth = 140, MaxWidth = 260 };
    readonly TextBox labelInput = new() { Width = 165 };
    readonly WrapPanel imageLabels = new();
    /// <summary>
    /// TagKey of the image whose tags are shown; a change of image clears the tag input.
    /// </summary>
    string? editingImage;
    readonly WpfButton resultButton = new();
    readonly WpfButton revealPhoto = new() { IsEnabled = false };
    readonly TextBlock displayedCount = new() { Margin = new(10, 5, 4, 0), FontWeight = FontWeights.SemiBold };
    readonly TextBlock selectionCount = new() { Margin = new(3, 5, 8, 2) };
    readonly WpfButton exportSelection = new();
    readonly WpfButton moveSelection = new();
    readonly WpfCheckBox useImageReference = new() { IsChecked = true, Margin = new(0, 4, 0, 6) };
    readonly Journal journal;
    readonly ComboBox savedLots = new();
    readonly WpfButton deleteTrials = new() { IsEnabled = false };
    /// <summary>
    /// Batches live refreshes: each tick rebuilds the comparison only if a passage arrived since
    /// the last one.
    /// </summary>
    readonly DispatcherTimer poll = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// Editable copies of the current profile's tools, bound to the Specs grid.
    /// </summary>
    readonly ObservableCollection<ToolSpec> toolEditor = [];
    readonly WpfButton followToolList = new() { Visibility = Visibility.Collapsed };
    readonly WpfCheckBox manualTriggers = new() { IsChecked = true, Margin = new(6, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center };
    /// <summary>
    /// Saved tool lists keyed by program name.
    /// </summary>
    Dictionary<string, List<ToolSpec>> profiles = [];
    Dictionary<(string Program, string Image), string> tags = [];
    List<Trial> trials = [];
    List<SourceImage> lot = [];
    /// <summary>
    /// An empty folder means no folder has been indexed yet.
    /// </summary>
    string folder = "", profileName = "", tagProgram = "";
    /// <summary>
    /// ready stays false until construction ends; updating silences selection handlers during
    /// programmatic changes; closing marks a close deferred until the operation ends; dirty marks
    /// new live passages.
    /// </summary>
    bool ready, updating, closing, dirty;
    Func<string> statusMessage = () => ResDiagnostic.SuiviArrete;
    int reusedFingerprints;
    /// <summary>
    /// Not null exactly while Run is executing work; other handlers test it to refuse concurrent
    /// actions.
    /// </summary>
    CancellationTokenSource? operation;
    /// <summary>
    /// live is the trial being followed; ReadSelected hands the same object to before or after when
    /// its id matches.
    /// </summary>
    TrialData? before, after, live;
    Comparison? comparison;
    /// <summary>
    /// criterionFilter is null for no criterion, empty for the overall verdict, or a tool number.
    /// </summary>
    string? selectedTool, criterionFilter, displayedPath;

    /// <summary>
    /// The default journal is a diagnostic.sqlite file under the user's local application data
    /// folder.
    /// </summary>
    public MainWindow() : this(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "RenviVex", "VsDiagSimulator", "diagnostic.sqlite")) { }

    internal MainWindow(string database)
    {
        InitializeComponent();

        // The fourth column of the tool grid is bound to MeasureList and given a localized header.
        var measureColumn = (DataGridTextColumn)Specs.Columns[3];
        UiLanguage.Bind(measureColumn, DataGridColumn.HeaderProperty, "MeasuresToRecord");
        measureColumn.Binding = new Binding(nameof(ToolSpec.MeasureList));

        ConfigureInspection();
        UiLanguage.Bind(followToolList, ContentProperty, "ToolList");
        UiLanguage.Bind(manualTriggers, ContentProperty, "ManualTriggers");
        UiLanguage.Bind(manualTriggers, ToolTipProperty, "ManualTriggersHint");
        var executionActions = (StackPanel)StartButton.Parent;
        manualTriggers.SetResourceReference(Control.ForegroundProperty, "Ink");
        executionActions.Children.Insert(executionActions.Children.IndexOf(StartButton), manualTriggers);
        executionActions.Children.Insert(0, followToolList);
        followToolList.Click += ReopenTools;
        // Single throws unless the grid's parent holds exactly one WrapPanel.
        var toolside = ((Panel)Specs.Parent).Children.OfType<WrapPanel>().Single();
        var reconfigure = UiLanguage.Bind(new WpfButton(), ContentProperty, "EditToolList");
        reconfigure.Click += ReopenTools;
        toolside.Children.Insert(0, reconfigure);

        // Sets the window's language from the current culture, so bound values such as the N3
        // score columns format with its separators.
        Language = XmlLanguage.GetLanguage(CultureInfo.CurrentCulture.IetfLanguageTag);
        // The journal must exist before ConfigureLotHistory, which loads the saved folders from
        // it.
        journal = new Journal(database);
        ConfigureLotHistory();

        profiles = journal.Profiles();
        Specs.ItemsSource = toolEditor;
        RefreshFilterOptions(0);
        SetProfile("");
        ReloadTrials();
        poll.Tick += (_, _) =>
        {
            if (!dirty) return;
            dirty = false;
            RefreshComparison();
        };
        // ready is set only after all setup, so handlers fired by the setup are ignored; the first
        // refresh is done explicitly.
        ready = true;
        RefreshComparison();
    }

    // Les éléments de liste ne sont pas liés au dictionnaire : un changement de langue doit donc les
    // reconstruire. L’index est préservé pour rafraîchir l’affichage sans relancer le filtre.
    void RefreshFilterOptions(int selectedIndex)
    {
        Filter.ItemsSource = new[] { ResDiagnostic.ToutesLesImages, ResDiagnostic.ToutesLesDivergences,
            ResDiagnostic.FaussesAcceptations, ResDiagnostic.FauxRejets, ResDiagnostic.AbsentesDeAOuB,
            ResDiagnostic.EcartsDeScore };
        Filter.SelectedIndex = selectedIndex;
    }

    IPAddress ReadSimulatorAddress()
    {
        var text = SimulatorIp.Text.Trim();
        if (!IPAddress.TryParse(text, out var address) ||
            address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork && address.ToString() != text ||
            address.Equals(IPAddress.Any) || address.Equals(IPAddress.IPv6Any))
            throw new InvalidDataException(ResDiagnostic.InvalidSimulatorIp);
        return address;
    }

    /// <summary>
    /// A second call while an operation runs returns without running its work. The token source is
    /// disposed when the method ends, and only a cancellation of this token counts as a stop; any
    /// other exception goes to Error.
    /// </summary>
    async Task Run(Func<string> label, Func<CancellationToken, Task> work)
    {
        if (operation is not null) return;
        using var cancel = new CancellationTokenSource();
        operation = cancel;
        UpdateSelectionActions();
        deleteTrials.IsEnabled = false;
        Setup.IsEnabled = ImportButton.IsEnabled = ModeButton.IsEnabled =
            StartButton.IsEnabled = manualTriggers.IsEnabled = false;
        StopButton.IsEnabled = true;
        SetStatus(label);
        try { await work(cancel.Token); }
        catch (OperationCanceledException) when (cancel.IsCancellationRequested)
        {
            // For a live follow, the stop message includes how many passages were recorded.
            var saved = live?.Results.Count;
            SetStatus(() => saved is null ? ResDiagnostic.OperationArretee : ResDiagnostic.Format("StoppedWithCount", saved));
        }
        catch (Exception error) { Error(error); }
        finally
        {
            // A live trial gets one final refresh before live is cleared. operation is released
            // before Close is called, so OnClosing lets the window close.
            poll.Stop();
            if (live is not null)
            {
                dirty = false;
                RefreshComparison();
                live = null;
            }
            operation = null;
            UpdateSelectionActions();
            deleteTrials.IsEnabled = History.SelectedItems.Count > 0;
            followToolList.Visibility = Visibility.Collapsed;
            Setup.IsEnabled = ImportButton.IsEnabled = ModeButton.IsEnabled =
                StartButton.IsEnabled = manualTriggers.IsEnabled = true;
            StopButton.IsEnabled = false;
            if (closing) Close();
        }
    }

    /// <summary>
    /// The Stop button is disabled straight away; Run's finally block restores the controls when
    /// the work actually ends.
    /// </summary>
    void StopWork(object sender, WpfRoutedEventArgs e)
    {
        operation?.Cancel();
        StopButton.IsEnabled = false;
        SetStatus(() => ResDiagnostic.ArretEnCours);
    }

    /// <summary>
    /// Needs an indexed lot, a start of zero or more and a digit count from 1 to 12; the prefix is
    /// read on the UI thread before the background copy starts.
    /// </summary>
    async void RenameLot(object sender, WpfRoutedEventArgs e)
    {
        if (lot.Count == 0)
        {
            SetStatus(() => ResDiagnostic.ChoisisDabordLeDossierSource);
            return;
        }
        if (!int.TryParse(First.Text, out var start) || start < 0 || !int.TryParse(Digits.Text,
            out var digits) || digits < 1 || digits > 12)
        {
            SetStatus(() => ResDiagnostic.IndiqueUnDepartPositifOuNulEtUne);
            return;
        }
        var dialog = new OpenFolderDialog { Title = ResDiagnostic.DestinationDuLotNumerote };
        if (dialog.ShowDialog(this) != true) return;
        var prefix = Prefix.Text;
        await Run(() => ResDiagnostic.CreationDuLotNumerote, async ct =>
        {
            await Task.Run(() => ImageLot.CopyNumbered(folder, lot, dialog.FolderName,
                prefix, start, digits, ct), ct);
            SetStatus(() => ResDiagnostic.LotCree + Path.Combine(dialog.FolderName, prefix + "-lot"));
        });
    }

    /// <summary>
    /// Follows the simulator for the indexed lot under a trial name. CommitProfile runs inside Run,
    /// so an invalid tool list ends as an error status instead of an exception.
    /// </summary>
    async void StartFollow(object sender, WpfRoutedEventArgs e)
    {
        if (lot.Count == 0)
        {
            Tabs.SelectedIndex = 0;
            SetStatus(() => ResDiagnostic.ChoisisLeDossierSourceDesImagesAvantLe);
            return;
        }
        var name = TrialName.Text.Trim();
        if (name.Length == 0)
        {
            SetStatus(() => ResDiagnostic.DonneUnNomALessai);
            return;
        }
        await Run(() => ResDiagnostic.ConnexionAVSCreator, async ct =>
        {
            var address = ReadSimulatorAddress();
            var defs = CommitProfile();
            // La liste de la grille est le choix fait sur le programme ouvert ; une autre VM
            // ne s'applique pas par homonymie.
            var expected = profileName;
            // With manual triggers unchecked, the run uses automatic playback.
            var pilot = manualTriggers.IsChecked == false;
            // Distinct image paths, compared without case, against all passages. Example: three
            // passages on two images report 2 images and 3 passages.
            var identified = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var total = lot.Count;
            var progress = new Progress<Passage>(p =>
            {
                // Passages that arrive before the trial is created, or after Run has cleared live,
                // are dropped.
                if (live is null) return;
                live.Results.Add(p);
                if (p.Path is not null) identified.Add(p.Path);
                // Distingue une attente de station d'une progression figée.
                var images = identified.Count;
                var passages = live.Results.Count;
                SetStatus(() => ResDiagnostic.Format("MonitoringProgress",
                    name, images, total, passages, p.Count, p.Path ?? ResDiagnostic.Get("UnidentifiedImage")));
                dirty = true;
            });
            await Task.Run(async () =>
            {
                await using var client = new SimulatorClient(address);
                // The trial callback is marshalled to the UI thread; an earlier trial with the
                // same program and folder becomes A, the new one B, and polling starts.
                await client.Follow(journal, name, folder, expected, lot, defs, trial =>
                    Dispatcher.Invoke(() =>
                    {
                        var previous = trials.FirstOrDefault(t => t.Program == trial.Program && t.Folder == trial.Folder);
                        live = new(trial, lot, [], defs);
                        followToolList.Visibility = Visibility.Visible;
                        ReloadTrials(previous?.Id, trial.Id);
                        Tabs.SelectedIndex = 1;
                        SetStatus(() => ResDiagnostic.Format("MonitoringStart", name, total,
                            pilot ? ResDiagnostic.Get("AutomaticPlayback") : ResDiagnostic.SuiviActifEnAttenteDuProchainPassage));
                        poll.Start();
                        RefreshComparison();
                    }), ((IProgress<Passage>)progress).Report, ct, pilot, true);
            }, ct);
            // Only in automatic playback does a normal end mean the whole lot has been played.
            if (pilot) SetStatus(() => ResDiagnostic.Format("BatchComplete", lot.Count));
        });
    }

    /// <summary>
    /// The imported file is read by the journal in the background. A and B are reset to null so
    /// ReadSelected reloads from the journal, and the first trial returned becomes B.
    /// </summary>
    async void Import(object sender, WpfRoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = ResDiagnostic.JournalDesEssaisDeLaVM,
            Filter = "Journal SQLite|*.sqlite;*.sqlite3;*.db|" + ResDiagnostic.Get("AllFiles") + "|*.*"
        };
        if (dialog.ShowDialog(this) != true) return;
        await Run(() => ResDiagnostic.ImportDuJournalEnLectureSeule, async ct =>
        {
            var count = await Task.Run(() => journal.Import(dialog.FileName, ct), ct);
            profiles = journal.Profiles();
            var first = journal.Trials().FirstOrDefault();
            before = after = null;
            SetProfile(first?.Program ?? profileName);
            ReloadTrials(right: first?.Id);
            RefreshComparison();
            SetStatus(() => ResDiagnostic.Format("TrialsImported", count, trials.Count));
        });
    }

    /// <summary>
    /// The same list is bound to the history and both combos. An id that is not found leaves its
    /// combo empty and its data null.
    /// </summary>
    void ReloadTrials(long? left = null, long? right = null)
    {
        updating = true;
        try
        {
            trials = journal.Trials();
            History.ItemsSource = BeforeBox.ItemsSource = AfterBox.ItemsSource = trials;
            BeforeBox.SelectedItem = trials.FirstOrDefault(t => t.Id == left);
            AfterBox.SelectedItem = trials.FirstOrDefault(t => t.Id == right);
            before = ReadSelected(BeforeBox);
            after = ReadSelected(AfterBox);
        }
        finally { updating = false; }
    }

    /// <summary>
    /// Reuses an already loaded object with the same id, so the live trial keeps receiving passages
    /// and nothing is read again; only a new trial is loaded from the journal.
    /// </summary>
    TrialData? ReadSelected(ComboBox box)
    {
        if (box.SelectedItem is not Trial trial) return null;
        if (live?.Trial.Id == trial.Id) return live;
        if (before?.Trial.Id == trial.Id) return before;
        if (after?.Trial.Id == trial.Id) return after;
        return journal.Load(trial);
    }

    /// <summary>
    /// Picking the same trial on both sides, or trials of different programs, empties the other
    /// side. Example: A from program P1, then B from P2, clears A. The criterion filter is dropped
    /// because the criteria may differ.
    /// </summary>
    void ChangeTrials(object sender, SelectionChangedEventArgs e)
    {
        if (!ready || updating) return;
        try
        {
            var changed = (ComboBox)sender;
            var other = changed == AfterBox ? BeforeBox : AfterBox;
            if (changed.SelectedItem is Trial newer && other.SelectedItem is Trial older &&
                (newer.Id == older.Id || newer.Program != older.Program))
            {
                updating = true;
                other.SelectedIndex = -1;
                updating = false;
            }
            before = ReadSelected(BeforeBox);
            after = ReadSelected(AfterBox);
            criterionFilter = null;
            RefreshComparison();
        }
        catch (Exception ex) { Error(ex); }
    }
}
