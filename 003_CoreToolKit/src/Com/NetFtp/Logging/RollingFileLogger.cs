using CoreToolKit.Logging;
using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;

namespace CoreToolKit.Com.NetFtp.Logging
{
    /// <summary>
    /// 
    /// logger qui permet d'ecrire dans le fichier log 
    /// 
    /// fichier log sous forme yyyymmdd.log dans le répertoire logs
    /// 
    /// </summary>
    public sealed class RollingFileLogger : ILogger, IDisposable
    {
        private String? _logsDirectory;
        private String? _currentFilePath;
        private DateTime _currentDate;
        /// <summary>
        /// Stays false until a non-blank directory is set. While it is false, every message is
        /// dropped without error.
        /// </summary>
        private Boolean pathInitialized = false;
        private readonly ReaderWriterLockSlim _lock = new();

        /// <summary>
        ///  permet de faire fonctionner le logger vers un fichier journaliser
        /// </summary>
        ///<example> <code> RollingFileLogger logger = new RollingFileLogger(@"C:\Repertoire\Logs"); logger.Info("démarage de l'application"); </code> </example>
        public RollingFileLogger(String logsDirectory)
        {
            // A blank directory leaves the logger off until SetPath.
            if (!String.IsNullOrWhiteSpace(logsDirectory))
            {
                _logsDirectory = logsDirectory;
                _ = System.IO.Directory.CreateDirectory(_logsDirectory);
                // The day's file is created at once, empty, before the first message.
                SwitchFile(DateTime.UtcNow.Date);
                pathInitialized = true;
            }
        }

        public event EventHandler<LogEventArgs>? LogProduced;

        /// <summary>
        /// met a jour le répertoire du logger logger pour ecrire ver le nouveau chemins
        /// </summary>
        /// <example> <code> RollingFileLogger logger = new(String.Empty); logger.SetPath(@"C:\Repertoire\Logs"); logger.Info("démarage de l'application"); </code> </example>
        public void SetPath(String logsDirectory)
        {
            if (!String.IsNullOrWhiteSpace(logsDirectory))
            {
                _logsDirectory = logsDirectory;
                _ = System.IO.Directory.CreateDirectory(_logsDirectory);
                SwitchFile(DateTime.UtcNow.Date);
                pathInitialized = true;
            }
            else
            {
                // A blank path turns logging off. The last file path is kept but no longer used.
                pathInitialized = false;
            }
        }

        public void Info(String message) => Write(LogLevel.Information, message, null);
        public void Warn(String message) => Write(LogLevel.Warning, message, null);
        public void Error(String message, Exception? exception = null) => Write(LogLevel.Error, message, exception);

        private void Write(LogLevel level, String message, Exception? exception)
        {
            // Null messages are dropped as well.
            if (message == null || !pathInitialized)
                return;

            DateTime now = DateTime.UtcNow;
            // Uses the UTC date, so the file changes at UTC midnight, not local midnight.
            RotateIfNeeded(now.Date);

            StringBuilder sb = new();
            // The line holds the round-trip UTC time, the level in upper case, " - ", the message,
            // and " | " plus the exception text when there is one.
            _ = sb.Append(now.ToString("o", CultureInfo.InvariantCulture));
            _ = sb.Append(' ');
            _ = sb.Append(level.ToString().ToUpperInvariant());
            _ = sb.Append(" - ");
            _ = sb.Append(message);

            if (exception != null)
            {
                _ = sb.Append(" | ");
                _ = sb.Append(exception);
            }

            String line = sb.ToString();

            // The write lock, because two appends to one file at once can collide.
            _lock.EnterWriteLock();
            try
            {
                File.AppendAllText(_currentFilePath!, line + Environment.NewLine, Encoding.UTF8);
            }
            finally
            {
                _lock.ExitWriteLock();
            }

            // Subscribers run after the write, outside the lock, on the logging thread, so an
            // exception from a handler reaches the caller.
            LogProduced?.Invoke(this, new LogEventArgs(level, message, exception));
        }

        private void RotateIfNeeded(DateTime today)
        {
            // The unlocked check keeps the common case cheap. The second check, under the write
            // lock, lets only one thread switch the file.
            if (today == _currentDate)
                return;

            _lock.EnterWriteLock();
            try
            {
                if (today != _currentDate)
                    SwitchFile(today);
            }
            finally
            {
                _lock.ExitWriteLock();
            }
        }

        private void SwitchFile(DateTime date)
        {
            _currentDate = date;
            // The file name is the UTC date in yyyyMMdd form followed by ".log".
            String fileName = date.ToString("yyyyMMdd", CultureInfo.InvariantCulture) + ".log";
            _currentFilePath = Path.Combine(_logsDirectory!, fileName);

            if (!File.Exists(_currentFilePath))
                File.WriteAllText(_currentFilePath, String.Empty, Encoding.UTF8);
        }

        public void Dispose()
        {
            // Any later Write that reaches the lock throws ObjectDisposedException.
            _lock.Dispose();
        }
    }
}
