/*
 * Shows the entries of any number of event and exception loggers as one time-ordered grid, capped
 * at the newest MaximumDisplayedEntries rows. Sources are kept in two sets managed by the Attach
 * and Detach methods, but their events are subscribed only between Loaded and Unloaded, and the
 * listening flag tracks which of these states applies. Each notification ignores the log it
 * carries and rereads every source snapshot. RequestRefresh runs that reread directly on the UI
 * thread, or queues a single dispatcher call when it is called from elsewhere. ApplyRows then
 * edits Logs in place instead of replacing it, so unchanged rows stay in the grid.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using CoreToolKit.Logging;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Threading;

namespace Valrolor.BaseViews
{
    /// <summary>
    /// Logique d'interaction pour LogsDataGrid.xaml
    /// </summary>
    public partial class LogsDataGrid : UserControl
    {
        /// <summary>
        /// Cap on the rows kept in Logs. For example, 1500 merged snapshot entries leave only the
        /// newest 1000 on screen.
        /// </summary>
        const int MaximumDisplayedEntries = 1000;
        /// <summary>
        /// The sets keep a logger from being registered, and so subscribed, twice. Their contents
        /// survive Unloaded, so a later Loaded can resubscribe the same sources.
        /// </summary>
        private readonly HashSet<EventLogger> eventSources = new();
        private readonly HashSet<ExceptionLogger> exceptionSources = new();
        /// <summary>
        /// True only between Loaded and Unloaded. It decides whether Attach and Detach change
        /// subscriptions now or leave that to OnLogsLoaded, and it gates RefreshLogs.
        /// </summary>
        private bool listening;
        [System.ComponentModel.Browsable(false)]
        public ObservableCollection<LogEntry> Logs { get; } = [];

        /// <summary>
        /// Set while RefreshLogs runs, so that a notification raised during a refresh is queued
        /// instead of re-entering it.
        /// </summary>
        private bool refreshing;
        /// <summary>
        /// Holds 0 or 1 and is changed only through Interlocked, because RequestRefresh may run off
        /// the UI thread. A value of 1 means a refresh is already queued.
        /// </summary>
        private int refreshPending;

        /// <summary>
        /// Constructeur sans logger : les sources sont attachées ensuite.
        /// </summary>
        public LogsDataGrid() : this(null, null) { }

        /// <summary>
        /// Loggers given here are only recorded, because listening is still false. Subscription and
        /// the first fill happen in OnLogsLoaded.
        /// </summary>
        public LogsDataGrid(EventLogger eventLogger = null, ExceptionLogger exceptionLogger = null)
        {
            InitializeComponent();
            // Les valeurs dynamiques restent sur le contrôle, pas dans ses ressources partagées.
            AutomationProperties.SetName(EventTable, global::Valrolor.BaseViews.Resources.ResLogsDataGrid.GridName);
            TimestampColumn.Header = global::Valrolor.BaseViews.Resources.ResLogsDataGrid.Timestamp;
            TypeColumn.Header = global::Valrolor.BaseViews.Resources.ResLogsDataGrid.Type;
            MessageColumn.Header = global::Valrolor.BaseViews.Resources.ResLogsDataGrid.Message;
            Loaded += OnLogsLoaded;
            Unloaded += OnLogsUnloaded;

            if (eventLogger != null)
                AttachEventLogger(eventLogger);
            if (exceptionLogger != null)
                AttachExceptionLogger(exceptionLogger);
        }

        /// <summary>
        /// Attache un nouveau producteur d'EventLogger sans remplacer ceux déjà surveillés.
        /// </summary>
        public void AttachEventLogger(EventLogger eventLogger)
        {
            // Attach and Detach must run on the control's thread, because they change the sets
            // that RefreshLogs enumerates.
            VerifyAccess();
            ArgumentNullException.ThrowIfNull(eventLogger);
            // A duplicate returns here without a second subscription, which would otherwise
            // trigger two refreshes per log.
            if (!eventSources.Add(eventLogger)) return;
            // While the control is unloaded, only the set changes, and OnLogsLoaded subscribes the
            // logger later.
            if (listening)
            {
                eventLogger.NewEventLogged += OnLogAdded;
                // Fills the grid with the new logger's existing entries right away.
                RequestRefresh();
            }
        }

        /// <summary>
        /// Attache un nouveau producteur d'ExceptionLogger sans remplacer ceux déjà surveillés.
        /// </summary>
        public void AttachExceptionLogger(ExceptionLogger exceptionLogger)
        {
            VerifyAccess();
            ArgumentNullException.ThrowIfNull(exceptionLogger);
            if (!exceptionSources.Add(exceptionLogger)) return;
            if (listening)
            {
                exceptionLogger.NewExceptionLogged += OnLogAdded;
                RequestRefresh();
            }
        }

        /// <summary>
        /// Détache un producteur d'EventLogger sans modifier les autres sources.
        /// </summary>
        public void DetachEventLogger(EventLogger eventLogger)
        {
            VerifyAccess();
            ArgumentNullException.ThrowIfNull(eventLogger);
            // Detaching a logger that is not in the set does nothing. When listening, the refresh
            // below takes this logger's rows out of the grid.
            if (!eventSources.Remove(eventLogger)) return;
            if (listening)
            {
                eventLogger.NewEventLogged -= OnLogAdded;
                RequestRefresh();
            }
        }

        /// <summary>
        /// Détache un producteur d'ExceptionLogger sans modifier les autres sources.
        /// </summary>
        public void DetachExceptionLogger(ExceptionLogger exceptionLogger)
        {
            VerifyAccess();
            ArgumentNullException.ThrowIfNull(exceptionLogger);
            if (!exceptionSources.Remove(exceptionLogger)) return;
            if (listening)
            {
                exceptionLogger.NewExceptionLogged -= OnLogAdded;
                RequestRefresh();
            }
        }

        private void RequestRefresh()
        {
            // Keeps notifications that arrive during dispatcher shutdown from touching the grid or
            // queueing work.
            if (Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished) return;
            // On the UI thread and outside a refresh, the work runs synchronously. A notification
            // from another thread, or one raised during RefreshLogs, takes the queued path below.
            if (Dispatcher.CheckAccess() && !refreshing)
            {
                RefreshLogs();
                return;
            }

            // Un seul message en attente suffit : il relit tout l'état après chaque changement.
            if (Interlocked.Exchange(ref refreshPending, 1) != 0)
                return;

            Dispatcher.BeginInvoke(DispatcherPriority.DataBind, new Action(() =>
            {
                // The flag is cleared before refreshing, so a log that arrives during this refresh
                // queues one more pass instead of being missed.
                Interlocked.Exchange(ref refreshPending, 0);
                RefreshLogs();
            }));
        }

        /// <summary>
        /// Rebuilds the displayed rows from all source snapshots, whichever log triggered the call.
        /// </summary>
        private void RefreshLogs()
        {
            // Un refresh différé peut arriver après le déchargement :
            // cette porte est vérifiée ici pour le couvrir aussi.
            if (!listening) return;
            refreshing = true;
            try
            {
                // Merges every snapshot, tags each log with the kind of logger it came from, then
                // sorts by Timestamp. OrderBy is stable, so entries with equal timestamps keep
                // event logs before exception logs.
                var entries = eventSources
                    .SelectMany(source => source.GetDataLogsSnapshot()
                        .Select(log => (log, Source: nameof(EventLogger))))
                    .Concat(exceptionSources
                        .SelectMany(source => source.GetDataLogsSnapshot()
                            .Select(log => (log, Source: nameof(ExceptionLogger)))))
                    .OrderBy(entry => entry.log.Timestamp)
                    .ToArray();
                // Keeps only the newest entries. Math.Max prevents Skip from receiving a negative
                // count when there are fewer entries than the cap.
                var rows = entries.Skip(Math.Max(0, entries.Length - MaximumDisplayedEntries))
                    .Select(entry => new LogEntry(entry.log.Timestamp, entry.Source,
                        GetMessage(entry.log), entry.log.Level))
                    .ToArray();

                ApplyRows(rows);
            }
            finally
            {
                refreshing = false;
            }
        }

        /// <summary>
        /// Updates Logs with few collection changes. It assumes both lists are ordered by Timestamp
        /// and that new rows mostly extend the old ones at the end.
        /// </summary>
        private void ApplyRows(IReadOnlyList<LogEntry> rows)
        {
            if (rows.Count == 0)
            {
                // Cas normal au démarrage : les loggers sont vides.
                Logs.Clear();
                return;
            }

            // oldStart counts the leading rows that are older than the first new row; these have
            // fallen out of the cap window.
            int oldStart = 0;
            while (oldStart < Logs.Count && Logs[oldStart].Timestamp < rows[0].Timestamp)
                oldStart++;

            // overlap counts how many existing rows, starting at oldStart, match the new rows in
            // order according to Matches.
            int overlap = 0;
            while (oldStart + overlap < Logs.Count
                && overlap < rows.Count
                && Logs[oldStart + overlap].Matches(rows[overlap]))
            {
                overlap++;
            }

            // Unmatched tail rows are removed from the end first so earlier indexes stay valid,
            // then the stale head is removed, then the remaining new rows are appended. For
            // example, Logs [A,B,C] and rows [B,C,D] give oldStart 1 and overlap 2, so A is
            // removed and D is added.
            for (int i = Logs.Count - 1; i >= oldStart + overlap; i--)
                Logs.RemoveAt(i);
            for (int i = 0; i < oldStart; i++)
                Logs.RemoveAt(0);
            for (int i = overlap; i < rows.Count; i++)
                Logs.Add(rows[i]);
        }

        /// <summary>
        /// Builds the Message column text. A log without an exception shows its message, or an
        /// empty string if the message is null. A log with an exception shows only the exception
        /// text when the message is blank, otherwise the message followed by the exception on a new
        /// line.
        /// </summary>
        private static string GetMessage(DataLog log)
        {
            if (log.Exception == null) return log.Message ?? string.Empty;
            string exception = log.Exception.ToString();
            return string.IsNullOrWhiteSpace(log.Message)
                ? exception
                : log.Message + Environment.NewLine + exception;
        }

        private void OnLogsLoaded(object sender, RoutedEventArgs e)
        {
            // Prevents subscribing twice if Loaded is raised again while the control is already
            // listening.
            if (listening) return;
            listening = true;
            foreach (var source in eventSources) source.NewEventLogged += OnLogAdded;
            foreach (var source in exceptionSources) source.NewExceptionLogged += OnLogAdded;
            // Performs the first fill, and resynchronises after an unload, since logs written
            // while unloaded raised nothing here.
            RefreshLogs();
        }

        private void OnLogsUnloaded(object sender, RoutedEventArgs e)
        {
            if (!listening) return;
            // Cleared before unsubscribing, so a refresh already queued on the dispatcher is
            // dropped by RefreshLogs. The rows already in Logs are left as they were.
            listening = false;
            // Les loggers peuvent vivre plus longtemps que la grille : se désabonner
            // évite de conserver la vue et de continuer à relayer les logs.
            foreach (var source in eventSources) source.NewEventLogged -= OnLogAdded;
            foreach (var source in exceptionSources) source.NewExceptionLogged -= OnLogAdded;
        }

        /// <summary>
        /// RequestRefresh copes with calls from a non-UI thread. The log argument is unused because
        /// RefreshLogs rereads all snapshots.
        /// </summary>
        private void OnLogAdded(object sender, DataLog log) => RequestRefresh();
    }
}
