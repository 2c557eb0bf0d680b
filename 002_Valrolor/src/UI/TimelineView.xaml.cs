/*
 * Turns a sequence of TimelineEntry items into three collections that the control's markup can
 * display: visible day labels (Days), one layout row per entry (Rows), and frozen arrow geometries
 * for predecessor links (Links). Each layout dependency property change, each change raised by an
 * observable ItemsSource, and the Loaded event call Refresh. Refresh validates the entries and
 * rebuilds all three collections, then restores the selection. SelectedEntry and Body's
 * SelectedItem are mirrored both ways, and the synchronizing flag stops each side from echoing the
 * other. Horizontal positions count only visible days, so hidden weekends drop out of the x axis
 * rather than leaving gaps.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.ComponentModel;

namespace Valrolor.UI
{
   /// <summary>
   /// Calendar timeline showing bars, milestones and dependency links.
   /// </summary>
   public partial class TimelineView : UserControl
   {
      /// <summary>
      /// Identifies the <see cref="ItemsSource"/> dependency property.
      /// </summary>
      public static readonly DependencyProperty ItemsSourceProperty = DependencyProperty.Register(nameof(ItemsSource), typeof(IEnumerable<TimelineEntry>), typeof(TimelineView), new FrameworkPropertyMetadata(null, LayoutChanged));
      /// <summary>
      /// Identifies the <see cref="RangeStart"/> dependency property.
      /// </summary>
      public static readonly DependencyProperty RangeStartProperty = DependencyProperty.Register(nameof(RangeStart), typeof(DateTime), typeof(TimelineView), new FrameworkPropertyMetadata(DateTime.Today, LayoutChanged), v => (DateTime)v <= DateTime.MaxValue.AddDays(-366));
      /// <summary>
      /// Identifies the <see cref="DayCount"/> dependency property.
      /// </summary>
      public static readonly DependencyProperty DayCountProperty = DependencyProperty.Register(nameof(DayCount), typeof(int), typeof(TimelineView), new FrameworkPropertyMetadata(7, LayoutChanged), v => (int)v >= 1 && (int)v <= 366);
      /// <summary>
      /// Identifies the <see cref="ShowWeekends"/> dependency property.
      /// </summary>
      public static readonly DependencyProperty ShowWeekendsProperty = DependencyProperty.Register(nameof(ShowWeekends), typeof(bool), typeof(TimelineView), new FrameworkPropertyMetadata(true, LayoutChanged));
      /// <summary>
      /// Identifies the <see cref="DayWidth"/> dependency property.
      /// </summary>
      public static readonly DependencyProperty DayWidthProperty = DependencyProperty.Register(nameof(DayWidth), typeof(double), typeof(TimelineView), new FrameworkPropertyMetadata(130d, LayoutChanged), v => !double.IsNaN((double)v) && !double.IsInfinity((double)v) && (double)v >= 16 && (double)v <= 300);
      /// <summary>
      /// Identifies the <see cref="HeaderWidth"/> dependency property.
      /// </summary>
      public static readonly DependencyProperty HeaderWidthProperty = DependencyProperty.Register(nameof(HeaderWidth), typeof(double), typeof(TimelineView), new FrameworkPropertyMetadata(280d, LayoutChanged), v => !double.IsNaN((double)v) && !double.IsInfinity((double)v) && (double)v >= 120 && (double)v <= 800);
      /// <summary>
      /// Identifies the <see cref="RowHeight"/> dependency property.
      /// </summary>
      public static readonly DependencyProperty RowHeightProperty = DependencyProperty.Register(nameof(RowHeight), typeof(double), typeof(TimelineView), new FrameworkPropertyMetadata(40d, LayoutChanged), v => !double.IsNaN((double)v) && !double.IsInfinity((double)v) && (double)v >= 24 && (double)v <= 80);
      /// <summary>
      /// Identifies the <see cref="AccentBrush"/> dependency property.
      /// </summary>
      public static readonly DependencyProperty AccentBrushProperty = DependencyProperty.Register(nameof(AccentBrush), typeof(Brush), typeof(TimelineView), new FrameworkPropertyMetadata(Brushes.MediumPurple, LayoutChanged));
      /// <summary>
      /// Identifies the <see cref="ProgressBrush"/> dependency property.
      /// </summary>
      public static readonly DependencyProperty ProgressBrushProperty = DependencyProperty.Register(nameof(ProgressBrush), typeof(Brush), typeof(TimelineView), new FrameworkPropertyMetadata(Brushes.Plum, LayoutChanged));
      /// <summary>
      /// Identifies the <see cref="WarningBrush"/> dependency property.
      /// </summary>
      public static readonly DependencyProperty WarningBrushProperty = DependencyProperty.Register(nameof(WarningBrush), typeof(Brush), typeof(TimelineView), new FrameworkPropertyMetadata(Brushes.DarkOrange, LayoutChanged));
      /// <summary>
      /// Identifies the <see cref="SelectionBrush"/> dependency property.
      /// </summary>
      public static readonly DependencyProperty SelectionBrushProperty = DependencyProperty.Register(nameof(SelectionBrush), typeof(Brush), typeof(TimelineView), new FrameworkPropertyMetadata(Brushes.LightSteelBlue, LayoutChanged));
      /// <summary>
      /// Identifies the <see cref="Header"/> dependency property.
      /// </summary>
      public static readonly DependencyProperty HeaderProperty = DependencyProperty.Register(nameof(Header), typeof(object), typeof(TimelineView), new FrameworkPropertyMetadata(null, LayoutChanged));
      /// <summary>
      /// Identifies the <see cref="SelectedEntry"/> dependency property.
      /// </summary>
      public static readonly DependencyProperty SelectedEntryProperty = DependencyProperty.Register(nameof(SelectedEntry), typeof(TimelineEntry), typeof(TimelineView), new FrameworkPropertyMetadata(null, SelectedChanged));
      /// <summary>
      /// Collection currently subscribed to for change notifications. Observe keeps at most one
      /// subscription, so repeated Refresh calls never stack handlers.
      /// </summary>
      private INotifyCollectionChanged observed;
      /// <summary>
      /// True while rows are rebuilt or while SynchronizeSelection writes Body.SelectedItem.
      /// OnSelectionChanged then leaves SelectedEntry alone, and SynchronizeSelection returns
      /// early.
      /// </summary>
      private bool synchronizing;

      [System.ComponentModel.Category("Données"), System.ComponentModel.Description("Éléments chronologiques fournis par l’hôte.")] public IEnumerable<TimelineEntry> ItemsSource { get => (IEnumerable<TimelineEntry>)GetValue(ItemsSourceProperty); set => SetValue(ItemsSourceProperty, value); }
      /// <summary>
      /// The validation callback rejects any start later than 366 days before DateTime.MaxValue.
      /// Together with the 366-day cap on DayCount, this keeps RangeStart.Date.AddDays(i) from
      /// overflowing.
      /// </summary>
      [System.ComponentModel.Category("Données"), System.ComponentModel.Description("Premier jour affiché, sans conversion de fuseau.")] public DateTime RangeStart { get => (DateTime)GetValue(RangeStartProperty); set => SetValue(RangeStartProperty, value); }
      [System.ComponentModel.Category("Disposition"), System.ComponentModel.Description("Nombre de jours affichés, de 1 à 366.")] public int DayCount { get => (int)GetValue(DayCountProperty); set => SetValue(DayCountProperty, value); }
      [System.ComponentModel.Category("Comportement"), System.ComponentModel.Description("Affiche les samedis et dimanches."), System.ComponentModel.DefaultValue(true)] public bool ShowWeekends { get => (bool)GetValue(ShowWeekendsProperty); set => SetValue(ShowWeekendsProperty, value); }
      /// <summary>
      /// &amp;&amp; binds tighter than ||, so a date is hidden only when weekends are off and it
      /// falls on Saturday or Sunday.
      /// </summary>
      private bool IsVisibleDate(DateTime date) => ShowWeekends || date.DayOfWeek != DayOfWeek.Saturday && date.DayOfWeek != DayOfWeek.Sunday;
      /// <summary>
      /// Maps a date to a column index by counting visible days from RangeStart up to, but
      /// excluding, that date. Example: RangeStart is a Monday, weekends are hidden and the date is
      /// the next Monday: offset 7, of which five weekdays count, giving column 5.
      /// </summary>
      private int DatePosition(DateTime date)
      {
          // Dates before the range clamp to 0, and dates past it clamp to DayCount, so the result
          // is never negative and never exceeds Days.Count.
          int offset = Math.Max(0, Math.Min(DayCount, (date.Date - RangeStart.Date).Days));
          return Enumerable.Range(0, offset).Count(day => IsVisibleDate(RangeStart.Date.AddDays(day)));
      }
      [System.ComponentModel.Category("Disposition"), System.ComponentModel.Description("Largeur d’une journée en unités WPF.")] public double DayWidth { get => (double)GetValue(DayWidthProperty); set => SetValue(DayWidthProperty, value); }
      [System.ComponentModel.Category("Disposition"), System.ComponentModel.Description("Largeur des intitulés en unités WPF.")] public double HeaderWidth { get => (double)GetValue(HeaderWidthProperty); set => SetValue(HeaderWidthProperty, value); }
      [System.ComponentModel.Category("Disposition"), System.ComponentModel.Description("Hauteur uniforme des lignes en unités WPF.")] public double RowHeight { get => (double)GetValue(RowHeightProperty); set => SetValue(RowHeightProperty, value); }
      [System.ComponentModel.Category("Apparence"), System.ComponentModel.Description("Brosse des barres et des dépendances.")] public Brush AccentBrush { get => (Brush)GetValue(AccentBrushProperty); set => SetValue(AccentBrushProperty, value); }
      [System.ComponentModel.Category("Apparence"), System.ComponentModel.Description("Brosse de la fraction réalisée.")] public Brush ProgressBrush { get => (Brush)GetValue(ProgressBrushProperty); set => SetValue(ProgressBrushProperty, value); }
      [System.ComponentModel.Category("Apparence"), System.ComponentModel.Description("Brosse des alertes fournies par l’hôte.")] public Brush WarningBrush { get => (Brush)GetValue(WarningBrushProperty); set => SetValue(WarningBrushProperty, value); }
      [System.ComponentModel.Category("Apparence"), System.ComponentModel.Description("Fond de la ligne sélectionnée.")] public Brush SelectionBrush { get => (Brush)GetValue(SelectionBrushProperty); set => SetValue(SelectionBrushProperty, value); }
      [System.ComponentModel.Category("Apparence"), System.ComponentModel.Description("Contenu de l’en-tête des intitulés.")] public object Header { get => GetValue(HeaderProperty); set => SetValue(HeaderProperty, value); }
      [System.ComponentModel.Category("Données"), System.ComponentModel.Description("Élément sélectionné, sans règle métier implicite.")] public TimelineEntry SelectedEntry { get => (TimelineEntry)GetValue(SelectedEntryProperty); set => SetValue(SelectedEntryProperty, value); }
      /// <summary>
      /// Rows, Days and Links are get-only; Refresh and BuildRows clear and refill these same
      /// instances and never replace them.
      /// </summary>
      [System.ComponentModel.Browsable(false)] public ObservableCollection<TimelineRow> Rows { get; } = new ObservableCollection<TimelineRow>();
      [System.ComponentModel.Browsable(false)] public ObservableCollection<string> Days { get; } = new ObservableCollection<string>();
      [System.ComponentModel.Browsable(false)] public ObservableCollection<Geometry> Links { get; } = new ObservableCollection<Geometry>();

      public TimelineView()
      {
         InitializeComponent();
         // Property callbacks that run before Body exists do nothing, so the first full build
         // happens here. It also restores the subscription that Unloaded dropped.
         Loaded += (_, __) => Refresh();
         // Removes the handler from the source, so later changes to the source no longer call
         // Refresh on an unloaded control.
         Unloaded += (_, __) => Observe(null);
      }

      /// <summary>Occurs when the selected element is double-clicked or confirmed with Enter.</summary>
      public event EventHandler EntryInvoked;

      /// <summary>Validates the source and recalculates columns, bars and coordinates after dependency properties change.</summary>
      public void Refresh()
      {
         // Body is null until InitializeComponent has connected the named elements.
         if (Body == null) return;
         // Throws when called off the control's dispatcher thread, for example from a collection
         // change raised on another thread.
         VerifyAccess();
         // Runs on every refresh because ItemsSource may have changed. A non-observable source
         // yields null, which drops the previous subscription.
         Observe(ItemsSource as INotifyCollectionChanged);
         // A snapshot array gives validation, layout and the selection check one consistent list.
         TimelineEntry[] entries = (ItemsSource ?? Enumerable.Empty<TimelineEntry>()).ToArray();
         // Rejects null entries, empty Ids and Ids that are duplicates under ordinal,
         // case-sensitive comparison. It throws before anything is cleared, so the previous Days,
         // Rows and Links remain.
         if (entries.Any(e => e == null || string.IsNullOrEmpty(e.Id)) || entries.Select(e => e.Id).Distinct(StringComparer.Ordinal).Count() != entries.Length) throw new ArgumentException("InvalidTimelineEntries");
         Days.Clear();
         // Labels are added only for visible days, so Days.Count is the number of columns used for
         // every width below. Ranges longer than seven days add the month, e.g. DayCount 14 uses
         // "ddd d MMM".
         for (int i = 0; i < DayCount; i++)
         {
             DateTime day = RangeStart.Date.AddDays(i);
             if (IsVisibleDate(day)) Days.Add(day.ToString(DayCount > 7 ? "ddd d MMM" : "ddd d", CultureInfo.CurrentCulture));
         }
         // Captured first because rebuilding rows can change Body's selection, and through it
         // SelectedEntry.
         TimelineEntry selected = SelectedEntry;
         synchronizing = true;
         try
         {
             BuildRows(entries);
         }
         finally { synchronizing = false; }
         // The old selection survives only if the new array still contains it. SetCurrentValue
         // changes the value without replacing a binding on SelectedEntry.
         SetCurrentValue(SelectedEntryProperty, entries.Contains(selected) ? selected : null);
         // Called unconditionally: when SelectedEntry is unchanged no callback fires, yet the rows
         // are new objects and Body must point at the new one.
         SynchronizeSelection();
      }

      /// <summary>
      /// Builds one row per entry in entry order, so row index equals entry index. It then draws
      /// links and sizes Body and LinkLayer.
      /// </summary>
      private void BuildRows(TimelineEntry[] entries)
      {
         Rows.Clear();
         foreach (TimelineEntry entry in entries)
         {
            // Progress must be a finite percentage from 0 to 100. The lifted Finish < Start
            // comparison is false when either date is null, so entries missing a date pass.
            if (double.IsNaN(entry.Progress) || double.IsInfinity(entry.Progress) || entry.Progress < 0 || entry.Progress > 100 || entry.Finish < entry.Start) throw new ArgumentException("InvalidTimelineRange");
            // -1 marks a missing start, since DatePosition itself never returns a negative value.
            int start = entry.Start.HasValue ? DatePosition(entry.Start.Value.Date) : -1;
            // Finish is inclusive, so the bar ends at the start of the following day. The extra
            // day is skipped on the last representable date to avoid overflow. Example: with
            // RangeStart Monday, Start Tuesday and Finish Wednesday, start is 1 and finish is
            // DatePosition(Thursday) = 3.
            int finish = entry.Finish.HasValue ? DatePosition(entry.Finish.Value.Date == DateTime.MaxValue.Date ? entry.Finish.Value.Date : entry.Finish.Value.Date.AddDays(1)) : -1;
            // Continuing that example with DayWidth 130: left = 130 and width = (3 − 1) × 130 =
            // 260. A missing start (-1) measures from column 0, and a missing finish (-1) gives
            // width 0.
            double startLeft = Math.Max(0, Math.Min(Days.Count, start)) * DayWidth;
            double width = Math.Max(0, Math.Min(Days.Count, finish) - Math.Max(0, start)) * DayWidth;
            // Group entries never get a bar. Neither does an entry whose clamped width is 0, such
            // as one lying wholly before the range.
            bool visible = !entry.IsGroup && entry.Start.HasValue && entry.Finish.HasValue && width > 0;
            // Milestones use a fixed 14-unit marker with no progress fill. Otherwise the fill is
            // proportional; for example, width 260 at Progress 25 gives 65. Per-entry brushes
            // override the control's defaults.
            Rows.Add(new TimelineRow(entry, startLeft, entry.IsMilestone ? 14 : width, entry.IsMilestone ? 0 : width * entry.Progress / 100, visible ? Visibility.Visible : Visibility.Collapsed, Days.Count * DayWidth, RowHeight, entry.BarBrush ?? AccentBrush, entry.ProgressBrush ?? ProgressBrush));
         }
         Links.Clear();
         // Maps each Id to its entry and index. The index matches Rows because both follow the
         // array order.
         var rowByIdentifier = entries.Select((e, i) => new { Entry = e, Index = i }).ToDictionary(e => e.Entry.Id, e => e, StringComparer.Ordinal);
         // Groups draw no incoming links, but a group can still act as a predecessor.
         foreach (var consumer in rowByIdentifier.Values.Where(e => !e.Entry.IsGroup))
            foreach (string predecessorId in consumer.Entry.Predecessors ?? new string[0])
            {
               // Unknown predecessor Ids, predecessors without a finish and consumers without a
               // start are skipped silently.
               if (!rowByIdentifier.TryGetValue(predecessorId, out var predecessor) || !predecessor.Entry.Finish.HasValue || !consumer.Entry.Start.HasValue) continue;
               // x1 is the end of the predecessor's bar, using the same inclusive-finish rule as
               // above. x2 is the start of the consumer's bar.
               double x1 = DatePosition(predecessor.Entry.Finish.Value.Date == DateTime.MaxValue.Date ? predecessor.Entry.Finish.Value.Date : predecessor.Entry.Finish.Value.Date.AddDays(1)) * DayWidth, x2 = DatePosition(consumer.Entry.Start.Value.Date) * DayWidth;
               if (x1 < 0 || x1 > Days.Count * DayWidth || x2 < 0 || x2 > Days.Count * DayWidth) continue;
               // Both ends sit 10 units below their row's bar top. The elbow is at the midpoint,
               // but at least 8 units right of x1 and never past the last column. Example: x1 =
               // 390 and x2 = 130 give a midpoint of 260, so the elbow moves to 398 and the line
               // doubles back left.
               double y1 = predecessor.Index * RowHeight + Rows[predecessor.Index].BarTop + 10, y2 = consumer.Index * RowHeight + Rows[consumer.Index].BarTop + 10, middle = Math.Min(Days.Count * DayWidth, Math.Max(x1 + 8, (x1 + x2) / 2));
               PathGeometry geometry = new PathGeometry();
               // The route runs horizontally from the predecessor, drops or rises vertically at
               // the elbow, then runs horizontally into the consumer.
               PathFigure route = new PathFigure { StartPoint = new Point(x1, y1) };
               route.Segments.Add(new LineSegment(new Point(middle, y1), true));
               route.Segments.Add(new LineSegment(new Point(middle, y2), true));
               route.Segments.Add(new LineSegment(new Point(x2, y2), true));
               // Two strokes meeting at (x2, y2) form a right-pointing arrowhead 5 units long and
               // 8 units tall.
               PathFigure arrow = new PathFigure { StartPoint = new Point(x2 - 5, y2 - 4) };
               arrow.Segments.Add(new LineSegment(new Point(x2, y2), true));
               arrow.Segments.Add(new LineSegment(new Point(x2 - 5, y2 + 4), true));
               geometry.Figures.Add(route);
               geometry.Figures.Add(arrow);
               // A frozen geometry cannot be modified afterwards, and change tracking no longer
               // applies to it.
               geometry.Freeze();
               Links.Add(geometry);
            }
         // Body covers the header plus every visible column. The link layer spans only the columns
         // and all rows, matching the coordinate space of the link points.
         Body.Width = HeaderWidth + Days.Count * DayWidth;
         LinkLayer.Width = Days.Count * DayWidth;
         LinkLayer.Height = entries.Length * RowHeight;
      }

      /// <summary>
      /// Each layout property change triggers a full rebuild, so setting several properties in a
      /// row rebuilds several times.
      /// </summary>
      private static void LayoutChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e) => ((TimelineView)sender).Refresh();
      private static void SelectedChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e) => ((TimelineView)sender).SynchronizeSelection();
      private void Observe(INotifyCollectionChanged source)
      {
         // Avoids unsubscribing and resubscribing the same source on every Refresh.
         if (ReferenceEquals(source, observed)) return;
         if (observed != null) observed.CollectionChanged -= CollectionChanged;
         observed = source;
         if (observed != null) observed.CollectionChanged += CollectionChanged;
      }
      /// <summary>
      /// Every change, whatever its action, rebuilds everything from a fresh snapshot.
      /// </summary>
      private void CollectionChanged(object sender, NotifyCollectionChangedEventArgs e) => Refresh();
      private void SynchronizeSelection()
      {
         if (Body == null || synchronizing) return;
         synchronizing = true;
         // Finds the row by reference identity with the selected entry. When none matches, Body's
         // selection is cleared.
         try { Body.SelectedItem = Rows.FirstOrDefault(row => ReferenceEquals(row.Entry, SelectedEntry)); }
         finally { synchronizing = false; }
      }
      private void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
      {
         // A user selection change is pushed to SelectedEntry. No selection, or an item that is
         // not a TimelineRow, sets it to null.
         if (!synchronizing) SetCurrentValue(SelectedEntryProperty, (Body.SelectedItem as TimelineRow)?.Entry);
      }
      private void OnDoubleClick(object sender, MouseButtonEventArgs e) => InvokeEntry();
      private void OnKeyDown(object sender, KeyEventArgs e)
      {
          if (e.Key == Key.Enter)
          {
              InvokeEntry();
              // Marked handled so Enter does not go on to ancestor elements.
              e.Handled = true;
          }
      }
      private void InvokeEntry()
      {
          // Groups and empty selections raise nothing. The event carries no data, so handlers read
          // SelectedEntry.
          if (SelectedEntry != null && !SelectedEntry.IsGroup) EntryInvoked?.Invoke(this, EventArgs.Empty);
      }

      /// <summary>Immutable presentation row.</summary>
      public sealed class TimelineRow
      {
         /// <summary>Timeline entry represented by the row.</summary>
         public TimelineEntry Entry { get; }
         /// <summary>Horizontal position of the bar in WPF units.</summary>
         public double Left { get; }
         /// <summary>Bar width in WPF units.</summary>
         public double Width { get; }
         /// <summary>Completed width in WPF units.</summary>
         public double ProgressWidth { get; }
         /// <summary>Visibility of the bar.</summary>
         public Visibility BarVisibility { get; }
         /// <summary>Total columns width in WPF units.</summary>
         public double TimelineWidth { get; }
         /// <summary>Vertical position of the bar on the row.</summary>
         public double BarTop { get; }
         /// <summary>Position of the optional annotation above the bar.</summary>
         public double AnnotationTop => Math.Max(0, BarTop - 25);
         /// <summary>Display of the optional annotation above the bar.</summary>
         public Visibility AnnotationVisibility => BarVisibility == Visibility.Visible && !string.IsNullOrEmpty(Entry.Annotation) ? Visibility.Visible : Visibility.Collapsed;
         /// <summary>Bar brush.</summary>
         public Brush BarBrush { get; }
         /// <summary>Completed fraction brush.</summary>
         public Brush ProgressBrush { get; }
         /// <summary>
         /// Offsets are relative to the bar area of the row, since Left starts at the first visible
         /// column.
         /// </summary>
         internal TimelineRow(TimelineEntry entry, double left, double width, double progress, Visibility visibility, double total, double rowHeight, Brush bar, Brush progressBrush)
         {
             Entry = entry;
             Left = left;
             Width = width;
             ProgressWidth = progress;
             BarVisibility = visibility;
             TimelineWidth = total;
             // Without an annotation the bar sits 10 units down. With one, the bar moves to
             // rowHeight − 24, at least 10, leaving AnnotationTop 25 units above it. Example:
             // RowHeight 40 gives BarTop 16 and AnnotationTop 0, while RowHeight 80 gives BarTop
             // 56 and AnnotationTop 31.
             BarTop = string.IsNullOrEmpty(entry.Annotation) ? 10 : Math.Max(10, rowHeight - 24);
             BarBrush = bar;
             ProgressBrush = progressBrush;
         }
      }
   }
}
