/*
 * Declares a templated content control with title, message, detail and icon properties, whose look
 * is defined by a style.
 */
using System.Windows;
using System.Windows.Controls;

namespace Valrolor.UI
{
    public class ActionNotice:ContentControl
    {
        /// <summary>
        /// The three text properties default to an empty string rather than null, matching the
        /// DefaultValue attributes that designers see.
        /// </summary>
        public static readonly DependencyProperty TitleProperty=DependencyProperty.Register(nameof(Title),typeof(string),typeof(ActionNotice),new PropertyMetadata(string.Empty));
        public static readonly DependencyProperty MessageProperty=DependencyProperty.Register(nameof(Message),typeof(string),typeof(ActionNotice),new PropertyMetadata(string.Empty));
        public static readonly DependencyProperty DetailProperty=DependencyProperty.Register(nameof(Detail),typeof(string),typeof(ActionNotice),new PropertyMetadata(string.Empty));
        /// <summary>
        /// Icon accepts any object and defaults to null.
        /// </summary>
        public static readonly DependencyProperty IconProperty=DependencyProperty.Register(nameof(Icon),typeof(object),typeof(ActionNotice),new PropertyMetadata(null));

        /// <summary>
        /// Makes the control look up its default style by its own type, so its template comes from
        /// a style keyed by ActionNotice.
        /// </summary>
        static ActionNotice() { DefaultStyleKeyProperty.OverrideMetadata(typeof(ActionNotice),new FrameworkPropertyMetadata(typeof(ActionNotice))); }

        /// <summary>
        /// Category, Description and DefaultValue only inform designers and property grids; they do
        /// not set the value.
        /// </summary>
        [System.ComponentModel.Category("Données")]
        [System.ComponentModel.Description("Titre du bandeau fourni par l'application.")]
        [System.ComponentModel.DefaultValue("")]
        public string Title { get => (string)GetValue(TitleProperty); set => SetValue(TitleProperty,value); }

        [System.ComponentModel.Category("Données")]
        [System.ComponentModel.Description("Message principal du bandeau.")]
        [System.ComponentModel.DefaultValue("")]
        public string Message { get => (string)GetValue(MessageProperty); set => SetValue(MessageProperty,value); }

        [System.ComponentModel.Category("Données")]
        [System.ComponentModel.Description("Détail contextuel facultatif.")]
        [System.ComponentModel.DefaultValue("")]
        public string Detail { get => (string)GetValue(DetailProperty); set => SetValue(DetailProperty,value); }

        [System.ComponentModel.Category("Apparence")]
        [System.ComponentModel.Description("Contenu graphique facultatif du bandeau.")]
        [System.ComponentModel.DefaultValue(null)]
        public object? Icon { get => GetValue(IconProperty); set => SetValue(IconProperty,value); }
    }
}
