/*
 * Window that hosts a detached pane and maps its title-bar buttons to actions: reattach the pane,
 * minimize, toggle maximize, or hide it.
 */
using System.Windows;

namespace Valrolor.UI;

internal partial class FloatingPaneWindow : Window
{
    internal FloatingPaneWindow(DetachablePane pane)
    {
        Pane = pane;
        InitializeComponent();
    }

    public DetachablePane Pane { get; }

    private void OnAttach(object sender, RoutedEventArgs e) => Pane.Attach();

    private void OnMinimize(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;

    private void OnMaximize(object sender, RoutedEventArgs e)
    {
        WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
    }

    /// <summary>
    /// SetCurrentValue closes the pane without removing any binding set on IsOpen, which SetValue
    /// would replace.
    /// </summary>
    private void OnHide(object sender, RoutedEventArgs e) => Pane.SetCurrentValue(DetachablePane.IsOpenProperty, false);
}
