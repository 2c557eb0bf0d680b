using System;

namespace CoreToolKit.Logging
{
    /// <summary>
    /// Représente une entrée de journal structurée.
    /// </summary>
    public struct DataLog
    {
        /// <summary>
        /// Gets the timestamp of the log entry.
        /// </summary>
        public DateTime Timestamp { get; set; }

        /// <summary>
        /// Gets the unique identifier for the log entry.
        /// </summary>
        public int Id { get; set; }

        /// <summary>
        /// Gets the log message.
        /// </summary>
        public string Message { get; set; }

        /// <summary>
        /// Gets the source of the log entry.
        /// </summary>
        public string Source { get; set; }

        /// <summary>
        /// Gets the log level.
        /// </summary>
        public LogLevel Level { get; set; }

        /// <summary>
        /// Gets the exception associated with the log entry, if any.
        /// </summary>
        public Exception Exception { get; set; }

        /// <summary>
        /// Gets the caller name.
        /// </summary>
        public string CallerName { get; set; }

        /// <summary>
        /// Gets the caller file path.
        /// </summary>
        public string CallerFile { get; set; }

        /// <summary>
        /// Gets the caller line number.
        /// </summary>
        public string CallerLine { get; set; }

        /// <summary>
        /// Initialise une nouvelle entrée de journal.
        /// </summary>
        /// <param name="timestamp">
        /// L'horodatage de l'entrée de journal.
        /// </param>
        /// <param name="message">
        /// Le message décrivant l'événement ou l'erreur journalisé.
        /// </param>
        /// <param name="source">
        /// La source à l'origine de l'entrée de journal (nom du système ou module).
        /// </param>
        /// <param name="level">
        /// Le niveau de gravité associé à cette entrée (par exemple <c>Error</c> ou <c>Information</c>).
        /// </param>
        /// <param name="id">
        /// Un identifiant numérique pour l'entrée de journal.
        /// Utile pour filtrer ou classer les entrées.
        /// </param>
        /// <param name="exception">
        /// (Optionnel) L'exception associée à l'entrée de journal, le cas échéant.
        /// </param>
        /// <param name="callerName">
        /// (Optionnel) Le nom de la méthode ou du membre appelant ayant généré l'entrée de journal.
        /// </param>
        /// <param name="callerFile">
        /// (Optionnel) Le chemin du fichier source contenant l'appel.
        /// </param>
        /// <param name="callerLine">
        /// (Optionnel) Le numéro de ligne dans le fichier source où l'appel s'est produit.
        /// </param>
        /// <remarks>
        /// Cette structure est utilisée par les journaliseurs pour stocker les informations
        /// nécessaires au formatage ou au suivi des événements.  
        /// Elle peut servir à sérialiser, stocker en mémoire ou afficher des messages de log
        /// contextualisés.
        /// </remarks>
        public DataLog(
            DateTime timestamp,
            string message,
            string source,
            LogLevel level,
            int id,
            Exception exception = null,
            string callerName = "",
            string callerFile = "",
            int callerLine = 0)
        {
            // As a struct, each copy is independent; changing a property on a copy in a list does
            // not change the stored entry.
            Timestamp = timestamp;
            Message = message;
            Source = source;
            Level = level;
            Id = id;
            Exception = exception;
            CallerName = callerName;
            CallerFile = callerFile;
            // The line is stored as text, so the default 0 becomes "0" rather than being omitted.
            CallerLine = callerLine.ToString();
        }

        /// <summary>
        /// Returns a string representation of the log entry.
        /// </summary>
        /// <returns>A formatted string representing the log entry.</returns>
        public override string ToString()
        {
            // Timestamp uses the current culture. Enum.GetName returns null for an undefined
            // level, which prints as empty.
            return $"Date {Timestamp.ToString()}" +
                   $"\r\nID : {Id}" +
                   $"\r\nSource : {Source}" +
                   $"\r\nLevel : {Enum.GetName(typeof(LogLevel), Level)}" +
                   $"\r\nMessage : {Message}" +
                   $"\r\nMethod : {CallerName}" +
                   $"\r\nFile : {CallerFile}" +
                   $"\r\nLine : {CallerLine}";
        }
    }
}
