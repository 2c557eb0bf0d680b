/*
 * A WPF control that plots a set of curve series over a shared time window and can switch between
 * live samples and archive data loaded from each series' history source. A dispatcher timer drives
 * `Refresh`, which attaches newly displayed series, feeds each series the current time and
 * sampling decision, slides the window when following, and asks the `CurveSurface` to redraw.
 * `StartTime`, `EndTime` and `VisibleDuration` are kept consistent through one property callback;
 * the `changingPeriod` flag tells it whether a write comes from the user or from the view itself.
 * Archive loads run through `LoadCoreAsync`, which owns a cancellation source and a request
 * counter so that a newer load, navigation, `GoLive` or unloading can abandon an older one.
 * Statistics for `SelectedSeries` are recomputed after period, selection, mode or data changes and
 * are only republished when a value differs.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Threading;

using CommunityToolkit.Mvvm.Input;

using Valrolor.Data;
using Valrolor.Properties;

namespace Valrolor.ChartsView {
    /// <summary>
    /// Displays one or several in-memory curves in overlay or stacked vertical mode.
    /// </summary>
    [ContentProperty(nameof(Series))]
    [TemplatePart(Name = "PART_PlotHost", Type = typeof(Border))]
    public sealed class CurveView : Control {
        /// <summary>
        /// Created on the control's own dispatcher; started in `OnLoaded` with `RefreshInterval`
        /// and stopped in `OnUnloaded`, so ticks only happen while the control is in a loaded tree.
        /// Each tick runs `Refresh` through `OnTick`.
        /// </summary>
        private readonly DispatcherTimer timer;
        /// <summary>
        /// Series that have been given `Attach(this)` and are subscribed to `ConfigurationChanged`.
        /// `SynchronizeSeries` diffs this set against `CurrentSeries`, and `OnUnloaded` detaches
        /// and clears every entry.
        /// </summary>
        private readonly HashSet<CurveSeries> attached = [];
        /// <summary>
        /// Series registered as logical children and returned by `LogicalChildren`. It is kept
        /// apart from the attached set because it is synchronized even while the control is
        /// unloaded, whereas attachment only happens when loaded.
        /// </summary>
        private readonly HashSet<CurveSeries> logicalSeries = [];
        /// <summary>
        /// The displayed collection whose `CollectionChanged` event this view handles; it is
        /// remembered while unloaded but only subscribed while loaded.
        /// </summary>
        private System.Collections.Specialized.INotifyCollectionChanged? observedCollection;
        /// <summary>
        /// Drawing and input surface placed into `PART_PlotHost`; replaced on every template
        /// application and null before the first one.
        /// </summary>
        private CurveSurface? surface;
        /// <summary>
        /// True while the view itself writes the period properties. `OnConfigurationChanged` then
        /// skips the user-edit handling (turning off following, recomputing duration or start), the
        /// archive-command refresh and the statistics refresh, which the writing method performs
        /// itself afterwards.
        /// </summary>
        private bool changingPeriod;
        /// <summary>
        /// Time of the last live sample; `MinValue` makes the first `Refresh` always take a sample.
        /// </summary>
        private DateTime lastSample = DateTime.MinValue;
        /// <summary>
        /// Per-series Y ranges set by interactive zooming; clearing the dictionary returns every Y
        /// axis to its full bounds.
        /// </summary>
        internal readonly Dictionary<CurveSeries, CurveAxisRange> YViewports = [];
        /// <summary>
        /// Cancellation source of the archive operation in progress, or null. Each new load
        /// replaces it, and `GoLive`, navigation, unloading and `CancelLoadCommand` cancel it.
        /// </summary>
        private CancellationTokenSource? historyCancellation;
        /// <summary>
        /// Incremented whenever a load starts or the current one is abandoned. The toolbar handlers
        /// compare their captured value with it so that an error or cancellation message is only
        /// shown for the latest request.
        /// </summary>
        private long historyRequestId;
        /// <summary>
        /// Cached `CanExecute` result for `LoadHistoryCommand`; `UpdateArchiveCommands` raises
        /// `CanExecuteChanged` only when this value flips.
        /// </summary>
        private bool canLoadArchives;
        /// <summary>
        /// Cached `CanExecute` result for `OpenHistoryCommand`, maintained the same way.
        /// </summary>
        private bool canOpenArchives;
        /// <summary>
        /// Compares history sources by instance identity so that a source shared by several series
        /// is read once per load, whatever `Equals` the source type defines.
        /// </summary>
        private sealed class HistorySourceReferenceComparer : IEqualityComparer<ITraceabilityHistorySource> {
            public bool Equals(ITraceabilityHistorySource? left, ITraceabilityHistorySource? right) { return ReferenceEquals(left, right); }
            public int GetHashCode(ITraceabilityHistorySource source) { return RuntimeHelpers.GetHashCode(source); }
        }
        /// <summary>Identifies the view-model series collection property; when set it takes priority over Series.</summary>
        public static readonly DependencyProperty SeriesSourceProperty = DependencyProperty.Register(nameof(SeriesSource), typeof(IEnumerable<CurveSeries>), typeof(CurveView), new PropertyMetadata(null, OnConfigurationChanged));
        /// <summary>
        /// Read-only key; `OnConfigurationChanged` sets it to `SeriesSource ?? Series`, so a
        /// non-null `SeriesSource`, even an empty one, hides `Series`.
        /// </summary>
        private static readonly DependencyPropertyKey DisplayedSeriesPropertyKey = DependencyProperty.RegisterReadOnly(nameof(DisplayedSeries), typeof(IEnumerable<CurveSeries>), typeof(CurveView), new PropertyMetadata(default(PropertyChangedCallback)));
        public static readonly DependencyProperty DisplayedSeriesProperty = DisplayedSeriesPropertyKey.DependencyProperty;
        /// <summary>Identifies the observable series collection property.</summary>
        public static readonly DependencyProperty SeriesProperty = DependencyProperty.Register(nameof(Series), typeof(ObservableCollection<CurveSeries>), typeof(CurveView), new FrameworkPropertyMetadata(null, OnConfigurationChanged));
        /// <summary>Identifies the curve layout property.</summary>
        public static readonly DependencyProperty LayoutProperty = DependencyProperty.Register(nameof(Layout), typeof(CurveLayout), typeof(CurveView), new FrameworkPropertyMetadata(CurveLayout.Overlay, OnConfigurationChanged), value => value is CurveLayout layout && Enum.IsDefined(typeof(CurveLayout), layout));
        /// <summary>Identifies the legend docking edge property.</summary>
        public static readonly DependencyProperty LegendDockProperty = DependencyProperty.Register(nameof(LegendDock), typeof(Dock), typeof(CurveView), new FrameworkPropertyMetadata(Dock.Bottom, OnConfigurationChanged), value => value is Dock dock && Enum.IsDefined(typeof(Dock), dock));
        /// <summary>Identifies the legend item template property.</summary>
        public static readonly DependencyProperty LegendTemplateProperty = DependencyProperty.Register(nameof(LegendTemplate), typeof(DataTemplate), typeof(CurveView), new FrameworkPropertyMetadata(null, OnConfigurationChanged));
        /// <summary>Identifies the brush used for grid lines.</summary>
        public static readonly DependencyProperty GridBrushProperty = DependencyProperty.Register(nameof(GridBrush), typeof(Brush), typeof(CurveView), new FrameworkPropertyMetadata(Brushes.LightGray, OnConfigurationChanged));
        /// <summary>Identifies the grid visibility property.</summary>
        public static readonly DependencyProperty ShowGridProperty = DependencyProperty.Register(nameof(ShowGrid), typeof(bool), typeof(CurveView), new FrameworkPropertyMetadata(true, OnConfigurationChanged));
        /// <summary>Identifies the legend visibility property.</summary>
        public static readonly DependencyProperty ShowLegendProperty = DependencyProperty.Register(nameof(ShowLegend), typeof(bool), typeof(CurveView), new FrameworkPropertyMetadata(true, OnConfigurationChanged));
        /// <summary>Identifies the time-navigation toolbar visibility property.</summary>
        public static readonly DependencyProperty ShowToolbarProperty = DependencyProperty.Register(nameof(ShowToolbar), typeof(bool), typeof(CurveView), new FrameworkPropertyMetadata(true, OnConfigurationChanged));
        /// <summary>Identifies the live-following property.</summary>
        public static readonly DependencyProperty FollowLatestProperty = DependencyProperty.Register(nameof(FollowLatest), typeof(bool), typeof(CurveView), new FrameworkPropertyMetadata(true, OnConfigurationChanged));
        /// <summary>Identifies the archive-display mode property.</summary>
        public static readonly DependencyProperty UseHistoryProperty = DependencyProperty.Register(nameof(UseHistory), typeof(bool), typeof(CurveView), new FrameworkPropertyMetadata(false, OnConfigurationChanged));
        /// <summary>Identifies the visible time duration property.</summary>
        public static readonly DependencyProperty VisibleDurationProperty = DependencyProperty.Register(nameof(VisibleDuration), typeof(TimeSpan), typeof(CurveView), new FrameworkPropertyMetadata(TimeSpan.FromMinutes(10), OnConfigurationChanged), value => value is TimeSpan duration && duration > TimeSpan.Zero && duration <= TimeSpan.FromDays(3660));
        /// <summary>Identifies the live in-memory retention property.</summary>
        public static readonly DependencyProperty RetentionDurationProperty = DependencyProperty.Register(nameof(RetentionDuration), typeof(TimeSpan), typeof(CurveView), new FrameworkPropertyMetadata(TimeSpan.FromHours(1), OnConfigurationChanged), value => value is TimeSpan span && span > TimeSpan.Zero && span <= TimeSpan.FromDays(3660));
        /// <summary>Identifies the live value-sampling interval property.</summary>
        public static readonly DependencyProperty SamplingIntervalProperty = DependencyProperty.Register(nameof(SamplingInterval), typeof(TimeSpan), typeof(CurveView), new FrameworkPropertyMetadata(TimeSpan.FromMilliseconds(100), OnConfigurationChanged), value => value is TimeSpan span && span >= TimeSpan.FromMilliseconds(10) && span <= TimeSpan.FromDays(1));
        /// <summary>Identifies the visual refresh interval property.</summary>
        public static readonly DependencyProperty RefreshIntervalProperty = DependencyProperty.Register(nameof(RefreshInterval), typeof(TimeSpan), typeof(CurveView), new FrameworkPropertyMetadata(TimeSpan.FromMilliseconds(100), OnConfigurationChanged), value => value is TimeSpan span && span >= TimeSpan.FromMilliseconds(10) && span <= TimeSpan.FromDays(1));
        /// <summary>Identifies the per-series archive point-limit property.</summary>
        public static readonly DependencyProperty MaxPointsPerSeriesProperty = DependencyProperty.Register(nameof(MaxPointsPerSeries), typeof(int), typeof(CurveView), new FrameworkPropertyMetadata(20000, OnConfigurationChanged), value => value is int count && count >= 2 && count <= 1000000);
        /// <summary>Identifies the visible start-time property.</summary>
        public static readonly DependencyProperty StartTimeProperty = DependencyProperty.Register(nameof(StartTime), typeof(DateTime), typeof(CurveView), new FrameworkPropertyMetadata(DateTime.MinValue, OnConfigurationChanged));
        /// <summary>Identifies the visible end-time property.</summary>
        public static readonly DependencyProperty EndTimeProperty = DependencyProperty.Register(nameof(EndTime), typeof(DateTime), typeof(CurveView), new FrameworkPropertyMetadata(DateTime.MinValue, OnConfigurationChanged));
        /// <summary>Identifies the time-division interval property.</summary>
        public static readonly DependencyProperty TimeDivisionProperty = DependencyProperty.Register(nameof(TimeDivision), typeof(TimeSpan), typeof(CurveView), new FrameworkPropertyMetadata(TimeSpan.Zero, OnConfigurationChanged), value => value is TimeSpan span && span >= TimeSpan.Zero);
        /// <summary>Identifies the Y-division spacing property.</summary>
        public static readonly DependencyProperty ValueDivisionProperty = DependencyProperty.Register(nameof(ValueDivision), typeof(double), typeof(CurveView), new FrameworkPropertyMetadata(0d, OnConfigurationChanged), value => value is double division && division >= 0 && !double.IsInfinity(division) && !double.IsNaN(division));
        /// <summary>Identifies the series selected for archive file loading.</summary>
        public static readonly DependencyProperty SelectedSeriesProperty = DependencyProperty.Register(nameof(SelectedSeries), typeof(CurveSeries), typeof(CurveView), new FrameworkPropertyMetadata(null, OnConfigurationChanged));
        /// <summary>
        /// Set to true when `LoadCoreAsync` takes ownership of the cancellation source and reset
        /// only by the operation that still owns it.
        /// </summary>
        private static readonly DependencyPropertyKey IsLoadingPropertyKey = DependencyProperty.RegisterReadOnly(nameof(IsLoading), typeof(bool), typeof(CurveView), new PropertyMetadata(false));
        /// <summary>Identifies the read-only archive-loading indicator property.</summary>
        public static readonly DependencyProperty IsLoadingProperty = IsLoadingPropertyKey.DependencyProperty;
        /// <summary>
        /// Holds the latest load, cancellation or display error. It is cleared when a load starts
        /// or on `GoLive`, and written instead of throwing from timer and toolbar paths.
        /// </summary>
        private static readonly DependencyPropertyKey ErrorTextPropertyKey = DependencyProperty.RegisterReadOnly(nameof(ErrorText), typeof(string), typeof(CurveView), new PropertyMetadata(string.Empty));
        /// <summary>Identifies the read-only operation error property.</summary>
        public static readonly DependencyProperty ErrorTextProperty = ErrorTextPropertyKey.DependencyProperty;
        /// <summary>
        /// 3660 days in ticks, the same upper bound that the validators apply to `VisibleDuration`
        /// and `RetentionDuration`. Zoom and axis restore clamp their spans to it.
        /// </summary>
        private static readonly long MaximumWindowTicks = TimeSpan.FromDays(3660).Ticks;
        /// <summary>
        /// Points the default style key at this type so the theme style supplies the template with
        /// `PART_PlotHost`, defaults to white background and black foreground, and makes the
        /// control focusable so `OnKeyDown` can receive navigation keys.
        /// </summary>
        static CurveView() {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(CurveView), new FrameworkPropertyMetadata(typeof(CurveView)));
            BackgroundProperty.OverrideMetadata(typeof(CurveView), new FrameworkPropertyMetadata(Brushes.White));
            ForegroundProperty.OverrideMetadata(typeof(CurveView), new FrameworkPropertyMetadata(Brushes.Black));
            FocusableProperty.OverrideMetadata(typeof(CurveView), new FrameworkPropertyMetadata(true));
        }

        /// <summary>Identifies the explicit number of time-axis divisions.</summary>
        public static readonly DependencyProperty TimeDivisionCountProperty = DependencyProperty.Register(nameof(TimeDivisionCount), typeof(int), typeof(CurveView), new PropertyMetadata(0, OnConfigurationChanged), value => value is int count && count >= 0 && count <= 200);
        /// <summary>Identifies the explicit number of value divisions on each Y axis.</summary>
        public static readonly DependencyProperty ValueDivisionCountProperty = DependencyProperty.Register(nameof(ValueDivisionCount), typeof(int), typeof(CurveView), new PropertyMetadata(0, OnConfigurationChanged), value => value is int count && count >= 0 && count <= 200);
        /// <summary>Identifies the axes manipulated by mouse, keyboard, and touch.</summary>
        public static readonly DependencyProperty InteractionAxesProperty = DependencyProperty.Register(nameof(InteractionAxes), typeof(CurveAxes), typeof(CurveView), new PropertyMetadata(CurveAxes.Both, OnConfigurationChanged), value => value is CurveAxes axes && (axes & ~CurveAxes.Both) == 0);
        /// <summary>Identifies whether the readout cursor line and markers are shown.</summary>
        public static readonly DependencyProperty IsCursorEnabledProperty = DependencyProperty.Register(nameof(IsCursorEnabled), typeof(bool), typeof(CurveView), new PropertyMetadata(true, OnConfigurationChanged));
        /// <summary>Identifies the readout cursor-line brush.</summary>
        public static readonly DependencyProperty CursorBrushProperty = DependencyProperty.Register(nameof(CursorBrush), typeof(Brush), typeof(CurveView), new PropertyMetadata(Brushes.DimGray, OnConfigurationChanged));
        /// <summary>Identifies whether selected-series statistics are displayed.</summary>
        public static readonly DependencyProperty ShowStatisticsProperty = DependencyProperty.Register(nameof(ShowStatistics), typeof(bool), typeof(CurveView), new PropertyMetadata(false));
        /// <summary>Identifies the statistical window used in live or archive mode.</summary>
        public static readonly DependencyProperty StatisticsScopeProperty = DependencyProperty.Register(nameof(StatisticsScope), typeof(CurveStatisticsScope), typeof(CurveView), new FrameworkPropertyMetadata(CurveStatisticsScope.VisiblePeriod, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnStatisticsChanged), value => value is CurveStatisticsScope scope && (scope == CurveStatisticsScope.VisiblePeriod || scope == CurveStatisticsScope.RetainedSamples));
        /// <summary>
        /// Read-only key; only `UpdateSelectedStatistics` writes it, and only when some statistic
        /// changed.
        /// </summary>
        private static readonly DependencyPropertyKey SelectedSeriesStatisticsPropertyKey = DependencyProperty.RegisterReadOnly(nameof(SelectedSeriesStatistics), typeof(CurveStatistics), typeof(CurveView), new PropertyMetadata(CurveStatistics.Empty));
        /// <summary>Identifies the current selected-series statistics.</summary>
        public static readonly DependencyProperty SelectedSeriesStatisticsProperty = SelectedSeriesStatisticsPropertyKey.DependencyProperty;

        /// <summary>Initializes the commands, the default series collection, and the visible period.</summary>
        public CurveView() {
            // Background priority runs below input and render work in the WPF dispatcher, so
            // redraw ticks yield to user interaction.
            timer = new DispatcherTimer(DispatcherPriority.Background, Dispatcher);
            timer.Tick += OnTick;
            PreviousCommand = new RelayCommand(() => ShiftPeriod(-1));
            NextCommand = new RelayCommand(() => ShiftPeriod(1));
            LiveCommand = new RelayCommand(GoLive);
            // `CanExecute` reads the cached flags instead of recomputing, so enablement changes
            // only become visible after `UpdateArchiveCommands` notifies.
            LoadHistoryCommand = new AsyncRelayCommand(LoadFromToolbarAsync, () => canLoadArchives);
            OpenHistoryCommand = new AsyncRelayCommand(OpenFromToolbarAsync, () => canOpenArchives);
            // Only signals cancellation; clearing `IsLoading` and disposing the source are left to
            // the `finally` block of `LoadCoreAsync`.
            CancelLoadCommand = new RelayCommand(() => historyCancellation?.Cancel());
            RestoreXAxisCommand = new RelayCommand(RestoreXAxis);
            RestoreYAxisCommand = new RelayCommand(RestoreYAxis);
            // Uses the current culture for `Language`, which WPF uses when formatting bound
            // values; `SetCurrentValue` leaves any binding or style on the property in place.
            SetCurrentValue(LanguageProperty, XmlLanguage.GetLanguage(System.Globalization.CultureInfo.CurrentCulture.IetfLanguageTag));
            // A per-instance empty collection lets XAML content (the `ContentProperty` is
            // `Series`) add series directly. A default in the metadata would be shared by every
            // instance.
            SetCurrentValue(SeriesProperty, new ObservableCollection<CurveSeries>());
            // The initial window ends at the current time and covers the default ten-minute
            // duration.
            SetPeriod(DateTime.Now, VisibleDuration);
            // Collection subscriptions, series attachment and the timer are set up in `Loaded` and
            // torn down in `Unloaded`, so the view holds no live hooks while it is outside a
            // loaded tree.
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
        }

        /// <inheritdoc />
        public override void OnApplyTemplate() {
            // The previous surface stops handling input and is removed from its old border before
            // a new one is built; a visual can have only one parent.
            surface?.DisconnectInput();
            if (surface?.Parent is Border oldHost)
                oldHost.Child = null;
            base.OnApplyTemplate();
            // A new surface is created even when the template has no `PART_PlotHost`; in that case
            // it is simply not displayed.
            surface = new CurveSurface(this);
            if (GetTemplateChild("PART_PlotHost") is Border host) host.Child = surface;
        }

        /// <summary>Gets or sets series children; only the CurveView dispatcher may enumerate or modify this collection.</summary>
        [Category("Données"), Description("Séries à afficher ; null équivaut à une collection vide. Modifier la collection sur le dispatcher.")]
        public ObservableCollection<CurveSeries>? Series { get => (ObservableCollection<CurveSeries>?)GetValue(SeriesProperty); set => SetValue(SeriesProperty, value); }
        /// <summary>Gets or sets a data-context-compatible collection; non-null SeriesSource has priority over Series and may be empty.</summary>
        [Category("Données"), Description("Collection de séries liée au ViewModel ; prioritaire sur Series lorsqu'elle est renseignée."), DefaultValue(null)]
        public IEnumerable<CurveSeries>? SeriesSource { get => (IEnumerable<CurveSeries>?)GetValue(SeriesSourceProperty); set => SetValue(SeriesSourceProperty, value); }
        /// <summary>Gets the collection currently shown: SeriesSource when set, otherwise Series.</summary>
        [Browsable(false)]
        public IEnumerable<CurveSeries>? DisplayedSeries => (IEnumerable<CurveSeries>?)GetValue(DisplayedSeriesProperty);
        /// <summary>Gets or sets overlay versus stacked presentation.</summary>
        [Category("Apparence"), Description("Courbes superposées ou bandes empilées partageant le temps."), DefaultValue(CurveLayout.Overlay)]
        public CurveLayout Layout { get => (CurveLayout)GetValue(LayoutProperty); set => SetValue(LayoutProperty, value); }
        /// <summary>Gets or sets the legend docking edge.</summary>
        [Category("Apparence"), Description("Position de la légende autour du graphique."), DefaultValue(Dock.Bottom)]
        public Dock LegendDock { get => (Dock)GetValue(LegendDockProperty); set => SetValue(LegendDockProperty, value); }
        /// <summary>Gets or sets an optional entry template with legend name, value, unit, and visibility state.</summary>
        [Category("Apparence"), Description("Modèle d'une entrée de légende ; null utilise le modèle par défaut."), DefaultValue(null)]
        public DataTemplate? LegendTemplate { get => (DataTemplate?)GetValue(LegendTemplateProperty); set => SetValue(LegendTemplateProperty, value); }
        /// <summary>Gets or sets an optional quiet grid brush shared by both axes.</summary>
        [Category("Apparence"), Description("Brosse du quadrillage ; null masque ses traits.")]
        public Brush? GridBrush { get => (Brush?)GetValue(GridBrushProperty); set => SetValue(GridBrushProperty, value); }
        /// <summary>Gets or sets grid visibility without affecting curve geometry.</summary>
        [Category("Apparence"), Description("Affiche le quadrillage de temps et de valeurs."), DefaultValue(true)]
        public bool ShowGrid { get => (bool)GetValue(ShowGridProperty); set => SetValue(ShowGridProperty, value); }
        /// <summary>Gets or sets legend visibility without replacing the chart surface.</summary>
        [Category("Apparence"), Description("Affiche les noms, valeurs, unités et commandes de visibilité."), DefaultValue(true)]
        public bool ShowLegend { get => (bool)GetValue(ShowLegendProperty); set => SetValue(ShowLegendProperty, value); }
        /// <summary>Gets or sets the default time-navigation toolbar visibility.</summary>
        [Category("Apparence"), Description("Affiche la navigation temporelle et les commandes d'archives."), DefaultValue(true)]
        public bool ShowToolbar { get => (bool)GetValue(ShowToolbarProperty); set => SetValue(ShowToolbarProperty, value); }
        /// <summary>Gets or sets automatic current-time following.</summary>
        [Category("Comportement"), Description("Suit le temps courant ; false permet de consulter une période fixe sans arrêter l'acquisition."), DefaultValue(true)]
        public bool FollowLatest { get => (bool)GetValue(FollowLatestProperty); set => SetValue(FollowLatestProperty, value); }
        /// <summary>Gets or sets whether chart interactions inspect previously loaded archives instead of current live samples.</summary>
        [Category("Comportement"), Description("Affiche les archives chargées plutôt que les mesures en direct."), DefaultValue(false)]
        public bool UseHistory { get => (bool)GetValue(UseHistoryProperty); set => SetValue(UseHistoryProperty, value); }
        /// <summary>Gets or sets the positive bounded visible duration; EndTime remains the right period boundary.</summary>
        [Category("Comportement"), Description("Durée visible, strictement positive et au plus 3 660 jours."), DefaultValue(typeof(TimeSpan), "00:10:00")]
        public TimeSpan VisibleDuration { get => (TimeSpan)GetValue(VisibleDurationProperty); set => SetValue(VisibleDurationProperty, value); }
        /// <summary>Gets or sets the bounded current-time window kept by every live series; archive loading intentionally ignores it.</summary>
        [Category("Données"), Description("Durée de conservation des mesures en direct du graphique, sans effet sur les fichiers ni la source."), DefaultValue(typeof(TimeSpan), "01:00:00")]
        public TimeSpan RetentionDuration { get => (TimeSpan)GetValue(RetentionDurationProperty); set => SetValue(RetentionDurationProperty, value); }
        /// <summary>Gets or sets the minimum elapsed time between live value samples.</summary>
        [Category("Données"), Description("Intervalle d'échantillonnage de Value, au moins 10 ms. Sans effet sur la cadence des sources Traceability.")]
        [DefaultValue(typeof(TimeSpan), "00:00:00.100")]
        public TimeSpan SamplingInterval { get => (TimeSpan)GetValue(SamplingIntervalProperty); set => SetValue(SamplingIntervalProperty, value); }
        /// <summary>Gets or sets the dispatcher-based visual refresh interval.</summary>
        [Category("Comportement"), Description("Intervalle de rafraîchissement visuel, au moins 10 ms."), DefaultValue(typeof(TimeSpan), "00:00:00.100")]
        public TimeSpan RefreshInterval { get => (TimeSpan)GetValue(RefreshIntervalProperty); set => SetValue(RefreshIntervalProperty, value); }
        /// <summary>Gets or sets the per-series archive point limit; CurveView never represents a truncated set as complete.</summary>
        [Category("Données"), Description("Limite de points par série et par historique, entre 2 et 1 000 000. Une archive trop grande échoue sans tronquage."), DefaultValue(20000)]
        public int MaxPointsPerSeries { get => (int)GetValue(MaxPointsPerSeriesProperty); set => SetValue(MaxPointsPerSeriesProperty, value); }
        /// <summary>Gets or sets the inclusive time-window start.</summary>
        [Category("Données"), Description("Début inclus de la période visible ; initialisé à dix minutes avant la date courante.")]
        public DateTime StartTime { get => (DateTime)GetValue(StartTimeProperty); set => SetValue(StartTimeProperty, value); }
        /// <summary>Gets or sets the inclusive time-window end.</summary>
        [Category("Données"), Description("Fin incluse de la période visible ; initialisée à la date courante.")]
        public DateTime EndTime { get => (DateTime)GetValue(EndTimeProperty); set => SetValue(EndTimeProperty, value); }
        /// <summary>Gets or sets time-axis division spacing; zero chooses a readable automatic step.</summary>
        [Category("Apparence"), Description("Pas des divisions temporelles ; zéro choisit automatiquement un pas lisible. Au plus 200 divisions."), DefaultValue(typeof(TimeSpan), "00:00:00")]
        public TimeSpan TimeDivision { get => (TimeSpan)GetValue(TimeDivisionProperty); set => SetValue(TimeDivisionProperty, value); }
        /// <summary>Gets or sets Y-division spacing in the unit of each axis; zero chooses automatic ticks.</summary>
        [Category("Apparence"), Description("Pas des divisions Y dans l'unité de chaque axe ; zéro utilise un pas automatique. Au plus 200 divisions."), DefaultValue(0d)]
        public double ValueDivision { get => (double)GetValue(ValueDivisionProperty); set => SetValue(ValueDivisionProperty, value); }
        /// <summary>Gets or sets the series targeted by archive-file loading; null is allowed when no eligible series exists.</summary>
        [Category("Données"), Description("Série destinée à la commande d'ouverture de fichiers d'archives."), DefaultValue(null)]
        public CurveSeries? SelectedSeries { get => (CurveSeries?)GetValue(SelectedSeriesProperty); set => SetValue(SelectedSeriesProperty, value); }
        /// <summary>Gets whether any archive load or file parsing is currently active.</summary>
        [Browsable(false)]
        public bool IsLoading => (bool)GetValue(IsLoadingProperty);
        /// <summary>Gets the last display or load error without throwing from internal drawing or timer paths.</summary>
        [Browsable(false)]
        public string ErrorText => (string)GetValue(ErrorTextProperty);
        /// <summary>Gets the command that moves backward by one visible-duration window.</summary>
        [Browsable(false)]
        public ICommand? PreviousCommand { get; }
        /// <summary>Gets the command that moves forward by one duration, never beyond DateTime.MaxValue.</summary>
        [Browsable(false)]
        public ICommand? NextCommand { get; }
        /// <summary>Gets the command that re-enables automatic live following without clearing new samples.</summary>
        [Browsable(false)]
        public ICommand? LiveCommand { get; }
        /// <summary>Gets the command that loads the current period from all eligible archive sources.</summary>
        [Browsable(false)]
        public ICommand? LoadHistoryCommand { get; }
        /// <summary>Gets the command that opens user-selected files, capped at 3661, for the selected series.</summary>
        [Browsable(false)]
        public ICommand? OpenHistoryCommand { get; }
        /// <summary>Gets the command that requests cancellation of the current archive operation.</summary>
        [Browsable(false)]
        public ICommand? CancelLoadCommand { get; }
        /// <summary>
        /// Snapshot of the displayed series with nulls and duplicates removed. Each access builds a
        /// new array from the collection, so code that reads it twice can see different contents if
        /// the collection changed in between.
        /// </summary>
        internal CurveSeries[] CurrentSeries => (DisplayedSeries ?? Enumerable.Empty<CurveSeries>()).Where(series => series != null).Distinct().ToArray();
        /// <summary>
        /// Logical children are exactly the synchronized series, which lets bindings and resource
        /// lookups inside a series resolve through this control.
        /// </summary>
        protected override global::System.Collections.IEnumerator LogicalChildren => logicalSeries.GetEnumerator();

        /// <summary>Loads the given period from every displayed series that has an archive source.</summary>
        public Task LoadHistoryAsync(DateTime start, DateTime end, CancellationToken cancellationToken = default) {
            // Must be called on the control's dispatcher. Only displayed series with a non-null
            // `Source` take part, and `LoadCoreAsync` rejects an empty target list.
            VerifyAccess();
            CurveSeries[] targets = CurrentSeries.Where(series => series.Source != null).ToArray();
            return LoadCoreAsync(targets, null, start, end, cancellationToken);
        }

        /// <summary>Loads archive files, at most 3661, for one displayed series over the given period.</summary>
        public Task LoadSeriesHistoryAsync(CurveSeries series, IEnumerable<string> files, DateTime start, DateTime end, CancellationToken cancellationToken = default) {
            VerifyAccess();
            // The series must currently be displayed and have an archive source; otherwise the
            // call fails before any load state changes.
            if (series == null || series.Source == null || !CurrentSeries.Contains(series)) throw new ArgumentException("series");
            if (files == null) throw new ArgumentNullException("files");
            // The file list is cut to its first 3661 entries without error and copied into an
            // array, so later changes to the caller's sequence do not affect the load.
            return LoadCoreAsync([series], files.Take(3661).ToArray(), start, end, cancellationToken);
        }

        /// <summary>
        /// Shared change callback for almost every property of the control. Each branch tests which
        /// property changed, and the final redraw runs for all of them.
        /// </summary>
        private static void OnConfigurationChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args) {
            CurveView view = (CurveView)sender;
            // Whenever either series property changes, the shown collection is recomputed, logical
            // children are synced immediately, and the change subscription is moved to the new
            // collection. Attach and detach only run when loaded, because `OnLoaded` does them
            // otherwise.
            if (args.Property == SeriesProperty || args.Property == SeriesSourceProperty) {
                IEnumerable<CurveSeries>? displayed = view.SeriesSource ?? view.Series;
                view.SetValue(DisplayedSeriesPropertyKey, displayed);
                view.SynchronizeLogicalSeries();
                view.ObserveCollection(displayed as System.Collections.Specialized.INotifyCollectionChanged);
                if (view.IsLoaded) view.SynchronizeSeries();
            }
            // Only user writes are handled here. Internal writes from `SetPeriod` or
            // `SetNavigationPeriod` set `changingPeriod` and must not turn off following or
            // recompute the other bounds.
            if (!view.changingPeriod) {
                // A new duration keeps `EndTime` and moves `StartTime`. For example, with
                // `EndTime` 12:00 and a duration set to 5 minutes, `StartTime` becomes 11:55.
                if (args.Property == VisibleDurationProperty) {
                    view.SetPeriod(view.EndTime, view.VisibleDuration);
                } else if (args.Property == StartTimeProperty || args.Property == EndTimeProperty) {
                    view.SetCurrentValue(FollowLatestProperty, false);
                    if (view.EndTime > view.StartTime && view.EndTime - view.StartTime <= TimeSpan.FromDays(3660)) { view.changingPeriod = true; view.SetCurrentValue(VisibleDurationProperty, view.EndTime - view.StartTime); view.changingPeriod = false; }
                }
            }
            // Applies a new refresh interval to the timer, whether it is running or not.
            if (view.timer != null && args.Property == RefreshIntervalProperty) view.timer.Interval = view.RefreshInterval;
            // Switching between live and archive data discards every Y zoom, because the stored
            // ranges belong to the other data set.
            if (args.Property == UseHistoryProperty) view.RestoreYAxis();
            // Skipped during internal period writes; `SetPeriod` and `SetNavigationPeriod` refresh
            // the commands once after all their writes.
            if (!view.changingPeriod) view.UpdateArchiveCommands();
            // Layout and series-membership changes can change how bands are arranged, so they need
            // a new measure pass as well as a redraw.
            if (args.Property == LayoutProperty || args.Property == SeriesProperty || args.Property == SeriesSourceProperty) view.surface?.InvalidateMeasure();
            // Statistics depend on the selection, the window, the data mode and the displayed set.
            // They are skipped during internal writes, where the writer recalculates them
            // afterwards.
            if (!view.changingPeriod && (args.Property == SelectedSeriesProperty || args.Property == StartTimeProperty || args.Property == EndTimeProperty || args.Property == UseHistoryProperty || args.Property == SeriesProperty || args.Property == SeriesSourceProperty)) view.UpdateSelectedStatistics();
            view.surface?.InvalidateVisual();
        }

        /// <summary>
        /// Always unsubscribes the previous collection before storing the new one, so repeated
        /// calls with the same collection never leave two handlers. Subscription only happens while
        /// loaded; `OnLoaded` calls this again.
        /// </summary>
        private void ObserveCollection(System.Collections.Specialized.INotifyCollectionChanged? collection) {
            if (observedCollection != null) observedCollection.CollectionChanged -= OnCollectionChanged;
            observedCollection = collection;
            if (observedCollection != null && IsLoaded) observedCollection.CollectionChanged += OnCollectionChanged;
        }

        /// <summary>
        /// Brings attachment in line with the displayed collection. It runs on load, on collection
        /// changes, on series-property changes while loaded, and on every `Refresh` while loaded,
        /// which also catches changes in a `SeriesSource` that raises no notifications.
        /// </summary>
        private void SynchronizeSeries() {
            SynchronizeLogicalSeries();
            CurveSeries[] current = CurrentSeries;
            // Series that are no longer displayed are unsubscribed, detached and removed;
            // `ToArray` lets the set be changed while the loop runs.
            foreach (CurveSeries series in attached.Except(current).ToArray()) { series.ConfigurationChanged -= OnSeriesChanged; series.Detach(); attached.Remove(series); }
            // Newly displayed series are attached before their change event is subscribed, and
            // each is recorded so it is attached only once.
            foreach (CurveSeries series in current.Where(series => !attached.Contains(series))) { series.Attach(this); series.ConfigurationChanged += OnSeriesChanged; attached.Add(series); }
            // Keeps the selection on a displayed series. If the selected series left the display,
            // the first displayed series is chosen, or null when none is shown.
            if (SelectedSeries == null || !current.Contains(SelectedSeries)) SetCurrentValue(SelectedSeriesProperty, current.FirstOrDefault());
            UpdateArchiveCommands();
        }

        /// <summary>
        /// Both archive commands are disabled while loading or when the window is not positive and
        /// at most 3660 days. Loading everything needs any displayed series with a source; opening
        /// files needs a selected series that is still displayed and has a source.
        /// </summary>
        private void UpdateArchiveCommands() {
            bool validPeriod = EndTime > StartTime && EndTime - StartTime <= TimeSpan.FromDays(3660);
            bool allArchives = !IsLoading && validPeriod && CurrentSeries.Any(series => series.Source != null);
            bool selectedArchive = !IsLoading && validPeriod && SelectedSeries?.Source != null && CurrentSeries.Contains(SelectedSeries);
            if (canLoadArchives != allArchives) { canLoadArchives = allArchives; (LoadHistoryCommand as IRelayCommand)?.NotifyCanExecuteChanged(); }
            if (canOpenArchives != selectedArchive) { canOpenArchives = selectedArchive; (OpenHistoryCommand as IRelayCommand)?.NotifyCanExecuteChanged(); }
        }

        /// <summary>
        /// Adds and removes logical children to match `CurrentSeries`; departing series are
        /// collected into an array before the set is modified.
        /// </summary>
        private void SynchronizeLogicalSeries() {
            CurveSeries[] current = CurrentSeries;
            foreach (CurveSeries series in logicalSeries.Except(current).ToArray()) { RemoveLogicalChild(series); logicalSeries.Remove(series); }
            foreach (CurveSeries series in current.Where(series => !logicalSeries.Contains(series))) {
                // A series can be the logical child of only one view, so a series already parented
                // elsewhere makes the property change throw.
                if (series.Parent != null && series.Parent != this) throw new InvalidOperationException(ResCurveView.SharedSeries);
                AddLogicalChild(series);
                logicalSeries.Add(series);
            }
        }

        /// <summary>
        /// Writes `EndTime` first, then `StartTime` as end minus duration, floored at tick 0 and
        /// keeping the end's `DateTimeKind`. For example, an end at tick 100 with a duration of 300
        /// ticks gives a start at tick 0. `VisibleDuration` itself is not written, and
        /// `try/finally` resets the flag even if a write throws.
        /// </summary>
        private void SetPeriod(DateTime end, TimeSpan duration) {
            changingPeriod = true;
            try {
                SetCurrentValue(EndTimeProperty, end);
                SetCurrentValue(StartTimeProperty, new DateTime(Math.Max(0L, end.Ticks - duration.Ticks), end.Kind));
            } finally { changingPeriod = false; }
            UpdateArchiveCommands();
            UpdateSelectedStatistics();
        }

        /// <summary>
        /// Moves the window by one whole duration and stops following. Going forward is capped at
        /// `DateTime.MaxValue`, and the sum cannot overflow a long because the duration is at most
        /// 3660 days. Going back keeps the end at least one duration after tick 0, so the start
        /// stays non-negative. Example: end 12:00, duration 10 minutes, direction -1 gives a window
        /// of 11:40 to 11:50.
        /// </summary>
        private void ShiftPeriod(int direction) {
            SetCurrentValue(FollowLatestProperty, false);
            long ticks = direction > 0 ? Math.Min(DateTime.MaxValue.Ticks, EndTime.Ticks + VisibleDuration.Ticks) : Math.Max(VisibleDuration.Ticks, EndTime.Ticks - VisibleDuration.Ticks);
            SetPeriod(new DateTime(ticks, EndTime.Kind), VisibleDuration);
        }

        /// <inheritdoc />
        protected override void OnKeyDown(KeyEventArgs e) {
            base.OnKeyDown(e);
            // Keys are only handled when the control itself has focus, not a child such as a
            // toolbar button, and the surface gets the first chance to handle them.
            if (ReferenceEquals(e.OriginalSource, this) && surface != null && surface.HandleNavigationKey(e)) return;
            if (!ReferenceEquals(e.OriginalSource, this)) return;
            // Left and Right shift the window only when X interaction is allowed. End always
            // returns to live mode.
            if (InteractionAxes.HasFlag(CurveAxes.X) && (e.Key == Key.Left || e.Key == Key.Right)) { ShiftPeriod(e.Key == Key.Left ? -1 : 1); e.Handled = true; }
            else if (e.Key == Key.End) { GoLive(); e.Handled = true; }
        }

        /// <summary>
        /// Runs one archive load for the given series; `files` is passed unchanged to each source.
        /// Both argument checks throw before any state changes, so a rejected call leaves the
        /// current load running.
        /// </summary>
        private async Task LoadCoreAsync(CurveSeries[] targets, string[]? files, DateTime start, DateTime end, CancellationToken token) {
            if (end <= start || end - start > TimeSpan.FromDays(3660)) throw new ArgumentException(ResCurveView.InvalidPeriodOrSource);
            if (targets.Length == 0) throw new ArgumentException(ResCurveView.NoTraceabilitySource);
            // Abandons any earlier request: the counter marks it as stale, and its source is
            // cancelled before this one takes over.
            ++historyRequestId;
            historyCancellation?.Cancel();
            // The linked source is cancelled either by the caller's token or by this view, and its
            // token is passed to every read.
            CancellationTokenSource operation = CancellationTokenSource.CreateLinkedTokenSource(token);
            try {
                // Ownership of `historyCancellation` decides who may clear `IsLoading` later; the
                // commands are disabled at once because `IsLoading` is now true.
                historyCancellation = operation;
                SetValue(IsLoadingPropertyKey, true);
                SetValue(ErrorTextPropertyKey, string.Empty);
                UpdateArchiveCommands();
                // Sources are captured at the start, so a series whose `Source` is replaced during
                // an await can be recognized and the load abandoned.
                ITraceabilityHistorySource?[] sources = targets.Select(series => series.Source).ToArray();
                int maximum = MaxPointsPerSeries;
                List<CurveSample[]> prepared = new();
                // Caches results by source instance, so series sharing one source reuse a single
                // read.
                Dictionary<ITraceabilityHistorySource, IReadOnlyList<TraceabilitySnapshot>> fileResults = new(new HistorySourceReferenceComparer());
                for (int i = 0; i < targets.Length; ++i) {
                    ITraceabilityHistorySource? source = sources[i];
                    if (source == null) throw new ArgumentException(ResCurveView.InvalidPeriodOrSource);
                    if (!fileResults.TryGetValue(source, out IReadOnlyList<TraceabilitySnapshot>? result)) {
                        // While this read is awaited, the collection, the sources or this
                        // operation can change; the checks below run after every await.
                        result = await source.ReadHistoryAsync(start, end, maximum, files, operation.Token);
                        fileResults.Add(source, result);
                    }
                    operation.Token.ThrowIfCancellationRequested();
                    // A series that is no longer displayed, or whose source was replaced, makes
                    // the whole load end as a cancellation rather than publish stale data.
                    if (!CurrentSeries.Contains(targets[i]) || !ReferenceEquals(sources[i], targets[i].Source)) throw new OperationCanceledException(operation.Token);
                    // Each series converts the raw snapshots into its own samples before anything
                    // is published.
                    prepared.Add(targets[i].PrepareHistory(result));
                }
                operation.Token.ThrowIfCancellationRequested();
                // Checked again for every target, because series processed earlier may have
                // changed during later reads.
                for (int i = 0; i < targets.Length; ++i) if (!CurrentSeries.Contains(targets[i]) || !ReferenceEquals(sources[i], targets[i].Source)) throw new OperationCanceledException(operation.Token);
                // Possibly large file reads and series parsing are outside this synchronous publication block.
                for (int i = 0; i < targets.Length; ++i) targets[i].SetHistory(prepared[i]);
                // Shows exactly the loaded period in archive mode. Setting the duration first
                // makes the callback move `StartTime` relative to the old end; `SetPeriod` then
                // sets both bounds from the loaded end. Setting `UseHistory` also clears the Y
                // zoom through the callback.
                SetCurrentValue(FollowLatestProperty, false);
                SetCurrentValue(VisibleDurationProperty, end - start);
                SetPeriod(end, end - start);
                SetCurrentValue(UseHistoryProperty, true);
                UpdateSelectedStatistics();
                RestoreYAxis();
                surface?.InvalidateVisual();
            } finally {
                // Only the operation that still owns the cancellation source clears `IsLoading`; a
                // newer load that replaced it keeps its own loading state. The linked source is
                // always disposed.
                if (ReferenceEquals(historyCancellation, operation)) {
                    historyCancellation = null;
                    SetValue(IsLoadingPropertyKey, false);
                    UpdateArchiveCommands();
                }
                operation.Dispose();
            }
        }

        /// <summary>
        /// `requestId` is read again after `LoadHistoryAsync` returns, when the counter has already
        /// been incremented for this load, unless validation failed first. An error or cancellation
        /// is then reported only if no newer request or abandonment has happened since.
        /// </summary>
        private async Task LoadFromToolbarAsync() {
            long requestId = historyRequestId;
            try { Task load = LoadHistoryAsync(StartTime, EndTime); requestId = historyRequestId; await load; } catch (OperationCanceledException) { if (requestId == historyRequestId) SetValue(ErrorTextPropertyKey, ResCurveView.Cancelled); } catch (Exception error) { if (requestId == historyRequestId) SetValue(ErrorTextPropertyKey, string.Format(ResCurveView.LoadFailed, error.Message)); }
        }

        /// <summary>
        /// Reports a missing source without opening the dialog. A dismissed dialog returns
        /// silently, and the chosen files go through `LoadSeriesHistoryAsync`, which re-validates
        /// the series.
        /// </summary>
        private async Task OpenFromToolbarAsync() {
            if (SelectedSeries?.Source == null) { SetValue(ErrorTextPropertyKey, ResCurveView.NoTraceabilitySource); return; }
            Microsoft.Win32.OpenFileDialog dialog = new() { Multiselect = true, Filter = ResCurveView.ArchiveFilter, Title = ResCurveView.OpenArchives };
            if (dialog.ShowDialog() != true) return;
            long requestId = historyRequestId;
            try { Task load = LoadSeriesHistoryAsync(SelectedSeries, dialog.FileNames, StartTime, EndTime); requestId = historyRequestId; await load; } catch (OperationCanceledException) { if (requestId == historyRequestId) SetValue(ErrorTextPropertyKey, ResCurveView.Cancelled); } catch (Exception error) { if (requestId == historyRequestId) SetValue(ErrorTextPropertyKey, string.Format(ResCurveView.LoadFailed, error.Message)); }
        }

        /// <summary>
        /// Subscribes to the shown collection, attaches the series, starts the timer with the
        /// current interval, and runs one tick at once so the first frame does not wait a full
        /// interval.
        /// </summary>
        private void OnLoaded(object sender, RoutedEventArgs args) {
            ObserveCollection(DisplayedSeries as System.Collections.Specialized.INotifyCollectionChanged);
            SynchronizeSeries();
            timer.Interval = RefreshInterval;
            timer.Start();
            OnTick(this, EventArgs.Empty);
        }

        /// <summary>
        /// Stops the timer and surface input, abandons any archive load, drops the collection
        /// subscription and detaches every series. Logical children stay in place, and `OnLoaded`
        /// rebuilds the rest.
        /// </summary>
        private void OnUnloaded(object sender, RoutedEventArgs args) {
            timer.Stop();
            surface?.DisconnectInput();
            ++historyRequestId;
            historyCancellation?.Cancel();
            ObserveCollection(null);
            foreach (CurveSeries series in attached) { series.ConfigurationChanged -= OnSeriesChanged; series.Detach(); }
            attached.Clear();
        }

        /// <summary>
        /// `VerifyAccess` throws when the collection raises its change event from another thread,
        /// enforcing the rule that only the view's dispatcher may modify `Series`.
        /// </summary>
        private void OnCollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs args) { VerifyAccess(); SynchronizeSeries(); surface?.InvalidateMeasure(); surface?.InvalidateVisual(); }

        /// <summary>
        /// A source change affects archive-command enablement; visibility or band changes affect
        /// the band arrangement and need a new measure. Every series change redraws.
        /// </summary>
        private void OnSeriesChanged(object? sender, DependencyPropertyChangedEventArgs args) {
            if (args.Property == CurveSeries.SourceProperty) UpdateArchiveCommands();
            if (args.Property == CurveSeries.IsVisibleProperty || args.Property == CurveSeries.BandKeyProperty) surface?.InvalidateMeasure();
            surface?.InvalidateVisual();
        }

        /// <summary>
        /// Exceptions from a refresh are shown in `ErrorText` instead of escaping the dispatcher
        /// timer; the next tick tries again.
        /// </summary>
        private void OnTick(object? sender, EventArgs args) {
            try { Refresh(); } catch (Exception error) { SetValue(ErrorTextPropertyKey, string.Format(ResCurveView.DisplayFailed, error.Message)); }
        }

        /// <summary>Refreshes the displayed series and redraws without blocking on source I/O.</summary>
        public void Refresh() {
            VerifyAccess();
            if (IsLoaded) SynchronizeSeries();
            DateTime now = DateTime.Now;
            // Samples are taken on ticks that come at least one `SamplingInterval` after the last
            // sample, measured from that tick. With a 100 ms refresh and a 250 ms interval, ticks
            // at 0, 100, 200 and 300 ms sample at 0 and 300 ms.
            bool sample = now - lastSample >= SamplingInterval;
            if (sample) lastSample = now;
            // Each series gets the same timestamp, sampling decision, retention window and point
            // cap, so all curves advance together.
            foreach (CurveSeries series in CurrentSeries) series.Update(now, sample, RetentionDuration, MaxPointsPerSeries);
            // In live following mode the window slides to end now, and `SetPeriod` also refreshes
            // statistics. Otherwise the window stays put, but statistics are still recomputed
            // because new samples may have arrived.
            if (FollowLatest && !UseHistory) SetPeriod(now, VisibleDuration);
            else UpdateSelectedStatistics();
            surface?.InvalidateVisual();
        }

        /// <summary>Switches back to live mode, recomputes StartTime from the current system time, and never clears retained samples.</summary>
        public void GoLive() {
            VerifyAccess();
            ++historyRequestId;
            historyCancellation?.Cancel();
            SetValue(ErrorTextPropertyKey, string.Empty);
            SetCurrentValue(UseHistoryProperty, false);
            SetCurrentValue(FollowLatestProperty, true);
            SetPeriod(DateTime.Now, VisibleDuration);
            Refresh();
        }

        /// <summary>Gets or sets the number of explicit visual time-axis divisions; zero preserves the existing automatic time spacing.</summary>
        [Category("Apparence"), Description("Nombre de divisions temporelles ; zéro conserve le pas temporel existant."), DefaultValue(0)]
        public int TimeDivisionCount { get => (int)GetValue(TimeDivisionCountProperty); set => SetValue(TimeDivisionCountProperty, value); }
        /// <summary>Gets or sets the number of explicit visual value divisions applied to each Y axis; zero preserves automatic spacing.</summary>
        [Category("Apparence"), Description("Nombre de divisions des valeurs sur chaque axe Y ; zéro conserve le pas existant."), DefaultValue(0)]
        public int ValueDivisionCount { get => (int)GetValue(ValueDivisionCountProperty); set => SetValue(ValueDivisionCountProperty, value); }
        /// <summary>Gets or sets the axes zoomed and panned by mouse, keyboard and touch.</summary>
        [Category("Comportement"), Description("Axes manipulés par la souris, le clavier et le tactile."), DefaultValue(CurveAxes.Both)]
        public CurveAxes InteractionAxes { get => (CurveAxes)GetValue(InteractionAxesProperty); set => SetValue(InteractionAxesProperty, value); }
        /// <summary>Gets or sets the readout cursor line and nearest visible series point visibility.</summary>
        [Category("Comportement"), Description("Affiche le curseur vertical et les valeurs à l'heure pointée."), DefaultValue(true)]
        public bool IsCursorEnabled { get => (bool)GetValue(IsCursorEnabledProperty); set => SetValue(IsCursorEnabledProperty, value); }
        /// <summary>Gets or sets the vertical readout cursor brush.</summary>
        [Category("Apparence"), Description("Brosse de la ligne verticale de lecture des courbes.")]
        public Brush? CursorBrush { get => (Brush?)GetValue(CursorBrushProperty); set => SetValue(CursorBrushProperty, value); }
        /// <summary>Gets the command that restores the time bounds from the retained visible series.</summary>
        [Browsable(false)] public ICommand? RestoreXAxisCommand { get; }
        /// <summary>Gets the offered command that clears every per-series Y viewport and returns to complete bounds.</summary>
        [Browsable(false)] public ICommand? RestoreYAxisCommand { get; }

        /// <summary>Zooms the selected axes around the center of the view.</summary>
        public void Zoom(double factor, CurveAxes axes) {
            // Factors above 1 narrow the view and factors below 1 widen it, within 1e-6 to 1e6. Y
            // zoom needs the surface's navigation frames and throws without them. When frames
            // exist the surface handles both axes; otherwise an X-only request falls back to time
            // zooming around the window's center.
            VerifyAccess(); ValidateFactor(factor); ValidateAxes(axes);
            if ((axes & CurveAxes.Y) != 0 && (surface == null || !surface.HasNavigationFrames)) throw new InvalidOperationException(ResCurveView.NavigationNotReady);
            if (surface != null && surface.HasNavigationFrames) surface.ZoomView((axes & CurveAxes.X) != 0 ? factor : 1d, (axes & CurveAxes.Y) != 0 ? factor : 1d, null);
            else if ((axes & CurveAxes.X) != 0) ZoomTime(factor, .5d);
        }

        /// <summary>Pans the view by fractions of its width and height.</summary>
        public void Pan(double xFraction, double yFraction) {
            // Fractions are measured in view widths and heights. A vertical pan needs navigation
            // frames; without them only the time axis moves.
            VerifyAccess(); ValidateFraction(xFraction, nameof(xFraction)); ValidateFraction(yFraction, nameof(yFraction));
            if (yFraction != 0 && (surface == null || !surface.HasNavigationFrames)) throw new InvalidOperationException(ResCurveView.NavigationNotReady);
            if (surface != null && surface.HasNavigationFrames) surface.PanView(xFraction, yFraction, null);
            else PanTime(xFraction);
        }

        /// <summary>Restores X from retained visible series only and stops live following.</summary>
        public void RestoreXAxis() {
            // Uses the samples of the current mode for visible series only, taking the first and
            // last element of each array as its earliest and latest times. When no visible series
            // has samples, the window is left unchanged.
            VerifyAccess();
            DateTime? first = null; DateTime? last = null;
            foreach (CurveSeries series in CurrentSeries.Where(series => series.IsVisible)) {
                CurveSample[] samples = series.GetSamples(UseHistory);
                if (samples.Length == 0) continue;
                first = !first.HasValue || samples[0].Timestamp < first.Value ? samples[0].Timestamp : first;
                last = !last.HasValue || samples[^1].Timestamp > last.Value ? samples[^1].Timestamp : last;
            }
            if (first.HasValue && last.HasValue) {
                // The span is clamped between one second and the 3660-day maximum, and the window
                // normally ends at the last sample. Samples from 10:00:00 to 10:00:00.5 give a
                // one-second window ending at 10:00:00.5.
                long span = Math.Max(TimeSpan.TicksPerSecond, Math.Min(MaximumWindowTicks, last.Value.Ticks - first.Value.Ticks));
                long start = Math.Max(0, last.Value.Ticks - span);
                long latest = last.Value.Ticks - first.Value.Ticks;
                // When every sample shares one instant, the one-second window is centered on it:
                // samples at 10:00:00 give 09:59:59.5 to 10:00:00.5, clamped to the valid tick
                // range.
                if (latest == 0) start = Math.Max(0, Math.Min(DateTime.MaxValue.Ticks - span, first.Value.Ticks - span / 2));
                SetNavigationPeriod(start, span);
            }
        }

        /// <summary>Clears all per-series Y viewports so each axis returns to its complete current bounds.</summary>
        public void RestoreYAxis() { VerifyAccess(); YViewports.Clear(); surface?.InvalidateVisual(); }

        /// <summary>Returns the exact, stepped or interpolated value of each visible series at the given time.</summary>
        public IReadOnlyList<CurveReading> GetReadingsAt(DateTime timestamp) {
            VerifyAccess();
            // Returns one reading per visible displayed series, in display order.
            return CurrentSeries.Where(series => series.IsVisible).Select(series => ReadSeries(series, timestamp)).ToArray();
        }

        /// <summary>
        /// Binary search over samples ordered by timestamp. An exact match returns that sample's
        /// value, which may be null. Between two samples the result depends on the series mode: a
        /// step series holds the previous value, and an interpolated series needs non-null values
        /// on both sides. Before the first sample, or after a gap (null), no value is returned.
        /// </summary>
        internal CurveReading ReadSeries(CurveSeries series, DateTime timestamp, CurveSample[]? cachedPoints = null) {
            CurveSample[] points = cachedPoints ?? series.GetSamples(UseHistory);
            int index = Array.BinarySearch(points, new CurveSample(timestamp, null), CurveSample.TimestampComparer);
            if (index >= 0) return new CurveReading(series, timestamp, points[index].Value, false);
            index = ~index;
            if (index == 0 || !points[index - 1].Value.HasValue) return new CurveReading(series, timestamp, null, false);
            // Step series hold the previous value even after the last sample, whereas interpolated
            // series return null past the end.
            if (series.UsesSteps) return new CurveReading(series, timestamp, points[index - 1].Value, false);
            if (index >= points.Length || !points[index].Value.HasValue) return new CurveReading(series, timestamp, null, false);
            // The timestamp lies strictly between the two neighbors, so the divisor is positive.
            // Example: (10:00, 2) and (10:10, 6) read at 10:05 give ratio 0.5 and value 4, flagged
            // as interpolated.
            double ratio = (double)(timestamp.Ticks - points[index - 1].Timestamp.Ticks) / (points[index].Timestamp.Ticks - points[index - 1].Timestamp.Ticks);
            double value = points[index - 1].Value!.Value * (1 - ratio) + points[index].Value!.Value * ratio;
            return new CurveReading(series, timestamp, value, true);
        }

        /// <summary>
        /// `anchor` is the fraction of the window that stays fixed: 0 keeps the start, 1 keeps the
        /// end. A 10:00 to 10:10 window zoomed by 2 around 0.5 becomes 10:02:30 to 10:07:30. The
        /// new span is at least one tick and at most the maximum window, and decimal keeps tick
        /// counts around 6e17 exact where a double would round them.
        /// </summary>
        internal void ZoomTime(double factor, double anchor) {
            if (EndTime <= StartTime || factor == 1) return;
            long span = EndTime.Ticks - StartTime.Ticks;
            long next = (long)Math.Max(1, Math.Min((double)MaximumWindowTicks, span / factor));
            decimal start = StartTime.Ticks + (decimal)(span - next) * (decimal)anchor;
            SetNavigationPeriod((long)Math.Max(0m, Math.Min(DateTime.MaxValue.Ticks - next, start)), next);
        }

        /// <summary>
        /// Shifts the whole window by a fraction of its width, later for positive values: 0.1 of a
        /// 10-minute window moves it one minute. The start is clamped so that the window stays
        /// within the valid tick range.
        /// </summary>
        internal void PanTime(double fraction) {
            if (EndTime <= StartTime || fraction == 0) return;
            long span = EndTime.Ticks - StartTime.Ticks;
            decimal start = StartTime.Ticks + (decimal)span * (decimal)fraction;
            SetNavigationPeriod((long)Math.Max(0m, Math.Min(DateTime.MaxValue.Ticks - span, start)), span);
        }

        /// <summary>
        /// Any navigation abandons a pending archive load and stops following. Duration and both
        /// bounds are written under the flag, so the change callback does not recompute one from
        /// another.
        /// </summary>
        private void SetNavigationPeriod(long start, long span) {
            ++historyRequestId;
            historyCancellation?.Cancel();
            changingPeriod = true;
            try { SetCurrentValue(FollowLatestProperty, false); SetCurrentValue(VisibleDurationProperty, TimeSpan.FromTicks(span)); SetCurrentValue(StartTimeProperty, new DateTime(start, EndTime.Kind)); SetCurrentValue(EndTimeProperty, new DateTime(start + span, EndTime.Kind)); }
            finally { changingPeriod = false; }
            UpdateArchiveCommands();
            surface?.InvalidateVisual();
        }

        /// <summary>
        /// Accepts finite factors from 1e-6 to 1e6.
        /// </summary>
        private static void ValidateFactor(double factor) { if (double.IsNaN(factor) || double.IsInfinity(factor) || factor < 1e-6 || factor > 1e6) throw new ArgumentOutOfRangeException(nameof(factor)); }
        /// <summary>
        /// Accepts finite fractions whose magnitude is at most 1e6.
        /// </summary>
        private static void ValidateFraction(double fraction, string name) { if (double.IsNaN(fraction) || double.IsInfinity(fraction) || Math.Abs(fraction) > 1e6) throw new ArgumentOutOfRangeException(name); }
        /// <summary>
        /// Rejects any bit outside the X and Y flags.
        /// </summary>
        private static void ValidateAxes(CurveAxes axes) { if ((axes & ~CurveAxes.Both) != 0) throw new ArgumentOutOfRangeException(nameof(axes)); }

        /// <summary>Shows calculated statistics for SelectedSeries.</summary>
        [Category("Apparence"), Description("Affiche les statistiques de la série sélectionnée."), DefaultValue(false)]
        public bool ShowStatistics { get => (bool)GetValue(ShowStatisticsProperty); set => SetValue(ShowStatisticsProperty, value); }
        /// <summary>Chooses visible live/archive range or all samples currently held by caches and live retention buffers.</summary>
        [Category("Données"), Description("Étendue utilisée pour les statistiques dans le mode direct ou archives courant."), DefaultValue(CurveStatisticsScope.VisiblePeriod)]
        public CurveStatisticsScope StatisticsScope { get => (CurveStatisticsScope)GetValue(StatisticsScopeProperty); set => SetValue(StatisticsScopeProperty, value); }
        /// <summary>Gets the selected-series statistics displayed in the legend when enabled.</summary>
        [Browsable(false)] public CurveStatistics SelectedSeriesStatistics => (CurveStatistics)GetValue(SelectedSeriesStatisticsProperty);

        /// <summary>Calculates statistics for a displayed series over the current statistics scope.</summary>
        public CurveStatistics GetStatistics(CurveSeries series) {
            // The series must be displayed. The visible-period scope uses the current bounds and
            // returns empty statistics for an inverted window; the retained scope passes null
            // bounds to cover everything the series holds in the current mode.
            VerifyAccess();
            if (series == null || !CurrentSeries.Contains(series)) throw new ArgumentException("series");
            return StatisticsScope == CurveStatisticsScope.VisiblePeriod
                ? EndTime < StartTime ? CurveStatistics.Empty : series.GetStatistics(UseHistory, StartTime, EndTime)
                : series.GetStatistics(UseHistory, null, null);
        }

        private void UpdateSelectedStatistics() {
            // With no selection, or a selected series that is not displayed, the statistics are
            // empty.
            CurveStatistics value = SelectedSeries != null && CurrentSeries.Contains(SelectedSeries) ? GetStatistics(SelectedSeries) : CurveStatistics.Empty;
            CurveStatistics current = SelectedSeriesStatistics;
            // This runs on every tick, so the property is only replaced when a statistic actually
            // differs; identical values raise no change notification.
            if (current.Count == value.Count && current.LastValue == value.LastValue && current.LastTimestamp == value.LastTimestamp && current.Minimum == value.Minimum && current.Maximum == value.Maximum && current.Average == value.Average) return;
            SetValue(SelectedSeriesStatisticsPropertyKey, value);
        }

        /// <summary>
        /// A change of `StatisticsScope` recomputes the selected-series statistics at once.
        /// </summary>
        private static void OnStatisticsChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args) { ((CurveView)sender).UpdateSelectedStatistics(); }
    }
}
