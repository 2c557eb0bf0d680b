/*
 * A tab control for steps that adds three brushes for the selected step and the accent, plus an
 * attached string Number that can be set on each item. None of these properties has a change
 * callback or a render option, so they take effect only where a style or template binds to them.
 * The static constructor makes WPF look up the default style keyed by this type.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Valrolor.UI
{
    /// <summary>Navigation d'étapes sans dépendance métier.</summary>
    public class StepNavigation : TabControl
    {
        /// <summary>
        /// The defaults are fixed named brushes used until a style or the caller replaces them.
        /// </summary>
        public static readonly DependencyProperty SelectedBackgroundProperty = DependencyProperty.Register(nameof(SelectedBackground), typeof(Brush), typeof(StepNavigation), new PropertyMetadata(Brushes.MidnightBlue));
        [System.ComponentModel.Category("Apparence"), System.ComponentModel.Description("Fond de l'étape sélectionnée.")]
        public Brush SelectedBackground { get => (Brush)GetValue(SelectedBackgroundProperty); set => SetValue(SelectedBackgroundProperty, value); }

        public static readonly DependencyProperty SelectedForegroundProperty = DependencyProperty.Register(nameof(SelectedForeground), typeof(Brush), typeof(StepNavigation), new PropertyMetadata(Brushes.White));
        [System.ComponentModel.Category("Apparence"), System.ComponentModel.Description("Texte de l'étape sélectionnée.")]
        public Brush SelectedForeground { get => (Brush)GetValue(SelectedForegroundProperty); set => SetValue(SelectedForegroundProperty, value); }

        public static readonly DependencyProperty AccentBrushProperty = DependencyProperty.Register(nameof(AccentBrush), typeof(Brush), typeof(StepNavigation), new PropertyMetadata(Brushes.Orange));
        [System.ComponentModel.Category("Apparence"), System.ComponentModel.Description("Accent de sélection et de focus clavier.")]
        public Brush AccentBrush { get => (Brush)GetValue(AccentBrushProperty); set => SetValue(AccentBrushProperty, value); }

        /// <summary>
        /// Registered as an attached property, so it can be set on any dependency object, typically
        /// each tab item; an item never given a number reads back as an empty string, not null.
        /// </summary>
        public static readonly DependencyProperty NumberProperty = DependencyProperty.RegisterAttached("Number", typeof(string), typeof(StepNavigation), new PropertyMetadata(string.Empty));
        /// <summary>
        /// The element must not be null, since the value is read through the element's own
        /// GetValue.
        /// </summary>
        public static string GetNumber(DependencyObject element) => (string)element.GetValue(NumberProperty);
        public static void SetNumber(DependencyObject element, string value) => element.SetValue(NumberProperty, value);

        static StepNavigation() => DefaultStyleKeyProperty.OverrideMetadata(typeof(StepNavigation), new FrameworkPropertyMetadata(typeof(StepNavigation)));
    }
}
