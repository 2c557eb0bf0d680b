/*
 * Creates a Logs folder beside the application, deletes its files created more than 30 days ago,
 * then points the shared TraceSource at one file named after today's date. The source's switch is
 * Verbose, so events of every level reach the file.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace Valrolor
{
    internal static class Logger
    {
        public static readonly TraceSource TraceSource=new TraceSource("ValrolorTraceSource"){ Switch=new SourceSwitch("ValrolorSwitch","Verbose") };
        public static void InitializeLogDirectory()
        {
            var logsFolder=Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"Logs");
            if (!Directory.Exists(logsFolder))
                Directory.CreateDirectory(logsFolder);

            foreach (var file in Directory.GetFiles(logsFolder)
                                          .Select(f => new FileInfo(f))
                                          .Where(f => f.CreationTime<DateTime.Now.AddDays(-30)))
            {
                try { file.Delete(); }
                catch (Exception ex)
                {
                    // Deletion warnings are traced before the listeners are replaced below, so
                    // they go to whatever listeners the source has at that moment.
                    TraceSource.TraceEvent(TraceEventType.Warning,0,"[Logger] Impossible de supprimer le fichier log : {0}",ex);
                }
            }

            var logPath=Path.Combine(logsFolder,$"{DateTime.Now:yyyy-MM-dd}.log");
            foreach (var listener in TraceSource.Listeners)
            {
                if (listener is TextWriterTraceListener oldListener)
                    oldListener.Close();
            }

            // Clearing removes every listener, including any default one, so from here on events
            // go only to today's file.
            TraceSource.Listeners.Clear();
            TraceSource.Listeners.Add(new TextWriterTraceListener(logPath));
            TraceSource.Flush();
        }
    }
}
