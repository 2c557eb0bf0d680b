using CoreToolKit.IO;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;

namespace CoreToolKit.Logging
{
    /// <summary>
    /// Enregistreur d'événements pour suivre et journaliser les événements dans l'application.
    /// </summary>
    public class EventLogger
    {
        private string _logFilePath;
        private readonly List<string> _eventLogs;
        private bool _writeLogDisabled = false;
        private readonly List<DataLog> _dataLogs = new List<DataLog>();

        /// <summary>
        /// Délégué pour l'événement déclenché lors de l'enregistrement d'un événement.
        /// </summary>
        /// <param name="sender">L'objet déclenchant l'événement.</param>
        /// <param name="message">Le message structuré de l'événement.</param>
        public delegate void EventLoggedHandler(object sender, DataLog message);

        /// <summary>
        /// Événement déclenché lorsqu'un nouvel événement est enregistré.
        /// </summary>
        public event EventLoggedHandler NewEventLogged;

        /// <summary>
        /// Événement statique déclenché lorsqu'un nouvel événement est enregistré.
        /// </summary>
        public static event EventLoggedHandler EventLogged;

        /// <summary>
        /// Structure pour représenter un événement avec timestamp, nom de la méthode appelante et message.
        /// </summary>
        public struct EventLogData
        {
            /// <summary>
            /// Obtient ou définit le timestamp de l'événement.
            /// </summary>
            public DateTime Timestamp { get; set; }

            /// <summary>
            /// Obtient ou définit le message de l'événement.
            /// </summary>
            public string Message { get; set; }

            /// <summary>
            /// Obtient ou définit le nom de la méthode ayant déclenché l'événement.
            /// </summary>
            public string CallerName { get; set; }

            /// <summary>
            /// Obtient ou définit le chemin complet du fichier source de la méthode ayant déclenché l'événement.
            /// </summary>
            public string CallerFile { get; set; }

            /// <summary>
            /// Obtient ou définit le numéro de ligne dans le fichier source de la méthode ayant déclenché l'événement.
            /// </summary>
            public int CallerLine { get; set; }

            /// <summary>
            /// Renvoie une représentation sous forme de chaîne de caractères de l'événement
            /// dans un format structuré et lisible pour faciliter la journalisation,
            /// le débogage ou l'analyse.
            /// </summary>
            /// <returns>
            /// Une chaîne de caractères décrivant les informations essentielles de l'événement,
            /// un format unique est utilisé 
            /// qui inclut les valeurs de toutes les propriétés importantes :
            /// - la date/heure de l'événement
            /// - le message descriptif de l'événement
            /// - le nom de la méthode appelante
            /// - le chemin du fichier source contenant l'appel
            /// - le numéro de ligne dans le fichier source.
            /// </returns>
            public override string ToString()
            {
                var sb = new StringBuilder();
                sb.AppendLine("=================== EVENT LOG ===================");
                sb.AppendLine($"Date/Heure : {Timestamp}");
                sb.AppendLine($"Message    : {Message}");
                sb.AppendLine($"Méthode    : {CallerName}");
                sb.AppendLine($"Fichier    : {CallerFile}");
                sb.AppendLine($"Ligne      : {CallerLine}");
                sb.AppendLine("================================================");
                return sb.ToString();
            }
        }

        /// <summary>
        /// Obtient ou définit le chemin du fichier de log.
        /// </summary>
        public string LogFilePath
        {
            get { return _logFilePath; }
            set
            {
                // Setting the current path again does nothing.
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
                    _writeLogDisabled = false;
                }
                // An empty string is the only value that turns file writing off.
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
        /// Constructeur de la classe `EventLogger`.
        /// </summary>
        /// <param name="logFilePath">Le chemin du fichier de log.</param>
        /// <param name="entryLimit">Limite du nombre d'entrées de logs stockées en mémoire.</param>
        public EventLogger(string logFilePath = "", int entryLimit = 1000)
        {
            _logFilePath = logFilePath;
            _eventLogs = new List<string>();
            EntryLimit = entryLimit;

            // A bare file name has no directory part, so validation returns false and the file is
            // created relative to the working directory.
            AccessTools.ValidateDirectory(Path.GetDirectoryName(_logFilePath), true, true);

            // Vérifie si le fichier n'existe pas, puis le crée s'il est manquant
            if (logFilePath != "" && !File.Exists(_logFilePath))
            {
                // Création du fichier vide si nécessaire
                File.Create(_logFilePath).Dispose();
            }

            // Si le chemin initial est vide, désactive l'écriture
            if (logFilePath == "")
            {
                _writeLogDisabled = true;
            }
        }

        /// <summary>
        /// Enregistre un événement avec un message et la méthode appelant l'event.
        /// </summary>
        /// <param name="eventMessage">Le message d'événement à journaliser.</param>
        /// <param name="level">Le niveau de sévérité du log (par défaut : Information).</param>
        /// <param name="id">Un identifiant unique pour l'événement (par défaut : 0).</param>
        /// <param name="callerName">Le nom de la méthode ayant appelé cette méthode.</param>
        /// <param name="callerFile">Le chemin du fichier source de la méthode appelante.</param>
        /// <param name="callerLine">La ligne de code dans le fichier source où l'appel a été effectué.</param>
        public void LogEvent(string eventMessage,
            LogLevel level = LogLevel.Information,
            int id = 0,
            [CallerMemberName] string callerName = "",
            [CallerFilePath] string callerFile = "",
            [CallerLineNumber] int callerLine = 0)
        {
            // Utilise la structure interne pour stocker les détails des événements
            var eventLog = new EventLogData
            {
                Timestamp = DateTime.Now,
                Message = eventMessage,
                CallerName = callerName,
                CallerFile = callerFile,
                CallerLine = callerLine
            };

            string sourceDetails = eventLog.ToString();

            // Ajoute un journal générique dans la liste des logs génériques
            var dataLogger = new DataLog(DateTime.Now, eventMessage, callerName, level, id, null, callerName, callerFile, callerLine);
            // The DataLog is added before the file write, so if the append throws, DataLogs has
            // the entry, the string list does not, and no event is raised.
            lock (_dataLogs) _dataLogs.Add(dataLogger);

            // Écrit dans le fichier texte
            if (_writeLogDisabled == false)
            {
                // The file is never trimmed; EntryLimit bounds only the in-memory lists.
                File.AppendAllText(_logFilePath, sourceDetails + Environment.NewLine, Encoding.UTF8);
            }

            // Conserve dans une liste en mémoire pour un accès rapide
            lock (_eventLogs)
                _eventLogs.Add(sourceDetails);

            // Si la liste dépasse la limite, supprime le premier élément
            lock (_eventLogs)
            if (_eventLogs.Count > EntryLimit)
            {
                // Only one entry is removed per call, so lowering EntryLimit shrinks the lists
                // gradually. A limit of zero or less keeps nothing.
                _eventLogs.RemoveAt(0);
            }
            lock (_dataLogs)
            if (_dataLogs.Count > EntryLimit)
            {
                _dataLogs.RemoveAt(0);
            }

            // Déclenche les événements d'entrée
            EventLogged?.Invoke(this, dataLogger);
            // The static event fires before the instance event. A throwing subscriber stops the
            // remaining handlers and propagates to the caller.
            NewEventLogged?.Invoke(this, dataLogger);
        }
        
        /// <summary>
        /// Retourne les messages d'événements stockés en mémoire.
        /// </summary>
        /// <returns>Une énumération des messages d'événements à partir de la liste stockée dans la mémoire.</returns>
        public IEnumerable<string> GetEventLogs()
        {
            // Returns the live list; later calls to LogEvent change what the caller sees.
            return _eventLogs;
        }

        /// <summary>
        /// Vide la liste en mémoire des messages d'événements enregistrés depuis le début afin que le fichier de log soit remis à zéro.
        /// </summary>
        public void ClearLogs()
        {
            // DataLogs is kept; only the string entries and the file are cleared.
            _eventLogs.Clear();
            if (!_writeLogDisabled)
                File.WriteAllText(_logFilePath, string.Empty, Encoding.UTF8);
        }

        /// <summary>
        /// Chargement les logs directement à partir du fichier de log afin qu'ils puissent être relus depuis le programme.
        /// </summary>
        public void LoadLogsFromFile()
        {
            // File.Exists is false for an empty path, so this does nothing while writing is
            // disabled.
            if (File.Exists(_logFilePath))
            {
                var lignes = File.ReadAllLines(_logFilePath, Encoding.UTF8);
                _eventLogs.Clear();
                // Each file line becomes one entry, so a multi-line block loads as several items.
                // EntryLimit is not applied here.
                _eventLogs.AddRange(lignes);
            }
        }
    }
}
