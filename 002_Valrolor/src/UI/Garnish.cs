using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

namespace Valrolor.UI
{
    /// <summary>Bandeau repliable qui affiche son panneau de contenu tant que FoldPanelVisibility est vrai.</summary>
    [ContentProperty(nameof(ContentPanel))]
    public class Garnish : Control
    {
        /// <summary>
        /// Typed as object, so any element or value can be the panel. Content written between the
        /// tags goes here.
        /// </summary>
        public static readonly DependencyProperty ContentPanelProperty = DependencyProperty.Register(nameof(ContentPanel), typeof(object), typeof(Garnish), new PropertyMetadata(null));
        [Category("Contenu"), Description("Panneau affiché dans le bandeau.")]
        public object ContentPanel { get => GetValue(ContentPanelProperty); set => SetValue(ContentPanelProperty, value); }

        /// <summary>
        /// It starts unfolded. It binds two-way by default, so a bound source follows fold changes
        /// made by the template.
        /// </summary>
        public static readonly DependencyProperty FoldPanelVisibilityProperty = DependencyProperty.Register(nameof(FoldPanelVisibility), typeof(bool), typeof(Garnish), new FrameworkPropertyMetadata(true, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));
        [Category("Apparence"), Description("Vrai quand le panneau est déplié.")]
        public bool FoldPanelVisibility { get => (bool)GetValue(FoldPanelVisibilityProperty); set => SetValue(FoldPanelVisibilityProperty, value); }

        /// <summary>
        /// Points the control at its default style keyed by Garnish in Themes/Generic.xaml.
        /// </summary>
        static Garnish() { DefaultStyleKeyProperty.OverrideMetadata(typeof(Garnish), new FrameworkPropertyMetadata(typeof(Garnish))); }
    }
}
