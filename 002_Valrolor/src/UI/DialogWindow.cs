/*
 * Base window for dialogs that centres on its owner and closes itself when
 * ApplicationCommands.Close is executed inside it. It registers its own default style key so a
 * theme style targeting DialogWindow applies. Header brushes default to system control colours,
 * and the close label defaults to the Close command's built-in text.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace Valrolor.UI;

/// <summary>Dialogue centré sur sa fenêtre propriétaire avec commande Fermer explicite.</summary>
public class DialogWindow : Window
{
    public static readonly DependencyProperty HeaderBackgroundProperty;
    public static readonly DependencyProperty HeaderForegroundProperty;
    public static readonly DependencyProperty CloseLabelProperty;

    static DialogWindow()
    {
        HeaderBackgroundProperty = DependencyProperty.Register(nameof(HeaderBackground), typeof(Brush), typeof(DialogWindow), new PropertyMetadata(SystemColors.ControlBrush));
        HeaderForegroundProperty = DependencyProperty.Register(nameof(HeaderForeground), typeof(Brush), typeof(DialogWindow), new PropertyMetadata(SystemColors.ControlTextBrush));
        CloseLabelProperty = DependencyProperty.Register(nameof(CloseLabel), typeof(string), typeof(DialogWindow), new PropertyMetadata(ApplicationCommands.Close.Text));
        // Without this override the window would pick up the plain Window style instead of the
        // DialogWindow style.
        DefaultStyleKeyProperty.OverrideMetadata(typeof(DialogWindow), new FrameworkPropertyMetadata(typeof(DialogWindow)));
    }

    public DialogWindow()
    {
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // Any element inside the window that raises ApplicationCommands.Close, such as a close
        // button in the template, reaches this binding.
        CommandBindings.Add(new CommandBinding(ApplicationCommands.Close, OnClose));
    }

    [Category("Apparence"), Description("Fond de la barre de titre du dialogue.")]
    public Brush HeaderBackground { get => (Brush)GetValue(HeaderBackgroundProperty); set => SetValue(HeaderBackgroundProperty, value); }

    [Category("Apparence"), Description("Brosse du titre et de la commande de fermeture.")]
    public Brush HeaderForeground { get => (Brush)GetValue(HeaderForegroundProperty); set => SetValue(HeaderForegroundProperty, value); }

    [Category("Contenu"), Description("Libellé localisé de fermeture, utilisé par l'accessibilité et l'infobulle.")]
    public string CloseLabel { get => (string)GetValue(CloseLabelProperty); set => SetValue(CloseLabelProperty, value); }

    /// <summary>
    /// Marking the command handled stops it from routing any further before the window closes.
    /// </summary>
    private void OnClose(object sender, ExecutedRoutedEventArgs e)
    {
        e.Handled = true;
        Close();
    }
}
