using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace CoreToolKit.Logging
{
    /// <summary>Trace de diagnostic thread-safe.</summary>
    public static class DiagnosticTrace
    {
        private static readonly object Sync = new object();
        private static TraceSource source;
        private static int processId;
        /// <summary>Chemin du fichier de trace courant.</summary>
        public static string LogFilePath { get; private set; }

        /// <summary>Initialise une trace isolée pour un processus sans écraser les traces précédentes.</summary>
        public static bool TryInitialize(string directory, string applicationName, out Exception error)
        {
            // Every member takes the same lock, so initialization, writes and closing never
            // interleave.
            lock (Sync)
            {
                error = null;
                // A later call with another directory or name is ignored while a trace is open;
                // after TryClose a new file is created.
                if (source != null) return true;   // Conserve la trace déjà partagée.
            try
            {
                if (string.IsNullOrWhiteSpace(directory)) throw new ArgumentException("Dossier de diagnostic manquant.", nameof(directory));
                if (string.IsNullOrWhiteSpace(applicationName) || applicationName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                    throw new ArgumentException("Nom d'application invalide.", nameof(applicationName));
                Directory.CreateDirectory(directory);
                // The id is cached once and reused in every written line.
                using (Process current = Process.GetCurrentProcess()) processId = current.Id;
                // Le processus et un GUID évitent les collisions si plusieurs instances démarrent pendant la même seconde.
                string filePath = Path.Combine(directory, $"{applicationName}_{DateTime.UtcNow:yyyyMMdd_HHmmss}" +
                    $"_{processId}_{Guid.NewGuid():N}.log");
                // CreateNew fails instead of overwriting an existing file; FileShare.Read lets
                // readers open the file while it is written.
                var stream = new FileStream(filePath, FileMode.CreateNew, FileAccess.Write, FileShare.Read);
                try
                {
                    var traceSource = new TraceSource("CoreToolkit.Diagnostics", SourceLevels.All);
                    traceSource.Listeners.Clear();   // Aucun listener global externe ne peut ajouter une écriture concurrente.
                    traceSource.Listeners.Add(new TextWriterTraceListener(stream, "File"));
                    // The trace is published only after its listener is attached, so a failed
                    // setup leaves source null and the next call retries.
                    source = traceSource;   // Publie la trace seulement après son câblage complet.
                    LogFilePath = filePath;
                }
                catch { stream.Dispose(); throw; }   // Fermeture univoque en cas d'échec de câblage.
                return true;
            }
            catch (Exception ex) { error = ex; return false; }
            }
        }
        /// <summary>Écrit une entrée de trace formatée et vidée immédiatement.</summary>
        public static bool TryWrite(TraceEventType level, string message, Exception exception, out Exception error)
        {
            lock (Sync)
            {
                error = null;
                try
                {
                    // Writing before initialization reports an error through the out parameter
                    // instead of throwing.
                    if (source == null) throw new InvalidOperationException("Le journal de diagnostic n'est pas initialisé.");
                    string text = $"{DateTimeOffset.Now:O} | PID={processId} | TID={Thread.CurrentThread.ManagedThreadId} | {message}";
                    if (exception != null) text += Environment.NewLine + exception.ToString();
                    // Flushing after each event puts every entry on disk even if the process ends
                    // abruptly.
                    source.TraceEvent(level, 0, text); source.Flush();
                    return true;
                }
                catch (Exception ex) { error = ex; return false; }
            }
        }
        /// <summary>Ferme le fichier en fin de processus et rapporte les erreurs de fermeture.</summary>
        public static bool TryClose(out Exception error)
        {
            lock (Sync)
            {
                error = null;
                TraceSource closing = source;
                // The trace is detached before Close, so it counts as closed even if Close throws.
                // LogFilePath still names the closed file.
                source = null;
                try { closing?.Close(); return true; }
                catch (Exception ex) { error = ex; return false; }
            }
        }
    }
}
