/*
 * A content control carrying three brushes, for accent, secondary details and inner surfaces, with
 * fixed defaults and no change callbacks, for a style or template to bind to. The class draws
 * nothing itself. The static constructor makes WPF look up the default style keyed by SymbolIcon.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Valrolor.UI
{
    /// <summary>Symbole vectoriel léger.</summary>
    public class SymbolIcon : ContentControl
    {
        /// <summary>
        /// The default is a shared named brush until the caller or a style replaces it.
        /// </summary>
        public static readonly DependencyProperty AccentBrushProperty = DependencyProperty.Register(nameof(AccentBrush), typeof(Brush), typeof(SymbolIcon), new PropertyMetadata(Brushes.DodgerBlue));
        [Category("Apparence"), Description("Brosse d'accent des symboles vectoriels.")]
        public Brush AccentBrush { get => (Brush)GetValue(AccentBrushProperty); set => SetValue(AccentBrushProperty, value); }

        public static readonly DependencyProperty SecondaryBrushProperty = DependencyProperty.Register(nameof(SecondaryBrush), typeof(Brush), typeof(SymbolIcon), new PropertyMetadata(Brushes.Gray));
        [Category("Apparence"), Description("Brosse des détails secondaires des symboles.")]
        public Brush SecondaryBrush { get => (Brush)GetValue(SecondaryBrushProperty); set => SetValue(SecondaryBrushProperty, value); }

        public static readonly DependencyProperty SurfaceBrushProperty = DependencyProperty.Register(nameof(SurfaceBrush), typeof(Brush), typeof(SymbolIcon), new PropertyMetadata(Brushes.White));
        [Category("Apparence"), Description("Brosse de surface des détails internes des symboles.")]
        public Brush SurfaceBrush { get => (Brush)GetValue(SurfaceBrushProperty); set => SetValue(SurfaceBrushProperty, value); }

        /// <summary>
        /// Without this override the control would use the ContentControl style.
        /// </summary>
        static SymbolIcon() => DefaultStyleKeyProperty.OverrideMetadata(typeof(SymbolIcon), new FrameworkPropertyMetadata(typeof(SymbolIcon)));
    }
}
