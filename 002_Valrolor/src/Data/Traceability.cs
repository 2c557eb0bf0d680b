using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using CommunityToolkit.Mvvm.ComponentModel;
using CoreToolKit.IO;
using CoreToolKit.Logging;
using Valrolor.Properties;
using Newtonsoft.Json;
using Timer = System.Timers.Timer;

namespace Valrolor.Data
{
	/// <summary>
	/// Provides traceability and recording capabilities for a value of type <typeparamref name="T"/>,
	/// supporting event-driven or timer-driven recording modes with configurable capacity and export.
	/// </summary>
	/// <remarks>
	/// Thread-safety: record collection operations and export are protected by a lock.
	/// </remarks>
	/// <typeparam name="T">The type of the value to trace.</typeparam>
	public partial class Traceability<T> : ObservableObject, IDisposable, ITraceabilitySource, ITraceabilityHistorySource
	{
		#region Events

		/// <summary>
		/// Raised after a snapshot has been added to the live, bounded sample history.
		/// </summary>
		public event EventHandler<TraceabilitySnapshot> RecordAvailable;

		/// <summary>
		/// Raised after the live, bounded sample history has been cleared or restored.
		/// </summary>
		public event EventHandler HistoryChanged;

		public event EventHandler<TraceabilityRecord> RecordAdded;

		#endregion

		#region Fields

		/// <summary>Collection of recorded snapshots, accessed under recordsSync.</summary>
		private readonly List<TraceabilityRecord> _records = new List<TraceabilityRecord>();

		/// <summary>In Timer mode, defines the recording interval.</summary>
		private TimeSpan _interval = TimeSpan.Zero;

		/// <summary>In Timer mode, periodic timer using System.Timers for non-Dispatcher threads.</summary>
		private Timer _timer;

		/// <summary>Runtime type of the monitored value, cache to avoid repeated reflection.</summary>
		private Type _valueType;

		/// <summary>NDJSON writer used to prepare write sessions.</summary>
		private NdjsonWriter writer = new NdjsonWriter();

		/// <summary>Current NDJSON write session. Null if no active session.</summary>
		private NdjsonWriter.NdjsonWriteSession _session;

		/// <summary>Active file path for the current session, used to detect rotation.</summary>
		private string _sessionFilePath = string.Empty;
		private bool hasAccess;

		/// <summary>Dedicated synchronization object for access to _records.</summary>
		private readonly object recordsSync = new object();

		/// <summary>Synchronization object for the NDJSON write session, shared by timer samples and stop.</summary>
		private readonly object sessionSync = new object();

		#endregion

		#region Constructor

		/// <summary>
		/// Initializes a new instance with no backing value (in pending mode).
		/// </summary>
		/// <param name="filePath">The file path to export the records to.</param>
		public Traceability(string filePath)
		{
			// Only the directory part of this path is used for the daily sample files.
			FilePath = filePath;
		}

		#endregion

		#region Properties

		/// <summary>
		/// Gets or sets the recording mode.
		/// Changing the mode automatically reconfigures the timer and event subscription.
		/// </summary>
		[ObservableProperty] private TraceabilityMode mode;

		/// <summary>
		/// Gets or sets the name of the traceability session.
		/// </summary>
		[ObservableProperty]
		private string name = string.Empty;

		/// <summary>
		/// Gets or sets the description of the traceability session.
		/// </summary>
		[ObservableProperty]
		private string description = string.Empty;

		/// <summary>
		/// Gets or sets the timestamp of the traceability session.
		/// </summary>
		[ObservableProperty]
		private DateTime timestamp;

		/// <summary>
		/// Gets or sets the backing value being traced.
		/// Setting a new value stops the old timer, subscribes to new events, and restarts recording if in Time mode.
		/// </summary>
		[ObservableProperty]
		private T value;

		/// <summary>
		/// Gets or sets the file path to export the NDJSON records to.
		/// </summary>
		[ObservableProperty]
		private string filePath = string.Empty;

		/// <summary>
		/// Gets or sets the maximum number of records retained.
		/// </summary>
		[ObservableProperty]
		private int maxRecords = 1000;

		/// <summary>
		/// Gets or sets the recording interval in Timer mode; a change restarts the timer.
		/// </summary>
		public TimeSpan Interval
		{
			get { return _interval; }
			set { _interval = value; ConfigureTimer(); }
		}

		/// <summary>
		/// Gets the read-only snapshot of recorded items.
		/// </summary>
		public IReadOnlyList<TraceabilityRecord> Values
		{
			get { lock (recordsSync) return _records.ToArray(); }
		}

		/// <summary>
		/// Gets the value currently traced.
		/// </summary>
		public object CurrentValue
		{
			get { return Value; }
		}

		/// <summary>
		/// Gets or sets the logger for traceability events.
		/// When set, errors and warnings are logged through it.
		/// </summary>
		public EventLogger Logger { get; set; }

		/// <summary>
		/// Gets or sets the option to indent JSON output during serialization. Note: this can increase memory usage for large recordings.
		/// </summary>
		public bool IndentValue { get; set; } = false;

		#endregion

		#region Methods

		/// <summary>
		/// Manually adds a snapshot of the current value to the record collection.
		/// Only valid in Event mode; triggered automatically by the PropertyChanged subscription.
		/// </summary>
		public void TriggerEvent()
		{
			// Calls outside Event mode are ignored.
			if (Mode == TraceabilityMode.Event)
			{
				record();
			}
		}

		/// <summary>
		/// Manually clears all recorded values without affecting the monitored Value or recording mode.
		/// </summary>
		public void ClearRecords()
		{
			lock (recordsSync)
			{
				_records.Clear();
			}

			HistoryChanged?.Invoke(this, EventArgs.Empty);
		}

		/// <summary>
		/// Returns an immutable snapshot of the current records for the report engine.
		/// </summary>
		public IReadOnlyList<TraceabilitySnapshot> GetRecordsForReport()
		{
			lock (recordsSync)
			{
				return _records
					.Select(record => new TraceabilitySnapshot(record.Timestamp, record.Value))
					.ToList();
			}
		}

		/// <summary>
		/// Unsubscribes from the INotifyPropertyChanged event if Value supports it,
		/// and stops the timer. Must be called before the instance is discarded.
		/// </summary>
		public void Dispose()
		{
			if (Value is INotifyPropertyChanged notify)
			{
				notify.PropertyChanged -= Notify_PropertyChanged;
			}

			stop();
		}

		/// <summary>
		/// Exports all current records to an NDJSON file at the specified destination path.
		/// Each record is serialized as an individual JSON line.
		/// </summary>
		/// <param name="filePathDest">Destination file path for the NDJSON export.</param>
		public void ExportAllRecords(string filePathDest)
		{
			TraceabilityRecord[] snapshot;

			lock (recordsSync)
			{
				// Copied under the lock so serialization and file I/O run without holding it.
				snapshot = _records.ToArray();
			}

			// An empty history writes no file, only a warning.
			if (snapshot.Length == 0)
			{
				Logger?.LogEvent($"Aucun enregistrement à exporter pour : {Name}", LogLevel.Warning);
				return;
			}

			if (CoreToolKit.IO.AccessTools.ValidateDirectory(Path.GetDirectoryName(filePathDest)))
			{
				NdjsonWriter.DefaultWriteAll(snapshot, filePathDest, new NdjsonWriteOptions() { JsonSettings = Serializer.JsonSettingsProvider?.GetSettings() });
			}
			else
			{
				Logger?.LogEvent($"Impossible d'exporter les enregistrements : {Name}. Répertoire invalide : {Path.GetDirectoryName(filePathDest)}", LogLevel.Error);
			}
			
		}

		/// <summary>
		/// Restores recorded items from an NDJSON file, typically from a backup or previous export.
		/// </summary>
		public void RestoreRecords(string fileName = "")
		{
			restore(fileName);
		}

		/// <summary>
		/// Stops the timer and unsubscribes the PropertyChanged handler.
		/// Flushes and disposes the active NDJSON write session.
		/// Resets the session reference to null to allow reuse.
		/// </summary>
		private void stop()
		{
			if (_timer != null)
			{
				// Detached before stopping so an Elapsed raised after this point no longer reaches
				// record.
				_timer.Elapsed -= OnTimerElapsed;
			}

			_timer?.Stop();
			_timer?.Dispose();
			_timer = null;

			lock (sessionSync)
			{
				try
				{
					_session?.Flush();
				}
				catch (Exception ex)
				{
					Logger?.LogEvent($"Erreur lors du flush de la session NDJSON ({Name}) : {ex.Message}", LogLevel.Warning);
				}
				finally
				{
					// Dispose errors are swallowed so the session reference is always reset.
					try { _session?.Dispose(); }
					catch { }

					_session = null;
				}
			}
		}

		/// <summary>
		/// Adds a new record using a cloned snapshot of the current Value.
		/// Purges older entries when the count exceeds MaxRecords.
		/// Prepares or rotates the NDJSON write session when the file path changes.
		/// Called by the timer (Time mode) or by the PropertyChanged event (Event mode).
		/// </summary>
		private void record()
		{
			// Nothing is recorded until a non-null value has been assigned.
			if (_valueType == null || Value == null)
			{
				return;
			}

			T valueCopy = Value;

			// Reference types are cloned so later mutation of the live object can't alter history;
			// value types are already copied by assignment.
			if (_valueType.IsClass)
			{
				object cloned = CloneValue(Value);
				if (cloned is T typedClone)
				{
					valueCopy = typedClone;
				}
				else
				{
					// The sample is dropped entirely, with nothing added, raised or written, when
					// the clone is not a T.
					return;
				}
			}

			TraceabilityRecord newRecord = new TraceabilityRecord(valueCopy, DateTime.Now);

			// Add and purge happen under one lock, so readers never see more than MaxRecords
			// entries.
			lock (recordsSync)
			{
				_records.Add(newRecord);
				purge();
			}

			// Raised after the lock is released, so handlers never run while recordsSync is held.
			RecordAdded?.Invoke(this, newRecord);
			RecordAvailable?.Invoke(this, new TraceabilitySnapshot(newRecord.Timestamp, newRecord.Value));

			lock (sessionSync)
			{
				// Rebuilt on every sample, so crossing midnight or changing Name or FilePath rotates
				// to a new daily file.
				string currentFile = buildFileName();

				// Detect a file change against the active session path
				if (_sessionFilePath != currentFile)
				{
					// The directory check runs only on rotation; its result is reused for every sample
					// written to the same file.
					hasAccess = CoreToolKit.IO.AccessTools.ValidateDirectory(Path.GetDirectoryName(currentFile));
					_sessionFilePath = currentFile;
					try
					{
						_session?.Flush();
						_session?.Dispose();
					}
					catch (Exception ex)
					{
						Logger?.LogEvent($"Erreur lors de la rotation de session NDJSON ({Name}) : {ex.Message}", LogLevel.Warning);
					}
					finally
					{
						_session = null;
					}
				}


				// Prepare a new session if no active session exists
				if (_session == null)
				{
					NdjsonWriteOptions options = new NdjsonWriteOptions
					{
						Indented = IndentValue,
						ContinueOnError = false,
						JsonSettings =Serializer.JsonSettingsProvider?.GetSettings(),
						BufferSize = 1
					};

					_session = writer.Prepare(_sessionFilePath, options);
				}

				// Write via session, appends a single line without file rotation
				if (hasAccess)
				{
					try
					{
						_session.Append(newRecord);
					}
					catch (Exception ex)
					{
						Logger?.LogEvent($"Erreur lors de l'écriture NDJSON ({Name}) : {ex.Message}", LogLevel.Error);
						// The failed session is discarded; the next sample prepares a new one for the
						// same path.
						try { _session?.Dispose(); } catch { }
						_session = null;
					}

				}
				else
				{
					Logger?.LogEvent($"Impossible d'exporter l'échantillon : {Name}. Répertoire invalide : {Path.GetDirectoryName(currentFile)}", LogLevel.Error);
				}
			}
		}

		/// <summary>
		/// Removes the oldest records so only the most recent MaxRecords entries remain.
		/// Must be called inside a lock (recordsSync).
		/// </summary>
		private void purge()
		{
			if (_records.Count > 0)
			{
				// A MaxRecords of zero or less disables trimming. With 1005 records and a limit of
				// 1000, the oldest 5 are removed.
				if (_records.Count > MaxRecords && MaxRecords > 0)
				{
					int removeCount = _records.Count - MaxRecords;
					_records.RemoveRange(0, removeCount);
				}
			}
		}

		/// <summary>
		/// Restores recorded items from an NDJSON file, typically from a backup or previous export.
		/// </summary>
		private void restore(string fileName = "")
		{
			try
			{
				if (string.IsNullOrWhiteSpace(fileName))
				{
					// With no name given, today's daily file is used.
					fileName = buildFileName();
				}
				if (!File.Exists(fileName))
				{
					Logger?.LogEvent($"Fichier d'échantillon introuvable : {fileName}", LogLevel.Warning);
					return;
				}

				NdjsonReader reader = new NdjsonReader();
				using (NdjsonReader.NdjsonReadSession session = reader.Prepare(fileName))
				{
					// Read fully before taking the lock so file I/O never runs while holding
					// recordsSync.
					TraceabilityRecord[] loadedRecords = session.ReadAll<TraceabilityRecord>().ToArray();

					lock (recordsSync)
					{
						// Replaces the history rather than merging. Loaded entries are not trimmed
						// to MaxRecords until the next record call purges.
						_records.Clear();
						_records.AddRange(loadedRecords);
					}

					HistoryChanged?.Invoke(this, EventArgs.Empty);
				}

				Logger?.LogEvent($"Échantillon restauré avec succès : {Name}. " + $"{_records.Count} enregistrement(s) chargé(s) depuis {fileName}");
			}
			catch (Exception ex)
			{
				Logger?.LogEvent($"Erreur lors de la restauration de l'échantillon {Name} : {ex.Message}", LogLevel.Error);
			}
		}

		/// <summary>
		/// Stops any running timer, then starts a new one when in Time mode with a positive interval.
		/// </summary>
		private void ConfigureTimer()
		{
			// This also closes the NDJSON session, so every mode or value change closes the file;
			// the next sample reopens it.
			stop();

			// No timer runs unless the interval is positive, so Time mode with a zero interval
			// records nothing.
			if (Mode == TraceabilityMode.Timer && _interval.TotalMilliseconds > 0)
			{
				_timer = new Timer(_interval.TotalMilliseconds);
				_timer.Elapsed += OnTimerElapsed;
				_timer.AutoReset = true;
				_timer.Start();
			}
		}

		/// <summary>
		/// Creates a deep clone of the source object.
		/// </summary>
		/// <param name="source">The object to clone.</param>
		/// <returns>A cloned copy of the object; returns the original if the fallback serialization fails.</returns>
		private object CloneValue(object source)
		{
			if (source == null)
				return null;

			try
			{
				return CoreToolKit.Utilities.ObjectDeepCloner.DeepClone(source);
			}
			catch
			{
				string json = CoreToolKit.IO.Serializer.SerializeJson(source);
				if (!Serializer.LastOperationSucceeded)
				{
					Logger?.LogEvent($"Impossible de cloner l'objet : {Name}", LogLevel.Error);
					// The original reference is returned, so this sample shares state with the
					// live value.
					return source;
				}

				T cloned = CoreToolKit.IO.Serializer.DeserializeJson<T>(json);
				Logger?.LogEvent($"Fallback de clonage pour l'objet : {Name}", LogLevel.Warning);

				return cloned;
			}
		}

		/// <summary>
		/// Subscribes or resubscribes the PropertyChanged handler to the new INotifyPropertyChanged value.
		/// Automatically unsubscribes first, only subscribes if Mode is Event.
		/// </summary>
		private void propertyChangedSubscription(INotifyPropertyChanged notify)
		{
			if (notify == null)
				return;

			// Removing first means repeated calls never attach the handler twice; removing a
			// handler that isn't attached has no effect.
			notify.PropertyChanged -= Notify_PropertyChanged;

			if (Mode == TraceabilityMode.Event)
			{
				notify.PropertyChanged += Notify_PropertyChanged;
			}
		}

		/// <summary>
		/// Builds the current NDJSON file name for the current day.
		/// </summary>
		private string buildFileName()
		{
			string dir = Path.GetDirectoryName(FilePath) ?? string.Empty;

			return Path.Combine(dir, Name) + "_" + DateTime.Now.ToString("yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture) + ".ndjson";
		}

		/// <summary>
		/// Returns the string format represented by the specified enumerator.
		/// </summary>
		/// <param name="exportDateFormats">
		/// The export date format enumerator to convert into a string.
		/// </param>
		/// <returns>
		/// A string that represents the specified export date format.
		/// </returns>
		private string getStringFormat(ExportDateFormats exportDateFormats)
		{
			switch (exportDateFormats)
			{
				case ExportDateFormats.yyyyMMdd_HHmmss:
					return "yyyyMMdd_HHmmss";

				case ExportDateFormats.yyyyMMddHHmmss:
					return "yyyyMMddHHmmss";

				case ExportDateFormats.yyyyMMdd:
					return "yyyyMMdd";

				case ExportDateFormats.yyyy_MM_dd_HHmmss:
					return "yyyy-MM-dd_HH-mm-ss";

				case ExportDateFormats.yyyy_MM_dd__HH_mm_ss:
					return "yyyy-MM-dd HH:mm:ss";

				case ExportDateFormats.TimeStampUnixFormat:
					return "TimeStampUnixFormat"; // custom format

				default:
					return string.Empty;
			}
		}

		/// <summary>
		/// Reconfigures the timer and the event subscription when the mode changes.
		/// </summary>
		partial void OnModeChanged(TraceabilityMode value)
		{
			ConfigureTimer();
			propertyChangedSubscription(Value as INotifyPropertyChanged);
		}

		/// <summary>
		/// Unsubscribes from the previous value before it is replaced.
		/// </summary>
		partial void OnValueChanging(T oldValue, T newValue)
		{
			// Detaches from the outgoing value so its changes stop producing records.
			if (oldValue is INotifyPropertyChanged notify)
			{
				notify.PropertyChanged -= Notify_PropertyChanged;
			}
		}

		/// <summary>
		/// Caches the runtime type of the new value, subscribes to its events and restarts the timer.
		/// </summary>
		partial void OnValueChanged(T value)
		{
			// A null value clears the cached type, which makes record a no-op until a value is set
			// again.
			_valueType = value?.GetType();

			if (_valueType != null && !_valueType.IsClass && !_valueType.IsValueType && !_valueType.IsPrimitive)
			{
				throw new InvalidOperationException($"Le type {typeof(T).FullName} n'est pas pris en charge pour l'historisation. Seuls les types référence, valeur et primitive sont autorisés.");
			}

			propertyChangedSubscription(value as INotifyPropertyChanged);
			ConfigureTimer();
		}

		#endregion

		#region Event Handlers

		/// <summary>
		/// PropertyChanged handler, triggers a new record when the monitored object's property changes.
		/// </summary>
		private void Notify_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			TriggerEvent();
		}

		/// <summary>
		/// Timer Elapsed handler, triggers a new record at the configured interval in Time mode.
		/// </summary>
		private void OnTimerElapsed(object sender, ElapsedEventArgs e)
		{
			record();
		}

		public IReadOnlyList<TraceabilitySnapshot> GetHistorySnapshot()
		{
			lock (recordsSync)
			{
				// Sorted by timestamp, unlike GetRecordsForReport, which keeps insertion order.
				return _records
					.Select(record => new TraceabilitySnapshot(record.Timestamp, record.Value))
					.OrderBy(record => record.Timestamp)
					.ToArray();
			}
		}

		public Task<IReadOnlyList<TraceabilitySnapshot>> ReadHistoryAsync(
			DateTime start,
			DateTime end,
			int maxRecords,
			IEnumerable<string> files = null,
			CancellationToken cancellationToken = default)
		{
			if (end < start)
				throw new ArgumentException(nameof(end));
			if (maxRecords <= 0)
				throw new ArgumentOutOfRangeException(nameof(maxRecords));

			// A token already cancelled throws here, before any task is queued.
			cancellationToken.ThrowIfCancellationRequested();
			// Captured on the calling thread so the background read uses the path, name and
			// settings as they were at call time.
			var sourcePath = FilePath;
			var sourceName = Name;
			// Taking one more than the accepted count lets GetArchivePaths detect an oversized
			// list without enumerating an unbounded sequence.
			var explicitFiles = files?.Take(3600 + 61).ToArray();
			var settings = Serializer.JsonSettingsProvider?.GetSettings();

			return Task.Run<IReadOnlyList<TraceabilitySnapshot>>(() =>
			{
				var results = new List<TraceabilitySnapshot>();
				var serializer = JsonSerializer.Create(settings);
				foreach (var path in GetArchivePaths(
					sourcePath,
					sourceName,
					start,
					end,
					explicitFiles,
					cancellationToken))
				{
					cancellationToken.ThrowIfCancellationRequested();
					// ReadWrite sharing allows opening a file that another handle still has open
					// for writing.
					using (var source = new FileStream(
						path,
						FileMode.Open,
						FileAccess.Read,
						FileShare.ReadWrite))
					using (var reader = new StreamReader(source))
					using (var json = new JsonTextReader(reader)
					{
						SupportMultipleContent = true
					})
					{
						while (json.Read())
						{
							cancellationToken.ThrowIfCancellationRequested();
							var item = serializer.Deserialize<ArchiveRecord>(json);
							// One malformed line aborts the whole read rather than being skipped,
							// so a partial result is never returned for a damaged archive.
							if (item == null
								|| !item.Timestamp.HasValue
								|| !item.HasValue)
								throw new JsonSerializationException(
									ResCurveView.InvalidArchive);
							var timestamp = item.Timestamp.Value;
							if (timestamp < start || timestamp > end)
								continue;
							// Checked before adding, so exactly maxRecords matching samples are
							// accepted. One more throws instead of silently truncating.
							// Out-of-range lines were already skipped and don't count.
							if (results.Count >= maxRecords)
								throw new IOException(ResCurveView.ArchiveLimit);
							results.Add(new TraceabilitySnapshot(
								timestamp,
								item.Value));
						}
					}
				}

				cancellationToken.ThrowIfCancellationRequested();
				// Samples from several files or restored histories may be out of order, so the
				// result is sorted by timestamp.
				return results.OrderBy(
						record => record.Timestamp)
					.ToArray();
			}, cancellationToken);
		}

		private static string[] GetArchivePaths(
			string sourcePath,
			string sourceName,
			DateTime start,
			DateTime end,
			IEnumerable<string> files,
			CancellationToken cancellationToken)
		{
			if (files != null)
			{
				var explicitPaths = files.Take(
					3600 + 61).ToArray();
				// More than 3660 explicit paths, or any blank path, rejects the call. Explicit
				// files skip the day-span limit; their lines are still filtered by timestamp.
				if (explicitPaths.Length > 3600 + 60
					|| explicitPaths.Any(string.IsNullOrWhiteSpace))
					throw new ArgumentException(nameof(files));
				// Normalizing to full paths before the case-insensitive Distinct makes the same
				// file given in two forms be read once.
				return explicitPaths
					.Select(Path.GetFullPath)
					.Distinct(StringComparer.OrdinalIgnoreCase)
					.ToArray();
			}

			if ((end.Date - start.Date).TotalDays >= 3660)
				throw new ArgumentOutOfRangeException(nameof(end));
			// Must match the name built by buildFileName: the directory of FilePath plus Name,
			// "_", yyyyMMdd and ".ndjson".
			var baseName = Path.Combine(
				Path.GetDirectoryName(sourcePath) ?? string.Empty,
				sourceName);
			var archivePaths = new List<string>();
			// Walks every calendar day from start.Date to end.Date inclusive; end >= start is
			// guaranteed by the caller, so the loop ends. A 23:00 start and a 01:00 end two days
			// later probe three daily files. Missing days are skipped.
			for (var date = start.Date; ; date = date.AddDays(1))
			{
				cancellationToken.ThrowIfCancellationRequested();
				var path = baseName
					+ "_"
					+ date.ToString(
						"yyyyMMdd",
						System.Globalization.CultureInfo.InvariantCulture)
					+ ".ndjson";
				if (File.Exists(path))
					archivePaths.Add(path);
				if (date == end.Date)
					break;
			}

			return archivePaths.ToArray();
		}

		#endregion

		/// <summary>
		/// A recorded value with the time it was captured.
		/// </summary>
		public record struct TraceabilityRecord(T Value, DateTime Timestamp);

		private sealed class ArchiveRecord
		{
			public DateTime? Timestamp { get; set; }

			/// <summary>
			/// Excluded from JSON so a file can't set it; it becomes true only when the Value
			/// setter runs, which lets a line with no "Value" property be told apart from one
			/// holding a default value.
			/// </summary>
			[JsonIgnore]
			public bool HasValue { get; private set; }

			private T value;

			public T Value
			{
				get => value;
				set
				{
					this.value = value;
					HasValue = true;
				}
			}
		}
	}
}
