using CoreToolKit.IO;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace CoreToolKit.Logging
{
    /// <summary>
    /// Classe qui permet de journaliser les exceptions vers un fichier texte.
    /// </summary>
    public class ExceptionLogger
    {
        #region Attributes
        private string _logFilePath;
        private readonly List<string> _logEntries;
        private bool _writeLogDisabled = false;
        private readonly List<DataLog> _dataLogs = new List<DataLog>();
        private string logEntry;
        /// <summary>
        /// Static so appends from every instance are serialized, even when they share one file.
        /// </summary>
        private readonly static object LogWriteSync = new object();
        #endregion
        #region Delegates
        /// <summary>
        /// Délégué pour l'événement déclenché lors de l'enregistrement d'une nouvelle exception.
        /// </summary>
        /// <param name="sender">L'objet déclenchant l'événement.</param>
        /// <param name="exception">L'exception enregistrée.</param>
        public delegate void ExceptionLoggedHandler(object sender, DataLog exception);
        #endregion
        #region Events
        /// <summary>
        /// Événement déclenché lorsqu'une nouvelle exception est enregistrée.
        /// </summary>
        public event ExceptionLoggedHandler NewExceptionLogged;

        /// <summary>
        /// Événement statique déclenché lorsqu'une nouvelle exception est enregistrée.
        /// </summary>
        public static event ExceptionLoggedHandler ExceptionLogged;
        #endregion
        #region Attributes
        /// <summary>
        /// Obtient ou définit le chemin du fichier de log.
        /// </summary>
        public string LogFilePath
        {
            get { return _logFilePath; }
            set
            {
                // Setting the current path again does nothing; an empty string is the only value
                // that turns writing off.
                if (value != "" && value != _logFilePath)
                {
                    _logFilePath = value;
                    // The result is ignored; the call is used to create the folder when it is
                    // missing.
                    AccessTools.ValidateDirectory(Path.GetDirectoryName(value), true, true);
                    // Vérifie si le fichier n'existe pas, puis le crée s'il est manquant
                    if (!File.Exists(_logFilePath))
                    {
                        // Création du fichier vide si nécessaire
                        File.Create(_logFilePath).Dispose();
                    }
                    _logFilePath = value;
                    _writeLogDisabled = false;
                }
                if (value == "")
                {
                    _logFilePath = "";
                    _writeLogDisabled = true;
                }
            }
        }

        /// <summary>
        /// Indique si l'écriture dans le fichier de log est désactivée.
        /// </summary>
        public bool WriteLogDisabled => _writeLogDisabled;

        /// <summary>
        /// Obtient ou définit la limite du nombre d'entrées de logs stockées en mémoire.
        /// </summary>
        public int EntryLimit { get; set; } = 1000;

        /// <summary>
        /// Obtient la dernière entrée de log.
        /// </summary>
        public string LastLogEntry => logEntry;

        /// <summary>
        /// Obtient les logs sous forme de DataLog nécessaires.
        /// </summary>
        public IReadOnlyList<DataLog> DataLogs => _dataLogs.AsReadOnly();

        /// <summary>
        /// Copie des logs DataLog prise sous verrou : LogEvent/LogException peuvent être appelés depuis d'autres threads.
        /// </summary>
        public IEnumerable<DataLog> GetDataLogsSnapshot()
        {
            lock (_dataLogs) return _dataLogs.ToArray();
        }

        /// <summary>
        /// Obtient les logs du programme.
        /// </summary>
        private static List<string> _allExceptions = new List<string>();
        #endregion
        #region Contructors
        /// <summary>
        /// Constructeur de la classe `ExceptionLogger`.
        /// </summary>
        /// <param name="logFilePath">Le chemin du fichier de log.</param>
        /// <param name="entryLimit">Limite du nombre d'entrées de logs stockées en mémoire.</param>
        public ExceptionLogger(string logFilePath = "", int entryLimit = 1000)
        {
            _logFilePath = logFilePath;
            _logEntries = new List<string>();
            EntryLimit = entryLimit;

            // A bare file name has no directory part, so validation returns false and the file is
            // created relative to the working directory.
            AccessTools.ValidateDirectory(Path.GetDirectoryName(_logFilePath), true, true);

            // Si logFilePath n'est pas vide et le fichier n'existe pas → le créer
            if (logFilePath != "" && !File.Exists(_logFilePath))
            {
                File.Create(_logFilePath).Dispose();
            }

            // Si le chemin initial est vide, désactive l'écriture
            if (logFilePath == "")
            {
                _writeLogDisabled = true;
            }
        }

        #endregion
        #region Log Methods
        /// <summary>
        /// Enregistre et écrit l'exception dans le fichier de journal.
        /// Stocke les informations détaillées de l'exception pour suivi et debug.
        /// Ajoute l'exception dans les structures en mémoire et déclenche les événements ExceptionLogged et NewExceptionLogged.
        /// </summary>
        /// <param name="exception">L'exception à enregistrer.</param>
        /// <param name="id">Identifiant optionnel pour catégoriser l'exception dans le journal.</param>
        /// <param name="optionalMessage">Message optionnel ajouté à l'entrée de journal.</param>
        public void LogException(Exception exception, int id = 0, string optionalMessage = null)
        {
            // Format amélioré de l'entrée de log avec toutes les informations de l'exception
            logEntry = FormatExceptionLog(exception, id, optionalMessage);

            // Ajoute un journal générique dans la liste des logs génériques
            var dataLogger = new DataLog(DateTime.Now, optionalMessage, exception.Source, LogLevel.Error, id, exception, exception.TargetSite?.Name, exception.TargetSite?.Module?.Name);
            lock (_dataLogs) _dataLogs.Add(dataLogger);

            // Ecrit dans le fichier texte en ajoutant un nouveau ligne pour séparer chaque log
            if (!_writeLogDisabled && !TryAppendLog(_logFilePath, logEntry, out Exception logError))
                DiagnosticTrace.TryWrite(TraceEventType.Error,
                    $"Échec d'écriture du journal principal : {logError}", exception, out _);

            // Conserve dans une liste en mémoire pour un accès rapide
            lock (_logEntries)
                _logEntries.Add(logEntry);

            // Ajoute le log à la liste statique et pareil pour les logs génériques
            lock (_allExceptions)
                _allExceptions.Add(logEntry);

            // Si la liste dépasse la limite, supprime le premier élément
            lock (_logEntries)
            if (_logEntries.Count > EntryLimit)
            {
                // Only one entry is removed per call, so lowering EntryLimit shrinks the lists
                // gradually.
                _logEntries.RemoveAt(0);
            }
            lock (_allExceptions)
            {
                if (_allExceptions.Count > EntryLimit)
                {
                    _allExceptions.RemoveAt(0);
                }
            }
            lock (_dataLogs)
            if (_dataLogs.Count > EntryLimit)
            {
                _dataLogs.RemoveAt(0);
            }

            // Déclenche l'événement pour toutes les instances enregistrées
            NotifySubscribers(ExceptionLogged, dataLogger);
            NotifySubscribers(NewExceptionLogged, dataLogger);
        }

        /// <summary>
        /// Retourne les logs stockées en mémoire.
        /// </summary>
        /// <returns>Une énumération des logs.</returns>
        public IEnumerable<string> GetLogs()
        {
            return _logEntries;
        }

        /// <summary>
        /// Retourne toutes les exceptions stockées statiquement.
        /// </summary>
        /// <returns>Une énumération de toutes les exceptions.</returns>
        public static IEnumerable<string> GetAllLogs()
        {
            return _allExceptions;
        }
        #endregion
        #region LogTools
        // Écrit une entrée dans un fichier texte ("Verrou" pour éviter les conflits d'accès)
        private static bool TryAppendLog(string path, string entry, out Exception error)
        {
            // The lock is taken inside the try, so an exception during the write still releases
            // it.
            error = null;
            try
            {
                lock (LogWriteSync)
                    File.AppendAllText(path, entry + Environment.NewLine, Encoding.UTF8);
                return true;
            }
            catch (UnauthorizedAccessException ex) { error = ex; return false; }
            catch (IOException ex) { error = ex; return false; }
        }

        /// <summary>
        /// Formate l'exception pour avoir un log clair
        /// </summary>
        /// <param name="exception">L'exception à formater.</param>
        /// <param name="id">Identifiant optionnel pour catégoriser l'exception.</param>
        /// <returns>Une chaîne formatée représentant l'exception.</returns>
        private string FormatExceptionLog(Exception exception, int id = 0, string optionalMessage = null)
        {
            var sb = new StringBuilder();

            sb.AppendLine("=================== EXCEPTION LOG ===================");
            // This timestamp is taken separately from the DataLog one, so the two may differ
            // slightly.
            sb.AppendLine($"Date/Heure : {DateTime.Now}");
            sb.AppendLine($"ID         : {id}");
            if (!string.IsNullOrEmpty(optionalMessage))
            {
                sb.AppendLine($"Optional Message    : {optionalMessage}");
            }
            sb.AppendLine($"Message    : {exception.Message}");
            sb.AppendLine($"Source     : {exception.Source}");
            sb.AppendLine($"StackTrace : {exception.StackTrace}");

            if (exception.InnerException != null)
            {
                sb.AppendLine("--- Inner Exception ---");
                // Inner exceptions nest recursively with id 0 and no optional message, each in its
                // own banner.
                sb.AppendLine(FormatExceptionLog(exception.InnerException));
            }

            sb.AppendLine("=====================================================");
            return sb.ToString();
        }

        // Méthode pour notifier les abonnés sans interrompre la journalisation
        private void NotifySubscribers(ExceptionLoggedHandler subscribers, DataLog dataLog)
        {
            if (subscribers == null) return;
            // Each handler runs separately, so one failing subscriber cannot stop the others or
            // the logging call.
            foreach (var subscriber in subscribers.GetInvocationList())
            {
                try
                {
                    ((ExceptionLoggedHandler)subscriber)(this, dataLog);
                }
                catch (Exception ex)
                {
                    // If the diagnostic trace is not initialized, this silently returns false and
                    // the handler error is lost.
                    DiagnosticTrace.TryWrite(TraceEventType.Error,
                        "Erreur dans un abonné au journal des exceptions.", ex, out _);
                }
            }
        }

        /// <summary>
        /// Parse un log pour récupérer une exception.
        /// </summary>
        /// <returns>L'exception créée</returns>
        public Exception ParseLogToException(string logEntry)
        {
            // Séparation des lignes du log
            string[] lines = logEntry.Split(new[] { Environment.NewLine }, StringSplitOptions.None);

            // Initialisation des variables pour l'exception
            string message = "";

            // Parcours des lignes du log pour récupérer les informations
            foreach (var line in lines)
            {
                // "Optional Message    : " does not match this prefix. The first match is the
                // outer exception, since inner blocks come after it.
                if (line.StartsWith("Message    : "))
                {
                    message = line.Replace("Message    : ", "");
                    break;
                }
            }

            // Création d'une nouvelle exception avec les informations
            Exception exception = new Exception(message);

            // Only the message is recovered: type, stack trace and inner exceptions are not.
            // Without a Message line the message is empty.
            return exception;
        }

        #endregion
    }
}
