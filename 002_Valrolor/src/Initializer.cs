using System.Diagnostics;
using System.Windows;

namespace Valrolor
{
    internal static class Initializer
    {
        static Initializer()
        {
            // The library is usually first used after Application.Startup has fired, so the
            // dictionaries are merged at once, on the application's thread. Without an Application
            // there is nothing to merge into.
            var application=Application.Current;
            if (application!=null)
            {
                if (application.Dispatcher.CheckAccess()) Current_Startup(application,null);
                else application.Dispatcher.InvokeAsync(() => Current_Startup(application,null));
            }
        }

        private static void Current_Startup(object sender,StartupEventArgs e)
        {
            try
            {
                ResourceLoader.Load();
                Logger.InitializeLogDirectory();
            }
            catch (System.Exception ex)
            {
                Logger.TraceSource.TraceEvent(TraceEventType.Error,0,"[Initializer] Erreur de chargement des ressources : {0}",[ex]);
            }
        }
    }

    /// <summary>
    /// Runs Initializer's static constructor when the assembly is first used. In a host without
    /// WPF at run time (a test host) that constructor cannot run, and nothing is merged.
    /// </summary>
    internal static class InitializerStart
    {
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void Start()
        {
            try { System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(Initializer).TypeHandle); }
            catch (System.Exception) { }
        }
    }
}
