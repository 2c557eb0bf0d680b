using System.Diagnostics;
using System.Windows;

namespace Valrolor
{
    internal static class Initializer
    {
        static Initializer()
        {
            // Subscribes only if an Application already exists when this type first initializes;
            // otherwise this path never loads the dictionaries.
            if (Application.Current!=null)
            {
                Application.Current.Startup+=Current_Startup;
            }
        }

        private static void Current_Startup(object sender,StartupEventArgs e)
        {
            try
            {
                ResourceLoader.Load();
            }
            catch (System.Exception ex)
            {
                Logger.TraceSource.TraceEvent(TraceEventType.Error,0,"[Initializer] Erreur de chargement des ressources : {0}",[ex]);
            }
        }
    }
}
