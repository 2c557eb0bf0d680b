/*
 * A user control that exposes ItemsSource, IsReadOnly and four brushes, and mirrors its palette
 * into six local resources with ValrolorDate keys. ApplyPalette runs once after
 * InitializeComponent and again through OnPaletteChanged whenever Background, Foreground,
 * BorderBrush or AccentBrush changes. The callbacks for the first three are added in the static
 * constructor; AccentBrush declares its own. ItemsSource, IsReadOnly and ErrorBrush have no
 * callbacks here.
 */
using System.Collections;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Valrolor.UI
{
    /// <summary>Éditeur d'un agrégat structuré; le chargement et la validation métier restent à l'intégrateur.</summary>
    public partial class StructuredFieldEditor : UserControl
    {
        /// <summary>
        /// The sequence is stored as given, with no copy and no callback.
        /// </summary>
        public static readonly DependencyProperty ItemsSourceProperty = DependencyProperty.Register(nameof(ItemsSource), typeof(IEnumerable), typeof(StructuredFieldEditor), new PropertyMetadata(null));
        [Category("Données"), Description("Champs structurés à présenter, sans copie ni mutation implicite."), DefaultValue(null)]
        public IEnumerable ItemsSource { get => (IEnumerable)GetValue(ItemsSourceProperty); set => SetValue(ItemsSourceProperty, value); }
        public static readonly DependencyProperty IsReadOnlyProperty = DependencyProperty.Register(nameof(IsReadOnly), typeof(bool), typeof(StructuredFieldEditor), new PropertyMetadata(false));
        [Category("Comportement"), Description("Protège tous les champs et commandes de l'éditeur."), DefaultValue(false)]
        public bool IsReadOnly { get => (bool)GetValue(IsReadOnlyProperty); set => SetValue(IsReadOnlyProperty, value); }

        public static readonly DependencyProperty ErrorBrushProperty = DependencyProperty.Register(nameof(ErrorBrush), typeof(Brush), typeof(StructuredFieldEditor), new PropertyMetadata(Brushes.Firebrick));
        [Category("Apparence"), Description("Brosse des motifs de correction et de validation.")]
        public Brush ErrorBrush { get => (Brush)GetValue(ErrorBrushProperty); set => SetValue(ErrorBrushProperty, value); }
        public static readonly DependencyProperty AccentBrushProperty = DependencyProperty.Register(nameof(AccentBrush), typeof(Brush), typeof(StructuredFieldEditor), new PropertyMetadata(SystemColors.HighlightBrush, OnPaletteChanged));
        [Category("Apparence"), Description("Accent du calendrier et des sélections.")]
        public Brush AccentBrush { get => (Brush)GetValue(AccentBrushProperty); set => SetValue(AccentBrushProperty, value); }
        /// <summary>
        /// Overriding metadata for this type adds OnPaletteChanged and new system-color defaults to
        /// inherited properties; Foreground keeps the Inherits option, so it still flows down to
        /// child elements.
        /// </summary>
        static StructuredFieldEditor() { BackgroundProperty.OverrideMetadata(typeof(StructuredFieldEditor), new FrameworkPropertyMetadata(SystemColors.WindowBrush, OnPaletteChanged)); ForegroundProperty.OverrideMetadata(typeof(StructuredFieldEditor), new FrameworkPropertyMetadata(SystemColors.WindowTextBrush, FrameworkPropertyMetadataOptions.Inherits, OnPaletteChanged)); BorderBrushProperty.OverrideMetadata(typeof(StructuredFieldEditor), new FrameworkPropertyMetadata(SystemColors.ActiveBorderBrush, OnPaletteChanged)); }

        public StructuredFieldEditor()
        {
            InitializeComponent();
            // Runs after the markup is loaded, so these entries replace any same-key entries the
            // markup defines.
            ApplyPalette();
        }

        private void ApplyPalette()
        {
            // Each brush falls back to a system brush when it is explicitly set to null.
            Resources["ValrolorDateSurfaceBrush"] = Background ?? SystemColors.WindowBrush;
            Resources["ValrolorDateForegroundBrush"] = Foreground ?? SystemColors.WindowTextBrush;
            Resources["ValrolorDateBorderBrush"] = BorderBrush ?? SystemColors.ActiveBorderBrush;
            Resources["ValrolorDateAccentBrush"] = AccentBrush ?? SystemColors.HighlightBrush;
            // The muted brush reuses Foreground and falls back to GrayTextBrush only when
            // Foreground is null.
            Resources["ValrolorDateMutedBrush"] = Foreground ?? SystemColors.GrayTextBrush;
            // CloneCurrentValue gives an unfrozen copy, so the opacity can be changed without
            // touching the shared accent brush; system brushes are frozen and could not be
            // modified.
            var selection = (AccentBrush ?? SystemColors.HighlightBrush).CloneCurrentValue();
            // The opacity replaces, not multiplies, any opacity the accent already had; 0.5
            // becomes 0.18.
            selection.Opacity = 0.18d;
            Resources["ValrolorDateSelectionBrush"] = selection;
        }

        /// <summary>
        /// The cast holds because these callbacks are registered only for StructuredFieldEditor and
        /// its subclasses.
        /// </summary>
        private static void OnPaletteChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args) => ((StructuredFieldEditor)sender).ApplyPalette();
    }
}
