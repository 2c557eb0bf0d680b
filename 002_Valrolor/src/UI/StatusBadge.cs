/*
 * A content control for a status label with an optional text icon, a corner radius and a read-only
 * HasPlainTextContent flag. The flag is recomputed whenever Content, ContentTemplate or
 * ContentTemplateSelector changes. It is true only for string content with neither template set,
 * so a style can trigger on it to treat plain text differently from templated content. The static
 * constructor points the default style lookup at this type.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace Valrolor.UI
{
    /// <summary>Étiquette d'état sans métier, alimentée par les ressources de thème d'Valrolor.</summary>
    public class StatusBadge : ContentControl
    {
        /// <summary>
        /// The default is an empty string rather than null.
        /// </summary>
        public static readonly DependencyProperty IconProperty = DependencyProperty.Register(nameof(Icon), typeof(string), typeof(StatusBadge), new PropertyMetadata(""));
        [Category("Apparence"), Description("Icône textuelle facultative placée avant le contenu."), DefaultValue("")]
        public string Icon { get => (string)GetValue(IconProperty); set => SetValue(IconProperty, value); }

        public static readonly DependencyProperty CornerRadiusProperty = DependencyProperty.Register(nameof(CornerRadius), typeof(CornerRadius), typeof(StatusBadge), new PropertyMetadata(new CornerRadius(14d)));
        [Category("Apparence"), Description("Rayon des coins de l'étiquette d'état.")]
        public CornerRadius CornerRadius { get => (CornerRadius)GetValue(CornerRadiusProperty); set => SetValue(CornerRadiusProperty, value); }

        /// <summary>Indique que le contenu est un texte brut affiché sans modèle.</summary>
        private static readonly DependencyPropertyKey HasPlainTextContentPropertyKey = DependencyProperty.RegisterReadOnly(nameof(HasPlainTextContent), typeof(bool), typeof(StatusBadge), new PropertyMetadata(false));
        /// <summary>
        /// Exposed from the private key, so any code can read or bind the flag, but only this class
        /// can set it through SetValue with the key.
        /// </summary>
        public static readonly DependencyProperty HasPlainTextContentProperty = HasPlainTextContentPropertyKey.DependencyProperty;
        [Browsable(false)]
        public bool HasPlainTextContent => (bool)GetValue(HasPlainTextContentProperty);

        protected override void OnContentChanged(object oldContent, object newContent)
        {
            base.OnContentChanged(oldContent, newContent);
            // A change of content alone can switch the flag, for example from a string to a visual
            // element.
            UpdateContentMode();
        }

        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);
            // Only the two template properties are checked; every other property change leaves the
            // flag as it is.
            if (e.Property == ContentTemplateProperty || e.Property == ContentTemplateSelectorProperty) UpdateContentMode();
        }

        /// <summary>
        /// Content "Ready" with no template gives true; the same string with a ContentTemplate, a
        /// TextBlock, or null content gives false.
        /// </summary>
        private void UpdateContentMode() => SetValue(HasPlainTextContentPropertyKey, Content is string && ContentTemplate == null && ContentTemplateSelector == null);

        /// <summary>
        /// Makes WPF look up the default style keyed by StatusBadge instead of the one for
        /// ContentControl.
        /// </summary>
        static StatusBadge() { DefaultStyleKeyProperty.OverrideMetadata(typeof(StatusBadge), new FrameworkPropertyMetadata(typeof(StatusBadge))); }
    }
}
