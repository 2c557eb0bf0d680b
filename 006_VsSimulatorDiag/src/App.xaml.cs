using System.Windows;

namespace VsSimulatorDiag;

/// <summary>Starts MainWindow (StartupUri in App.xaml).</summary>
public partial class App : Application
{
}
