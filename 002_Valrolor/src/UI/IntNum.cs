using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Valrolor.UI
{
    /// <summary>
    /// Saisie d'un entier borné : zone de texte PART_Text, boutons PART_Up et PART_Down.
    /// </summary>
    [TemplatePart(Name = PartText, Type = typeof(TextBox))]
    [TemplatePart(Name = PartUp, Type = typeof(System.Windows.Controls.Primitives.ButtonBase))]
    [TemplatePart(Name = PartDown, Type = typeof(System.Windows.Controls.Primitives.ButtonBase))]
    public class IntNum : Control
    {
        private const string PartText = "PART_Text";
        private const string PartUp = "PART_Up";
        private const string PartDown = "PART_Down";
        private TextBox text;

        /// <summary>
        /// Changing either bound recoerces Value, so a current value outside the new range is
        /// clamped at once.
        /// </summary>
        public static readonly DependencyProperty MinimumProperty = DependencyProperty.Register(nameof(Minimum), typeof(int), typeof(IntNum), new PropertyMetadata(int.MinValue, OnRangeChanged));
        [Category("Valeur"), Description("Valeur minimale.")]
        public int Minimum { get => (int)GetValue(MinimumProperty); set => SetValue(MinimumProperty, value); }

        public static readonly DependencyProperty MaximumProperty = DependencyProperty.Register(nameof(Maximum), typeof(int), typeof(IntNum), new PropertyMetadata(int.MaxValue, OnRangeChanged));
        [Category("Valeur"), Description("Valeur maximale.")]
        public int Maximum { get => (int)GetValue(MaximumProperty); set => SetValue(MaximumProperty, value); }

        public static readonly DependencyProperty StepProperty = DependencyProperty.Register(nameof(Step), typeof(int), typeof(IntNum), new PropertyMetadata(1));
        [Category("Valeur"), Description("Pas des boutons.")]
        public int Step { get => (int)GetValue(StepProperty); set => SetValue(StepProperty, value); }

        /// <summary>
        /// Every write is clamped by coercion. The changed callback only refreshes the text.
        /// </summary>
        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(nameof(Value), typeof(int), typeof(IntNum),
            new FrameworkPropertyMetadata(0, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, (d, e) => ((IntNum)d).ShowValue(), (d, v) => ((IntNum)d).Clamp((int)v)));
        [Category("Valeur"), Description("Valeur entière, bornée par Minimum et Maximum.")]
        public int Value { get => (int)GetValue(ValueProperty); set => SetValue(ValueProperty, value); }

        static IntNum() { DefaultStyleKeyProperty.OverrideMetadata(typeof(IntNum), new FrameworkPropertyMetadata(typeof(IntNum))); }

        private static void OnRangeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) => d.CoerceValue(ValueProperty);

        /// <summary>
        /// When Minimum exceeds Maximum, Minimum wins. For example, Minimum 10, Maximum 5 and value
        /// 7 give 10.
        /// </summary>
        private int Clamp(int value) => Math.Max(Minimum, Math.Min(Maximum, value));

        /// <summary>Adds count steps to Value; the result stays within Minimum and Maximum.</summary>
        private void Increment(int count) => Value = Clamp((int)Math.Clamp((long)Value + (long)count * Step, int.MinValue, int.MaxValue));

        public override void OnApplyTemplate()
        {
            // Handlers come off the previous TextBox so a reapplied template leaves no old box
            // committing into this control.
            if (text != null)
            {
                text.LostFocus -= OnTextCommit;
                text.KeyDown -= OnTextKeyDown;
            }
            base.OnApplyTemplate();
            text = GetTemplateChild(PartText) as TextBox;
            if (text != null)
            {
                text.LostFocus += OnTextCommit;
                text.KeyDown += OnTextKeyDown;
            }
            // Increment adds in long, so a step past int.MaxValue saturates instead of wrapping.
            // For example, 2147483647 + 1 stays 2147483647.
            if (GetTemplateChild(PartUp) is System.Windows.Controls.Primitives.ButtonBase up) up.Click += (s, e) => Increment(1);
            if (GetTemplateChild(PartDown) is System.Windows.Controls.Primitives.ButtonBase down) down.Click += (s, e) => Increment(-1);
            ShowValue();
        }

        private void OnTextKeyDown(object sender, KeyEventArgs e)
        {
            // Enter commits as losing focus does. The key is not marked handled.
            if (e.Key == Key.Enter) OnTextCommit(sender, e);
        }

        /// <summary>A typed number is clamped; any other text brings back the current value.</summary>
        private void OnTextCommit(object sender, RoutedEventArgs e)
        {
            // NumberStyles.Integer allows a sign and surrounding spaces but no group separators,
            // so "1 000" is rejected. A number outside the int range also fails and brings back
            // the current value.
            if (int.TryParse(text.Text, NumberStyles.Integer, CultureInfo.CurrentCulture, out int typed)) Value = Clamp(typed);
            // This runs even when Value is unchanged, because the property callback then does not
            // fire and the typed text would stay.
            ShowValue();
        }

        private void ShowValue()
        {
            // text is null until the template applies. OnApplyTemplate shows the value then.
            if (text != null) text.Text = Value.ToString(CultureInfo.CurrentCulture);
        }
    }
}
