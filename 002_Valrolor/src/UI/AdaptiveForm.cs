/*
 * Shows two sections of form fields side by side, or one tab at a time when the control is
 * narrower than a threshold. Width changes, threshold changes and section selection all run
 * UpdateLayoutMode. That method sets the read-only IsCompact flag the template reacts to and, on
 * entering compact mode, selects the section that holds keyboard focus. Template buttons named
 * FirstTab and SecondTab pick a section by click or arrow key.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Valrolor.UI
{
    public class AdaptiveForm:Control
    {
        public static readonly DependencyProperty AdditionalContentProperty=DependencyProperty.Register(nameof(AdditionalContent),typeof(object),typeof(AdaptiveForm));
        /// <summary>
        /// Rejects zero, negative, infinite and NaN widths; a change re-runs the layout check.
        /// </summary>
        public static readonly DependencyProperty CompactThresholdProperty=DependencyProperty.Register(nameof(CompactThreshold),typeof(double),typeof(AdaptiveForm),new PropertyMetadata(620d,OnLayoutChanged),value=>(double)value>0&&!double.IsInfinity((double)value)&&!double.IsNaN((double)value));
        public static readonly DependencyProperty FirstHeaderProperty=DependencyProperty.Register(nameof(FirstHeader),typeof(string),typeof(AdaptiveForm),new PropertyMetadata(string.Empty));
        public static readonly DependencyProperty SecondHeaderProperty=DependencyProperty.Register(nameof(SecondHeader),typeof(string),typeof(AdaptiveForm),new PropertyMetadata(string.Empty));
        public static readonly DependencyProperty FirstContentProperty=DependencyProperty.Register(nameof(FirstContent),typeof(object),typeof(AdaptiveForm));
        public static readonly DependencyProperty SecondContentProperty=DependencyProperty.Register(nameof(SecondContent),typeof(object),typeof(AdaptiveForm));
        /// <summary>
        /// Only 0 or 1 pass validation, and the property binds two-way by default so a bound source
        /// sees tab changes.
        /// </summary>
        public static readonly DependencyProperty SelectedSectionProperty=DependencyProperty.Register(nameof(SelectedSection),typeof(int),typeof(AdaptiveForm),new FrameworkPropertyMetadata(0,FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,OnLayoutChanged),value=>(int)value==0||(int)value==1);
        /// <summary>
        /// Written only through this key inside the class; outside code reads IsCompactProperty.
        /// </summary>
        private static readonly DependencyPropertyKey IsCompactPropertyKey=DependencyProperty.RegisterReadOnly(nameof(IsCompact),typeof(bool),typeof(AdaptiveForm),new PropertyMetadata(false));
        public static readonly DependencyProperty IsCompactProperty=IsCompactPropertyKey.DependencyProperty;

        /// <summary>
        /// Parts found by name in the template; any of them is null if the template lacks it.
        /// </summary>
        private FrameworkElement? firstSection;
        private FrameworkElement? secondSection;
        private FrameworkElement? additionalSection;
        private Button? firstTab;
        private Button? secondTab;

        [System.ComponentModel.Category("Comportement")]
        [System.ComponentModel.Description("Largeur minimale pour afficher les deux sections côte à côte.")]
        [System.ComponentModel.DefaultValue(typeof(double),"620")]
        public double CompactThreshold { get => (double)GetValue(CompactThresholdProperty); set => SetValue(CompactThresholdProperty,value); }

        [System.ComponentModel.Category("Apparence")]
        [System.ComponentModel.Description("Titre de la première section.")]
        [System.ComponentModel.DefaultValue("")]
        public string FirstHeader { get => (string)GetValue(FirstHeaderProperty); set => SetValue(FirstHeaderProperty,value); }

        [System.ComponentModel.Category("Apparence")]
        [System.ComponentModel.Description("Titre de la seconde section.")]
        [System.ComponentModel.DefaultValue("")]
        public string SecondHeader { get => (string)GetValue(SecondHeaderProperty); set => SetValue(SecondHeaderProperty,value); }

        [System.ComponentModel.Category("Contenu")]
        [System.ComponentModel.Description("Champs de la première section.")]
        public object? FirstContent { get => GetValue(FirstContentProperty); set => SetValue(FirstContentProperty,value); }

        [System.ComponentModel.Category("Contenu")]
        [System.ComponentModel.Description("Champs de la seconde section.")]
        public object? SecondContent { get => GetValue(SecondContentProperty); set => SetValue(SecondContentProperty,value); }

        [System.ComponentModel.Category("Contenu")]
        [System.ComponentModel.Description("Contenu complémentaire conservé entre les deux présentations.")]
        public object? AdditionalContent { get => GetValue(AdditionalContentProperty); set => SetValue(AdditionalContentProperty,value); }

        [System.ComponentModel.Category("Comportement")]
        [System.ComponentModel.Description("Section sélectionnée en présentation compacte, zéro ou un.")]
        [System.ComponentModel.DefaultValue(0)]
        public int SelectedSection { get => (int)GetValue(SelectedSectionProperty); set => SetValue(SelectedSectionProperty,value); }

        [System.ComponentModel.Browsable(false)] public bool IsCompact => (bool)GetValue(IsCompactProperty);

        static AdaptiveForm()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(AdaptiveForm),new FrameworkPropertyMetadata(typeof(AdaptiveForm)));
        }

        /// <summary>
        /// Re-checks compact mode whenever the rendered width changes.
        /// </summary>
        public AdaptiveForm() => SizeChanged+=OnSizeChanged;

        public override void OnApplyTemplate()
        {
            // Unhooks the previous template's buttons first, so reapplying a template neither
            // leaves handlers on old buttons nor attaches them twice.
            if (firstTab!=null)
            {
                firstTab.Click-=OnFirstClicked;
                firstTab.PreviewKeyDown-=OnTabKeyDown;
            }
            if (secondTab!=null)
            {
                secondTab.Click-=OnSecondClicked;
                secondTab.PreviewKeyDown-=OnTabKeyDown;
            }
            base.OnApplyTemplate();
            firstSection=GetTemplateChild("FirstSection") as FrameworkElement;
            secondSection=GetTemplateChild("SecondSection") as FrameworkElement;
            additionalSection=GetTemplateChild("AdditionalSection") as FrameworkElement;
            firstTab=GetTemplateChild("FirstTab")as Button;
            secondTab=GetTemplateChild("SecondTab")as Button;
            if (firstTab!=null)
            {
                firstTab.Click+=OnFirstClicked;
                firstTab.PreviewKeyDown+=OnTabKeyDown;
            }
            if (secondTab!=null)
            {
                secondTab.Click+=OnSecondClicked;
                secondTab.PreviewKeyDown+=OnTabKeyDown;
            }
            // Runs once the parts are known; before the first layout ActualWidth is 0, so the form
            // starts compact until SizeChanged reports a real width.
            UpdateLayoutMode();
        }

        private static void OnLayoutChanged(DependencyObject sender,DependencyPropertyChangedEventArgs args) => ((AdaptiveForm)sender).UpdateLayoutMode();

        private void UpdateLayoutMode()
        {
            // Example: with the default threshold of 620, a width of 500 is compact and a width of
            // 620 or more is not.
            var compact=ActualWidth<CompactThreshold;
            // Only on the switch into compact mode does focus pick the tab: focus in the second or
            // additional section selects 1, focus in the first selects 0, and focus elsewhere
            // leaves the selection unchanged.
            if (compact&&!IsCompact&&Keyboard.FocusedElement is DependencyObject focused)
            {
                if (IsWithin(focused,secondSection)||IsWithin(focused,additionalSection))
                    SetCurrentValue(SelectedSectionProperty,1);
                else if (IsWithin(focused,firstSection))
                    SetCurrentValue(SelectedSectionProperty,0);
            }
            // Set after the section is chosen, so the template shows the focused section as soon
            // as it collapses.
            SetValue(IsCompactPropertyKey,compact);
        }

        /// <summary>
        /// Walks up the visual tree from child, including child itself, and returns true on
        /// reaching parent; a null parent never matches.
        /// </summary>
        private static bool IsWithin(DependencyObject child,DependencyObject parent)
        {
            for (DependencyObject? current=child;current!=null;current=VisualTreeHelper.GetParent(current))
            {
                if (ReferenceEquals(current,parent))
                    return true;
                // A non-Visual element, such as a text element, is compared but never climbed
                // from, so GetParent is never called on it.
                if (current is not Visual)
                    break;
            }
            return false;
        }

        private void OnTabKeyDown(object sender,KeyEventArgs e)
        {
            // Other keys pass through untouched, so Tab and Enter keep their normal behavior.
            if (e.Key!=Key.Right&&e.Key!=Key.Left&&e.Key!=Key.Up&&e.Key!=Key.Down)
                return;
            // Up or Left selects 0, and Down or Right selects 1.
            var target=e.Key==Key.Up||e.Key==Key.Left?0:e.Key==Key.Down||e.Key==Key.Right?1:1-SelectedSection;
            SetCurrentValue(SelectedSectionProperty,target);
            (target==0?firstTab:secondTab)?.Focus();
            // Marks the key handled so the arrow does not also trigger the default focus
            // navigation.
            e.Handled=true;
        }

        private void OnSizeChanged(object sender,SizeChangedEventArgs e) => UpdateLayoutMode();
        /// <summary>
        /// SetCurrentValue changes the value without replacing a binding or a local value set on
        /// SelectedSection.
        /// </summary>
        private void OnFirstClicked(object sender,RoutedEventArgs e) => SetCurrentValue(SelectedSectionProperty,0);
        private void OnSecondClicked(object sender,RoutedEventArgs e) => SetCurrentValue(SelectedSectionProperty,1);
    }
}
