/*
 * Extends TabControl with a style looked up under its own type and three styling properties the
 * template can bind to: an accent brush, a background for the selected tab, and a margin around
 * the selected content.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Valrolor.UI;

public class UnderlineTabs : TabControl
{
    /// <summary>
    /// Defaults to the system highlight brush, so the accent follows the Windows colour scheme
    /// unless it is set.
    /// </summary>
    public static readonly DependencyProperty AccentBrushProperty = DependencyProperty.Register(
        nameof(AccentBrush), typeof(Brush), typeof(UnderlineTabs),
        new PropertyMetadata(SystemColors.HighlightBrush));

    /// <summary>
    /// Transparent by default, which leaves the selected tab without a fill of its own.
    /// </summary>
    public static readonly DependencyProperty SelectedBackgroundProperty = DependencyProperty.Register(
        nameof(SelectedBackground), typeof(Brush), typeof(UnderlineTabs),
        new PropertyMetadata(Brushes.Transparent));

    /// <summary>
    /// The default adds 16 units of space above the content, separating it from the tab strip.
    /// </summary>
    public static readonly DependencyProperty ContentMarginProperty = DependencyProperty.Register(
        nameof(ContentMargin), typeof(Thickness), typeof(UnderlineTabs),
        new PropertyMetadata(new Thickness(0, 16, 0, 0)));

    static UnderlineTabs()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(UnderlineTabs), new FrameworkPropertyMetadata(typeof(UnderlineTabs)));
    }

    [System.ComponentModel.Category("Apparence")]
    [System.ComponentModel.Description("Brosse du texte actif, du soulignement et du focus clavier.")]
    public Brush AccentBrush
    {
        get => (Brush)GetValue(AccentBrushProperty);
        set => SetValue(AccentBrushProperty, value);
    }

    [System.ComponentModel.Category("Apparence")]
    [System.ComponentModel.Description("Fond facultatif de l'onglet sélectionné.")]
    public Brush SelectedBackground
    {
        get => (Brush)GetValue(SelectedBackgroundProperty);
        set => SetValue(SelectedBackgroundProperty, value);
    }

    [System.ComponentModel.Category("Disposition")]
    [System.ComponentModel.Description("Marge du contenu sélectionné, en unités WPF.")]
    public Thickness ContentMargin
    {
        get => (Thickness)GetValue(ContentMarginProperty);
        set => SetValue(ContentMarginProperty, value);
    }
}
