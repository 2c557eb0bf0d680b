/*
 * Keeps the data for one plotted series. Samples come either from an attached traceability source
 * or from AddSample and the sampled Value property. Source events may arrive off the UI thread, so
 * they are queued under a lock. Update runs on the dispatcher, drains that queue, reloads history
 * when requested, and trims the sorted live list by retention and point count. PrepareHistory and
 * SetHistory keep a separate history array, and GetSamples, GetStatistics and UpdateLegend read
 * either set. Every property change is forwarded through ConfigurationChanged, and a Source change
 * first resubscribes and clears all data.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using Valrolor.Data;
using Valrolor.Properties;

namespace Valrolor.ChartsView;

/// <summary>
/// FrameworkContentElement déclarable dans une CurveView, à possesseur unique.
/// Source null utilise Value ou AddSample. Attach abonne la source, Detach la
/// désabonne.
/// </summary>
public sealed class CurveSeries : FrameworkContentElement
{
	/// <summary>
	/// Guards pending, reload and dropped, the only state touched by source event handlers.
	/// </summary>
	private readonly object pendingSync = new();
	/// <summary>
	/// Records received from the source but not yet merged into live; capped at 100,000 entries.
	/// </summary>
	private readonly Queue<TraceabilitySnapshot> pending = new();
	/// <summary>
	/// Kept sorted by timestamp with at most one sample per timestamp, which lets FindIndex and the
	/// range loops stop early.
	/// </summary>
	private readonly List<CurveSample> live = new();
	/// <summary>
	/// The source actually subscribed to. It may differ briefly from Source during a change, so
	/// handlers compare the sender against this field.
	/// </summary>
	private ITraceabilityHistorySource? attachedSource;
	/// <summary>
	/// True between Attach and Detach; a Source change only subscribes while it is set.
	/// </summary>
	private bool active;
	/// <summary>
	/// Asks the next Update to rebuild live from the source's full history snapshot.
	/// </summary>
	private bool reload;
	/// <summary>
	/// Cumulative count of queued records discarded on overflow; nothing in this class resets it.
	/// </summary>
	private int dropped;
	/// <summary>
	/// Set once any boolean value has been converted and cleared only by ClearSamples, so a single
	/// boolean forces step drawing.
	/// </summary>
	private bool containsBoolean;
	private CurveSample[] history = Array.Empty<CurveSample>();
	private CurveView? owner;

	[Category("Données")]
	[Description("Source de traçabilité en lecture seule ; null utilise Value ou AddSample.")]
	[DefaultValue(null)]
	public ITraceabilityHistorySource? Source
	{
		get => (ITraceabilityHistorySource?)GetValue(SourceProperty);
		set => SetValue(SourceProperty, value);
	}

	[Category("Données")]
	[Description("Valeur courante échantillonnée lorsque Source est null.")]
	[DefaultValue(null)]
	public object? Value
	{
		get => GetValue(ValueProperty);
		set => SetValue(ValueProperty, value);
	}

	[Category("Données")]
	[Description("Échantillonne la valeur courante lorsque la série ne possède pas de source.")]
	[DefaultValue(true)]
	public bool SampleCurrentValue
	{
		get => (bool)GetValue(SampleCurrentValueProperty);
		set => SetValue(SampleCurrentValueProperty, value);
	}

	[Category("Données")]
	[Description("Projection numérique facultative, exécutée sur le dispatcher ; null utilise les types numériques et booléens.")]
	[DefaultValue(null)]
	[Browsable(false)]
	public Func<object?, double?>? ValueSelector
	{
		get => (Func<object?, double?>?)GetValue(ValueSelectorProperty);
		set => SetValue(ValueSelectorProperty, value);
	}

	[Category("Apparence")]
	[Description("Nom affiché dans la légende ; null équivaut à une chaîne vide.")]
	[DefaultValue("")]
	public string? Legend
	{
		get => (string?)GetValue(LegendProperty);
		set => SetValue(LegendProperty, value);
	}

	[Category("Apparence")]
	[Description("Unité affichée sans conversion des valeurs ; null indique une grandeur sans unité.")]
	[DefaultValue("")]
	public string? Unit
	{
		get => (string?)GetValue(UnitProperty);
		set => SetValue(UnitProperty, value);
	}

	[Category("Apparence")]
	[Description("Brosse du tracé ; null utilise le premier plan du contrôle.")]
	public Brush? Stroke
	{
		get => (Brush?)GetValue(StrokeProperty);
		set => SetValue(StrokeProperty, value);
	}

	[Category("Apparence")]
	[Description("Épaisseur du trait en unités WPF, strictement positive et finie.")]
	[DefaultValue(2d)]
	public double StrokeThickness
	{
		get => (double)GetValue(StrokeThicknessProperty);
		set => SetValue(StrokeThicknessProperty, value);
	}

	[Category("Apparence")]
	[Description("Affiche ou masque la courbe sans arrêter la collecte.")]
	[DefaultValue(true)]
	public bool IsVisible
	{
		get => (bool)GetValue(IsVisibleProperty);
		set => SetValue(IsVisibleProperty, value);
	}

	[Category("Apparence")]
	[Description("Trace en escalier ; les booléens utilisent toujours ce mode.")]
	[DefaultValue(false)]
	public bool IsStepLine
	{
		get => (bool)GetValue(IsStepLineProperty);
		set => SetValue(IsStepLineProperty, value);
	}

	[Category("Apparence")]
	[Description("Clé de regroupement des bandes ; vide attribue une bande propre à cette série.")]
	[DefaultValue("")]
	public string? BandKey
	{
		get => (string?)GetValue(BandKeyProperty);
		set => SetValue(BandKeyProperty, value);
	}

	[Category("Apparence")]
	[Description("Clé de l’axe Y ; vide regroupe les séries par unité. Les valeurs ne sont jamais normalisées.")]
	[DefaultValue("")]
	public string? AxisKey
	{
		get => (string?)GetValue(AxisKeyProperty);
		set => SetValue(AxisKeyProperty, value);
	}

	[Category("Apparence")]
	[Description("Borne Y minimale, ou NaN pour une borne automatique.")]
	[DefaultValue(double.NaN)]
	public double Minimum
	{
		get => (double)GetValue(MinimumProperty);
		set => SetValue(MinimumProperty, value);
	}

	[Category("Apparence")]
	[Description("Borne Y maximale, ou NaN pour une borne automatique.")]
	[DefaultValue(double.NaN)]
	public double Maximum
	{
		get => (double)GetValue(MaximumProperty);
		set => SetValue(MaximumProperty, value);
	}

	[Browsable(false)]
	public string? CurrentValueText => (string?)GetValue(CurrentValueTextProperty);

	[Browsable(false)]
	public int DroppedSampleCount => (int)GetValue(DroppedSampleCountProperty);

	/// <summary>
	/// A series switches to step drawing permanently after a boolean appears, until its samples are
	/// cleared.
	/// </summary>
	internal bool UsesSteps => IsStepLine || containsBoolean;

	public void AddSample(DateTime timestamp, object? value)
	{
		// VerifyAccess throws off the dispatcher thread, so Update, which calls this method, must
		// also run there.
		VerifyAccess();
		Append(live, ConvertSample(new TraceabilitySnapshot(timestamp, value)));
		// Falls back to 20000 points when the series has no owner view.
		int limit = owner?.MaxPointsPerSeries ?? 20000;
		if (live.Count > limit)
		{
			// Removes the oldest points, since live is sorted ascending.
			live.RemoveRange(0, live.Count - limit);
		}
		// Raised once per sample, so a reload of N records raises it N times.
		ConfigurationChanged?.Invoke(this, default);
	}

	public void ClearSamples()
	{
		// Pending is cleared under the lock because source handlers may enqueue concurrently; the
		// dropped counter is left untouched.
		VerifyAccess();
		lock (pendingSync)
		{
			pending.Clear();
		}
		live.Clear();
		history = Array.Empty<CurveSample>();
		containsBoolean = false;
		SetValue(CurrentValueTextPropertyKey, string.Empty);
		ConfigurationChanged?.Invoke(this, default);
	}

	internal void Attach(CurveView newOwner)
	{
		// Re-attaching to the same view is allowed; another view throws because a series has a
		// single owner.
		if (owner is not null && owner != newOwner)
		{
			throw new InvalidOperationException(ResCurveView.SharedSeries);
		}
		owner = newOwner;
		active = true;
		ConnectSource();
	}

	internal void Detach()
	{
		DisconnectSource();
		active = false;
		owner = null;
	}

	/// <summary>
	/// Old subscriptions are removed before clearing, so no stale record is queued after the data
	/// is emptied. A detached series only records the new Source; Attach subscribes later.
	/// </summary>
	private static void OnSourceChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
	{
		CurveSeries series = (CurveSeries)sender;
		series.DisconnectSource();
		series.ClearSamples();
		if (series.active)
		{
			series.ConnectSource();
		}
	}

	private static void OnConfigurationChanged(
		DependencyObject sender,
		DependencyPropertyChangedEventArgs args)
	{
		CurveSeries series = (CurveSeries)sender;
		// Source is handled before listeners are notified, so they observe the already cleared
		// data.
		if (args.Property == SourceProperty)
		{
			OnSourceChanged(sender, args);
		}
		series.ConfigurationChanged?.Invoke(series, args);
	}

	internal event EventHandler<DependencyPropertyChangedEventArgs>? ConfigurationChanged;

	private void ConnectSource()
	{
		attachedSource = Source;
		if (attachedSource is null)
		{
			return;
		}
		attachedSource.RecordAvailable += OnRecordAvailable;
		attachedSource.HistoryChanged += OnHistoryChanged;
		// No records are loaded here. The next Update reads the history snapshot under the flag.
		lock (pendingSync)
		{
			reload = true;
		}
	}

	private void DisconnectSource()
	{
		if (attachedSource is not null)
		{
			attachedSource.RecordAvailable -= OnRecordAvailable;
			attachedSource.HistoryChanged -= OnHistoryChanged;
			attachedSource = null;
		}
		lock (pendingSync)
		{
			// Drops records from the old source and cancels any pending reload.
			pending.Clear();
			reload = false;
		}
	}

	private void OnRecordAvailable(object? sender, TraceabilitySnapshot sample)
	{
		lock (pendingSync)
		{
			// Events from a source already replaced or detached are ignored.
			if (!ReferenceEquals(sender, attachedSource))
			{
				return;
			}
			// At capacity the oldest record makes room. For example, the 100,001st arrival evicts
			// the first one and dropped becomes 1.
			if (pending.Count == 100_000)
			{
				pending.Dequeue();
				++dropped;
			}
			pending.Enqueue(sample);
		}
	}

	private void OnHistoryChanged(object? sender, EventArgs args)
	{
		lock (pendingSync)
		{
			if (ReferenceEquals(sender, attachedSource))
			{
				// Queued records are discarded because the reload rereads the whole history, which
				// should already include them.
				pending.Clear();
				reload = true;
			}
		}
	}

	internal void Update(DateTime now, bool sampleValue, TimeSpan retention, int limit)
	{
		TraceabilitySnapshot[] incoming;
		bool reloadRequested;
		int droppedCount;
		// The queue is copied out under the lock so conversion and event raising happen without
		// holding it.
		lock (pendingSync)
		{
			reloadRequested = reload;
			reload = false;
			incoming = pending.ToArray();
			pending.Clear();
			droppedCount = dropped;
		}
		// Source is read again here; if it became null since the flag was set, live is not
		// rebuilt.
		if (reloadRequested && Source is { } replacementSource)
		{
			live.Clear();
			foreach (TraceabilitySnapshot record in
				replacementSource.GetHistorySnapshot().TakeLastCompatible(limit))
			{
				AddSample(record.Timestamp, record.Value);
			}
		}
		// Keeps only the newest limit incoming records. For example, with 30 records and a limit
		// of 20, the first 10 are skipped.
		foreach (TraceabilitySnapshot record in incoming.Skip(Math.Max(0, incoming.Length - limit)))
		{
			AddSample(record.Timestamp, record.Value);
		}
		// Without a source, the current Value becomes a point at now only when the caller asks for
		// sampling on this tick.
		if (sampleValue && SampleCurrentValue && Source is null)
		{
			AddSample(now, Value);
		}
		// Clamped so that a retention longer than now cannot produce negative ticks. For example,
		// now at 1,000 ticks with a retention of 5,000 ticks gives a minimum of 0.
		long minimum = Math.Max(DateTime.MinValue.Ticks, now.Ticks - retention.Ticks);
		// Live is sorted, so the first retained index splits off every older point; -1 means all
		// are too old.
		int firstRetained = live.FindIndex(point => point.Timestamp.Ticks >= minimum);
		if (firstRetained < 0)
		{
			live.Clear();
		}
		else if (firstRetained > 0)
		{
			live.RemoveRange(0, firstRetained);
		}
		if (live.Count > limit)
		{
			live.RemoveRange(0, live.Count - limit);
		}
		// The read-only property is written only on change to avoid needless change notifications.
		if (DroppedSampleCount != droppedCount)
		{
			SetValue(DroppedSampleCountPropertyKey, droppedCount);
		}
	}

	/// <summary>
	/// Builds a sorted, deduplicated array without touching live. It still runs ValueSelector and
	/// may set containsBoolean, so it belongs on the dispatcher.
	/// </summary>
	internal CurveSample[] PrepareHistory(IReadOnlyList<TraceabilitySnapshot> records)
	{
		List<CurveSample> next = new(records.Count);
		foreach (TraceabilitySnapshot record in records)
		{
			Append(next, ConvertSample(record));
		}
		return next.ToArray();
	}

	internal void SetHistory(CurveSample[] samples) => history = samples;

	/// <summary>
	/// History is returned as the stored array itself, while live is copied so later updates do not
	/// change the caller's array.
	/// </summary>
	internal CurveSample[] GetSamples(bool useHistory) => useHistory ? history : [.. live];

	internal void UpdateLegend(CurveSample[] samples, DateTime start, DateTime end)
	{
		// Takes the last sample inside the inclusive range. With no match, default(CurveSample)
		// has a null value and shows a dash.
		CurveSample value = samples.LastOrDefault(sample => sample.Timestamp >= start
			&& sample.Timestamp <= end);
		// G6 keeps six significant digits, so 3.14159265 becomes 3.14159.
		string text = value.Value is { } number
			? number.ToString("G6", CultureInfo.CurrentCulture)
			: "—";
		if (CurrentValueText != text)
		{
			SetValue(CurrentValueTextPropertyKey, text);
		}
	}

	private CurveSample ConvertSample(TraceabilitySnapshot record)
	{
		object? value = record.Value;
		// Recorded even when a ValueSelector handles the value.
		containsBoolean |= value is bool;
		double? number = null;
		// A selector overrides all built-in conversions.
		if (ValueSelector is not null)
		{
			number = ValueSelector(value);
		}
		else if (value is bool truth)
		{
			number = truth ? 1 : 0;
		}
		else if (value is not null)
		{
			TypeCode code = Type.GetTypeCode(value.GetType());
			// The range covers the integer, floating-point and decimal type codes only, so char,
			// string, DateTime and other objects become gaps.
			if (code is >= TypeCode.SByte and <= TypeCode.Decimal)
			{
				number = Convert.ToDouble(value, CultureInfo.InvariantCulture);
			}
		}
		// Non-finite results, including those from a selector, are stored as gaps.
		if (number is double sample && (double.IsNaN(sample) || double.IsInfinity(sample)))
		{
			number = null;
		}
		return new CurveSample(record.Timestamp, number);
	}

	private static void Append(List<CurveSample> target, CurveSample sample)
	{
		// The comparer looks only at timestamps. A sample with an existing timestamp replaces the
		// old one; otherwise the complement of the result is the sorted insertion point. For
		// example, inserting 2 into [1, 3] yields ~1, so the sample lands at index 1.
		int index = target.BinarySearch(sample, CurveSample.TimestampComparer);
		if (index >= 0)
		{
			target[index] = sample;
		}
		else
		{
			target.Insert(~index, sample);
		}
	}

	public CurveStatistics GetStatistics(
		bool useHistory = false,
		DateTime? start = null,
		DateTime? end = null)
	{
		VerifyAccess();
		// The range bounds are inclusive; either bound may be omitted.
		if (start is not null && end is not null && end < start)
		{
			throw new ArgumentException(nameof(end));
		}
		IReadOnlyList<CurveSample> samples = useHistory ? history : live;
		int count = 0;
		double minimum = double.PositiveInfinity;
		double maximum = double.NegativeInfinity;
		double average = 0.0;
		double? last = null;
		DateTime? lastTimestamp = null;
		foreach (CurveSample sample in samples)
		{
			if (start is not null && sample.Timestamp < start.Value)
			{
				continue;
			}
			if (end is not null && sample.Timestamp > end.Value)
			{
				// The samples are sorted, so the first one past end finishes the scan.
				break;
			}
			if (sample.Value is not { } value || double.IsNaN(value) || double.IsInfinity(value))
			{
				continue;
			}
			++count;
			minimum = Math.Min(minimum, value);
			maximum = Math.Max(maximum, value);
			// Running mean without a total sum. For example, with values 2 then 4: 2 × (1/2) + 4/2
			// = 3.
			average = average * ((count - 1d) / count) + value / count;
			last = value;
			lastTimestamp = sample.Timestamp;
		}
		// A range with no finite values returns the shared Empty instance, whose fields are all
		// null.
		return count == 0
			? CurveStatistics.Empty
			: new CurveStatistics(count, last, lastTimestamp, minimum, maximum, average);
	}

	/// <summary>
	/// Every writable property below uses OnConfigurationChanged, so any change reaches
	/// ConfigurationChanged listeners.
	/// </summary>
	public static readonly DependencyProperty SourceProperty = DependencyProperty.Register(
		nameof(Source),
		typeof(ITraceabilityHistorySource),
		typeof(CurveSeries),
		new PropertyMetadata(null, OnConfigurationChanged));
	public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(
		nameof(Value),
		typeof(object),
		typeof(CurveSeries),
		new PropertyMetadata(null, OnConfigurationChanged));
	public static readonly DependencyProperty SampleCurrentValueProperty = DependencyProperty.Register(
		nameof(SampleCurrentValue),
		typeof(bool),
		typeof(CurveSeries),
		new PropertyMetadata(true, OnConfigurationChanged));
	public static readonly DependencyProperty ValueSelectorProperty = DependencyProperty.Register(
		nameof(ValueSelector),
		typeof(Func<object?, double?>),
		typeof(CurveSeries),
		new PropertyMetadata(null, OnConfigurationChanged));
	public static readonly DependencyProperty LegendProperty = DependencyProperty.Register(
		nameof(Legend),
		typeof(string),
		typeof(CurveSeries),
		new PropertyMetadata(string.Empty, OnConfigurationChanged));
	public static readonly DependencyProperty UnitProperty = DependencyProperty.Register(
		nameof(Unit),
		typeof(string),
		typeof(CurveSeries),
		new PropertyMetadata(string.Empty, OnConfigurationChanged));
	/// <summary>
	/// The registered default is DodgerBlue, not null.
	/// </summary>
	public static readonly DependencyProperty StrokeProperty = DependencyProperty.Register(
		nameof(Stroke),
		typeof(Brush),
		typeof(CurveSeries),
		new PropertyMetadata(Brushes.DodgerBlue, OnConfigurationChanged));
	/// <summary>
	/// The validator rejects zero, negative, NaN and infinite widths.
	/// </summary>
	public static readonly DependencyProperty StrokeThicknessProperty = DependencyProperty.Register(
		nameof(StrokeThickness),
		typeof(double),
		typeof(CurveSeries),
		new PropertyMetadata(2.0, OnConfigurationChanged),
		value => value is double width && width is > 0 and not double.NaN
			&& !double.IsInfinity(width));
	public static readonly DependencyProperty IsVisibleProperty = DependencyProperty.Register(
		nameof(IsVisible),
		typeof(bool),
		typeof(CurveSeries),
		new PropertyMetadata(true, OnConfigurationChanged));
	public static readonly DependencyProperty IsStepLineProperty = DependencyProperty.Register(
		nameof(IsStepLine),
		typeof(bool),
		typeof(CurveSeries),
		new PropertyMetadata(false, OnConfigurationChanged));
	public static readonly DependencyProperty BandKeyProperty = DependencyProperty.Register(
		nameof(BandKey),
		typeof(string),
		typeof(CurveSeries),
		new PropertyMetadata(string.Empty, OnConfigurationChanged));
	public static readonly DependencyProperty AxisKeyProperty = DependencyProperty.Register(
		nameof(AxisKey),
		typeof(string),
		typeof(CurveSeries),
		new PropertyMetadata(string.Empty, OnConfigurationChanged));
	/// <summary>
	/// NaN passes the validator and stands for an automatic bound; infinities are rejected. Maximum
	/// uses the same rule.
	/// </summary>
	public static readonly DependencyProperty MinimumProperty = DependencyProperty.Register(
		nameof(Minimum),
		typeof(double),
		typeof(CurveSeries),
		new PropertyMetadata(double.NaN, OnConfigurationChanged),
		value => value is double limit && !double.IsInfinity(limit));
	public static readonly DependencyProperty MaximumProperty = DependencyProperty.Register(
		nameof(Maximum),
		typeof(double),
		typeof(CurveSeries),
		new PropertyMetadata(double.NaN, OnConfigurationChanged),
		value => value is double limit && !double.IsInfinity(limit));
	/// <summary>
	/// The key is private, so only this class can set the displayed value text. DroppedSampleCount
	/// works the same way.
	/// </summary>
	private static readonly DependencyPropertyKey CurrentValueTextPropertyKey =
		DependencyProperty.RegisterReadOnly(
			nameof(CurrentValueText),
			typeof(string),
			typeof(CurveSeries),
			new PropertyMetadata(string.Empty));
	public static readonly DependencyProperty CurrentValueTextProperty =
		CurrentValueTextPropertyKey.DependencyProperty;
	private static readonly DependencyPropertyKey DroppedSampleCountPropertyKey =
		DependencyProperty.RegisterReadOnly(
			nameof(DroppedSampleCount),
			typeof(int),
			typeof(CurveSeries),
			new PropertyMetadata(0));
	public static readonly DependencyProperty DroppedSampleCountProperty =
		DroppedSampleCountPropertyKey.DependencyProperty;
}

/// <summary>
/// A point as stored in the lists: its time and a numeric value, where null marks a gap.
/// </summary>
internal readonly struct CurveSample
{
	internal readonly DateTime Timestamp;
	internal readonly double? Value;

	internal CurveSample(DateTime timestamp, double? value)
	{
		Timestamp = timestamp;
		Value = value;
	}

	internal static readonly IComparer<CurveSample> TimestampComparer =
		Comparer<CurveSample>.Create((left, right) => left.Timestamp.CompareTo(right.Timestamp));
}

internal static class CurveSnapshotExtensions
{
	/// <summary>
	/// Yields the last count items in order. For example, with 5 items and a count of 3, it yields
	/// indices 2, 3 and 4. A count of zero or less yields nothing.
	/// </summary>
	internal static IEnumerable<T> TakeLastCompatible<T>(this IReadOnlyList<T> source, int count)
	{
		for (int index = Math.Max(0, source.Count - count); index < source.Count; ++index)
		{
			yield return source[index];
		}
	}
}

/// <summary>
/// Result of GetStatistics computed over the finite values only.
/// </summary>
public sealed class CurveStatistics
{
	public int Count { get; }
	public double? LastValue { get; }
	public DateTime? LastTimestamp { get; }
	public double? Minimum { get; }
	public double? Maximum { get; }
	public double? Average { get; }

	internal static CurveStatistics Empty { get; } = new CurveStatistics(
		0, null, null, null, null, null);

	internal CurveStatistics(
		int count,
		double? lastValue,
		DateTime? lastTimestamp,
		double? minimum,
		double? maximum,
		double? average)
	{
		Count = count;
		LastValue = lastValue;
		LastTimestamp = lastTimestamp;
		Minimum = minimum;
		Maximum = maximum;
		Average = average;
	}
}
