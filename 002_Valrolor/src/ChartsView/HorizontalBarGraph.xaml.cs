/*
 * Draws a horizontal bar gauge. Its filled length and its draggable indicator follow Value between
 * Minimum and Maximum, and code repositions the named XAML parts: bar lines, indicator canvas and
 * text fields. Most property change callbacks, size changes and the Loaded event all lead to
 * UpdateBar. UpdateBar does nothing until the control is loaded, so values set from markup are
 * drawn in one pass once layout sizes exist. UpdateBar works out the pixel span from the bar
 * container's measured size and the line caps, places the border, background and progress line
 * endpoints and positions the indicator; FieldValueAlign then flips and pads the value label so it
 * stays inside the container. Thumb drag events turn pixel movement into Value changes, either
 * continuously or in whole Interval steps, through a shared pixel accumulator.
 */
using CoreToolKit.MathUtilities;
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Effects;
using Color = System.Windows.Media.Color;
using Point = System.Windows.Point;

namespace Valrolor.ChartsView
{
    /// <summary>
    /// Interaction logic for HorizontalBarGraph.xaml
    /// </summary>
    public partial class HorizontalBarGraph : UserControl
    {
        /// <summary>
        /// The three brush properties are registered with a null default, so their defaults are
        /// assigned here instead. Markup that uses the control sets its attributes after this
        /// constructor runs, so those values replace these defaults.
        /// </summary>
        public HorizontalBarGraph()
        {
            InitializeComponent();

            if (ForegroundBar is null)
                ForegroundBar = Brushes.Green;

            if (BackgroundBar is null)
                BackgroundBar = Brushes.WhiteSmoke;

            if (BorderBrushBar is null)
                BorderBrushBar = Brushes.Gray;

            // FindResource throws when no resource with that key can be found, so the grip
            // resource must be reachable from this control's resources or from those above it.
            if (IndicatorShapeStyle == null)
                IndicatorShapeStyle = FindResource("grip");

            // Bar geometry depends on ActualWidth and ActualHeight, which exist only after layout,
            // so both size changes and Loaded redraw. The Loaded call is the first one that passes
            // the IsLoaded check in UpdateBar.
            SizeChanged += HorizontalBarGraph_SizeChanged;
            Loaded += (s, e) => UpdateBar();
        }

        private void HorizontalBarGraph_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            UpdateBar();
        }

        #region Propriétés de dépendances

        #region Propriétés graphiques
        /// <summary>
        /// Couleur de la barre de progression
        /// </summary>
        [Category("ProgressBar")]
        [Description("Couleur de la barre de progression")]
        public Brush ForegroundBar
        {
            get => (Brush)GetValue(ForegroundBarProperty);
            set => SetValue(ForegroundBarProperty, value);
        }

        /// <summary>
        /// Couleur de l'arrière plan de la barre de progression
        /// </summary>
        [Category("ProgressBar")]
        [Description("Couleur de l&apos;arrière plan de la barre de progression")]
        public Brush BackgroundBar
        {
            get => (Brush)GetValue(BackgroundBarProperty);
            set => SetValue(BackgroundBarProperty, value);
        }

        /// <summary>
        /// Couleur de la bordure de la barre de progression
        /// </summary>
        [Category("ProgressBar")]
        [Description("Couleur de la bordure de la barre de progression")]
        public Brush BorderBrushBar
        {
            get => (Brush)GetValue(BorderBrushBarProperty);
            set => SetValue(BorderBrushBarProperty, value);
        }

        /// <summary>
        /// Épaisseur de la bordure de la barre de progression
        /// </summary>
        [Category("ProgressBar")]
        [Description("Épaisseur de la bordure de la barre de progression")]
        public double BorderThicknessBar
        {
            // Subtracted twice from the container height for the inner strokes: a value of 1 on a
            // 6-pixel-high container leaves 4-pixel background and progress strokes.
            get => (double)GetValue(BorderThicknessBarProperty);
            set => SetValue(BorderThicknessBarProperty, value);
        }

        /// <summary>
        /// Style du début de la bordure de la barre de progression
        /// </summary>
        [Category("ProgressBar")]
        [Description("Style du début de la bordure de la barre de progression")]
        public PenLineCap StrokeStartLineCap
        {
            get => (PenLineCap)GetValue(StrokeStartLineCapProperty);
            set => SetValue(StrokeStartLineCapProperty, value);
        }

        /// <summary>
        /// Style de la fin de la bordure de la barre de progression
        /// </summary>
        [Category("ProgressBar")]
        [Description("Style de la fin de la bordure de la barre de progression")]
        public PenLineCap StrokeEndLineCap
        {
            get => (PenLineCap)GetValue(StrokeEndLineCapProperty);
            set => SetValue(StrokeEndLineCapProperty, value);
        }

        /// <summary>
        /// Hauteur de la barre de progression
        /// </summary>
        [Category("ProgressBar")]
        [Description("Hauteur de la barre de progression")]
        public double ThicknessBar
        {
            // The callback only triggers a redraw; UpdateBar reads the container's measured height
            // rather than this value.
            get => (double)GetValue(ThicknessBarProperty);
            set => SetValue(ThicknessBarProperty, value);
        }
        /// <summary>
        /// Effet visuel ajouté sur la barre de progression
        /// </summary>
        [Category("ProgressBar")]
        [Description("Effet visuel ajouté sur la barre de progression")]
        public Effect BarEffect
        {
            get => (Effect)GetValue(BarEffectProperty);
            set => SetValue(BarEffectProperty, value);
        }
        #endregion

        #region  Propriétés d'indicateur
        /// <summary>
        /// Couleur de l'indicateur de progression
        /// </summary>
        [Category("Indicator")]
        [Description("Couleur de l&apos;indicateur de progression")]
        public Brush IndicatorBrush
        {
            get => (Brush)GetValue(IndicatorBrushProperty);
            set => SetValue(IndicatorBrushProperty, value);
        }
        /// <summary>
        /// Couleur de sélection de l'indicateur de progression
        /// </summary>
        [Category("Indicator")]
        [Description("Couleur de sélection de l&apos;indicateur de progression")]
        public Brush IndicatorHighlightBrush
        {
            get => (Brush)GetValue(IndicatorHighlightBrushProperty);
            set => SetValue(IndicatorHighlightBrushProperty, value);
        }
        /// <summary>
        /// Afficher où masquer l'indicateur
        /// </summary>
        [Category("Indicator")]
        [Description("Afficher où masquer l&apos;indicateur")]
        public bool IndicatorIsVisible
        {
            // Mutually exclusive with ShowOnlyValue: turning either one on sets the other to
            // false.
            get => (bool)GetValue(IndicatorIsVisibleProperty);
            set => SetValue(IndicatorIsVisibleProperty, value);
        }
        /// <summary>
        /// Hauteur de l'indicateur de progression
        /// </summary>
        [Category("Indicator")]
        [Description("Hauteur de l&apos;indicateur de progression")]
        public double IndicatorHeight
        {
            get => (double)GetValue(IndicatorHeightProperty);
            set => SetValue(IndicatorHeightProperty, value);
        }

        /// <summary>
        /// Largeur de l'indicateur de progression
        /// </summary>
        [Category("Indicator")]
        [Description("Largeur de l&apos;indicateur de progression")]
        public double IndicatorWidth
        {
            // While the indicator is visible, half of this width is used as the left and right
            // margin of the bar and indicator containers. UpdateBar also uses it to centre the
            // indicator on the value position.
            get => (double)GetValue(IndicatorWidthProperty);
            set => SetValue(IndicatorWidthProperty, value);
        }

        /// <summary>
        /// Afficher où masquer seulement la valeur courante à gauche du titre
        /// </summary>
        [Category("Indicator")]
        [Description("Afficher où masquer seulement la valeur courante à gauche du titre")]
        public bool ShowOnlyValue
        {
            get => (bool)GetValue(ShowOnlyValueProperty);
            set => SetValue(ShowOnlyValueProperty, value);
        }

        /// <summary>
        /// Aligne la taille du curseur et son contenue pour être positionné au dessus de la barre de progression
        /// </summary>
        [Category("Indicator")]
        [Description("Aligne la taille du curseur et son contenue pour être positionné au dessus de la barre de progression")]
        public bool AlignCursor
        {
            // When true, and the indicator container is measured shorter than the indicator,
            // UpdateBar raises IndicatorHeight to the indicator's actual height.
            get => (bool)GetValue(AlignCursorProperty);
            set => SetValue(AlignCursorProperty, value);
        }

        /// <summary>
        /// Ajoute un décalage du curseur sur ça position X
        /// </summary>
        [Category("Indicator")]
        [Description("Ajoute un décalage du curseur sur ça position X")]
        public double OffsetHeigtPosition
        {
            // Positive values lift the indicator, because the change callback stores the negated
            // value as Canvas.Top.
            get => (double)GetValue(OffsetHeigtPositionProperty);
            set => SetValue(OffsetHeigtPositionProperty, value);
        }
        #endregion

        #region Propriétés d'apparences
        /// <summary>
        /// Style appliqué aux TextBlock des labels
        /// </summary>
        [Category("Appearance")]
        [Description("Style appliqué aux TextBlock des labels")]
        public Style LabelTextStyle
        {
            get => (Style)GetValue(LabelTextStyleProperty);
            set => SetValue(LabelTextStyleProperty, value);
        }
        /// <summary>
        /// Style appliqué au Shape (indicateur/barre)
        /// </summary>
        [Category("Appearance")]
        [Description("Style appliqué au Shape (indicateur/barre)")]
        public object IndicatorShapeStyle
        {
            // Typed as object so it can hold whatever FindResource returns for the grip key in the
            // constructor.
            get => GetValue(IndicatorShapeStyleProperty);
            set => SetValue(IndicatorShapeStyleProperty, value);
        }
        #endregion

        #region Propriétés de paramétrage
        /// <summary>
        /// Format d'affichage de la valeur
        /// </summary>
        [Category("Parameters")]
        [Description("Format d&apos;affichage de la valeur")]
        public string ValueFormat
        {
            // The default "N0" is the standard .NET format for a number with group separators and
            // no decimals.
            get => (string)GetValue(ValueFormatProperty);
            set => SetValue(ValueFormatProperty, value);
        }

        /// <summary>
        /// Valeur actuelle de la barre de progression
        /// </summary>
        [Category("Parameters")]
        [Description("Valeur actuelle de la barre de progression")]
        public double Value
        {
            // No coercion is registered, so the stored value can lie outside Minimum..Maximum;
            // UpdateBar clamps a copy for drawing, and dragging clamps before storing.
            get => (double)GetValue(ValueProperty);
            set => SetValue(ValueProperty, value);
        }

        /// <summary>
        /// Valeur d'incrémentation de la barre de progression
        /// </summary>
        [Category("Parameters")]
        [Description("Valeur d&apos;incrémentation de la barre de progression")]
        public double Interval
        {
            // Zero or negative selects continuous dragging. A positive value makes drags move
            // Value in whole multiples of this step.
            get => (double)GetValue(IntervalProperty);
            set => SetValue(IntervalProperty, value);
        }

        /// <summary>
        /// Valeur maximale de la barre de progression
        /// </summary>
        [Category("Parameters")]
        [Description("Valeur maximale de la barre de progression")]
        public double Maximum
        {
            get => (double)GetValue(MaximumProperty);
            set => SetValue(MaximumProperty, value);
        }
        /// <summary>
        /// Valeur minimale de la barre de progression
        /// </summary>
        [Category("Parameters")]
        [Description("Valeur minimale de la barre de progression")]
        public double Minimum
        {
            // If Maximum is below Minimum, UpdateBar stops before positioning anything and
            // dragging is ignored. Equal bounds also block dragging, because the range is zero.
            get => (double)GetValue(MinimumProperty);
            set => SetValue(MinimumProperty, value);
        }

        /// <summary>
        /// Unité de la valeur
        /// </summary>
        [Category("Parameters")]
        [Description("Unité de la valeur")]
        public string Unit
        {
            get => (string)GetValue(UnitProperty);
            set => SetValue(UnitProperty, value);
        }

        /// <summary>
        /// Afficher où masquer les valeurs de borne
        /// </summary>
        [Category("Parameters")]
        [Description("Afficher où masquer les valeurs de borne")]
        public bool ShowClampValue
        {
            get => (bool)GetValue(ShowClampValueProperty);
            set => SetValue(ShowClampValueProperty, value);
        }

        /// <summary>
        /// Contenu affiché au-dessus de la barre (titre, label, etc.)
        /// </summary>
        [Category("Appearance")]
        [Description("Contenu affiché au-dessus de la barre (titre, label, etc.)")]
        public object Header
        {
            get => GetValue(HeaderProperty);
            set => SetValue(HeaderProperty, value);
        }
        #endregion
        #endregion

        #region Déclarations des propriétés de dépendances
        /// <summary>
        /// Null by default; the constructor fills in Green when nothing else has set a brush.
        /// </summary>
        public static readonly DependencyProperty ForegroundBarProperty = DependencyProperty.Register(
            nameof(ForegroundBar), typeof(Brush), typeof(HorizontalBarGraph),
            new FrameworkPropertyMetadata(null));

        public static readonly DependencyProperty BackgroundBarProperty = DependencyProperty.Register(
            nameof(BackgroundBar), typeof(Brush), typeof(HorizontalBarGraph),
            new FrameworkPropertyMetadata(null));

        public static readonly DependencyProperty BorderBrushBarProperty = DependencyProperty.Register(
            nameof(BorderBrushBar), typeof(Brush), typeof(HorizontalBarGraph),
            new FrameworkPropertyMetadata(null));

        /// <summary>
        /// Default thickness of 1 pixel; every change redraws through UpdateBar.
        /// </summary>
        public static readonly DependencyProperty BorderThicknessBarProperty = DependencyProperty.Register(
            nameof(BorderThicknessBar), typeof(double), typeof(HorizontalBarGraph),
            new FrameworkPropertyMetadata(1d, (d, e) => ((HorizontalBarGraph)d).OnBorderThicknessBarChanged((double)e.NewValue)));

        /// <summary>
        /// Neither cap property registers a change callback, so a new cap is drawn on the next
        /// UpdateBar caused by another property, a resize or loading.
        /// </summary>
        public static readonly DependencyProperty StrokeStartLineCapProperty = DependencyProperty.Register(
            nameof(StrokeStartLineCap), typeof(PenLineCap), typeof(HorizontalBarGraph),
            new FrameworkPropertyMetadata(PenLineCap.Flat));

        public static readonly DependencyProperty StrokeEndLineCapProperty = DependencyProperty.Register(
            nameof(StrokeEndLineCap), typeof(PenLineCap), typeof(HorizontalBarGraph),
            new FrameworkPropertyMetadata(PenLineCap.Flat));

        /// <summary>
        /// Default of 4; changes only trigger a redraw.
        /// </summary>
        public static readonly DependencyProperty ThicknessBarProperty = DependencyProperty.Register(
            nameof(ThicknessBar), typeof(double), typeof(HorizontalBarGraph),
            new FrameworkPropertyMetadata(4d, (d, e) => ((HorizontalBarGraph)d).OnThicknessBarChanged((double)e.NewValue)));

        public static readonly DependencyProperty BarEffectProperty = DependencyProperty.Register(
            nameof(BarEffect), typeof(Effect), typeof(HorizontalBarGraph),
            new FrameworkPropertyMetadata(null));

        public static readonly DependencyProperty IndicatorBrushProperty = DependencyProperty.Register(
            nameof(IndicatorBrush), typeof(Brush), typeof(HorizontalBarGraph),
            new FrameworkPropertyMetadata(null));

        public static readonly DependencyProperty IndicatorHighlightBrushProperty = DependencyProperty.Register(
            nameof(IndicatorHighlightBrush), typeof(Brush), typeof(HorizontalBarGraph),
            new FrameworkPropertyMetadata(null));

        /// <summary>
        /// Hidden by default, so the bar fills the control edge to edge until it is shown.
        /// </summary>
        public static readonly DependencyProperty IndicatorIsVisibleProperty = DependencyProperty.Register(
            nameof(IndicatorIsVisible), typeof(bool), typeof(HorizontalBarGraph),
            new FrameworkPropertyMetadata(false, (d, e) => ((HorizontalBarGraph)d).OnIndicatorIsVisibleChanged((bool)e.NewValue)));

        /// <summary>
        /// No change callback, so setting this does not redraw by itself; UpdateBar may overwrite
        /// it when AlignCursor is on.
        /// </summary>
        public static readonly DependencyProperty IndicatorHeightProperty = DependencyProperty.Register(
            nameof(IndicatorHeight), typeof(double), typeof(HorizontalBarGraph),
            new FrameworkPropertyMetadata(10d));

        public static readonly DependencyProperty IndicatorWidthProperty = DependencyProperty.Register(
            nameof(IndicatorWidth), typeof(double), typeof(HorizontalBarGraph),
            new FrameworkPropertyMetadata(10d, (d, e) => ((HorizontalBarGraph)d).OnIndicatorWidthChanged((double)e.NewValue)));

        public static readonly DependencyProperty ShowOnlyValueProperty = DependencyProperty.Register(
            nameof(ShowOnlyValue), typeof(bool), typeof(HorizontalBarGraph),
            new FrameworkPropertyMetadata(false, (d, e) => ((HorizontalBarGraph)d).OnShowOnlyValueChanged((bool)e.NewValue)));

        /// <summary>
        /// On by default, so the indicator height check in UpdateBar runs unless this is turned
        /// off.
        /// </summary>
        public static readonly DependencyProperty AlignCursorProperty = DependencyProperty.Register(
            nameof(AlignCursor), typeof(bool), typeof(HorizontalBarGraph),
            new FrameworkPropertyMetadata(true, (d, e) => ((HorizontalBarGraph)d).OnAlignCursorChanged((bool)e.NewValue)));

        /// <summary>
        /// The callback only moves the indicator vertically and does not call UpdateBar.
        /// </summary>
        public static readonly DependencyProperty OffsetHeigtPositionProperty = DependencyProperty.Register(
            nameof(OffsetHeigtPosition), typeof(double), typeof(HorizontalBarGraph),
            new FrameworkPropertyMetadata(0d, (d, e) => ((HorizontalBarGraph)d).OnOffsetHeigtPositionChanged((double)e.NewValue)));

        /// <summary>
        /// The callback copies a non-null style onto the value, top, min and max text fields.
        /// </summary>
        public static readonly DependencyProperty LabelTextStyleProperty = DependencyProperty.Register(
            nameof(LabelTextStyle), typeof(Style), typeof(HorizontalBarGraph),
            new FrameworkPropertyMetadata(null, (d, e) => ((HorizontalBarGraph)d).OnLabelTextStyleChanged((Style)e.NewValue)));

        public static readonly DependencyProperty IndicatorShapeStyleProperty = DependencyProperty.Register(
            nameof(IndicatorShapeStyle), typeof(object), typeof(HorizontalBarGraph),
            new FrameworkPropertyMetadata(null));

        public static readonly DependencyProperty ValueFormatProperty = DependencyProperty.Register(
            nameof(ValueFormat), typeof(string), typeof(HorizontalBarGraph),
            new FrameworkPropertyMetadata("N0"));

        /// <summary>
        /// Starts at 0, which equals the default Minimum, so a new bar draws empty.
        /// </summary>
        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(
            nameof(Value), typeof(double), typeof(HorizontalBarGraph),
            new FrameworkPropertyMetadata(0d, (d, e) => ((HorizontalBarGraph)d).OnValueChanged((double)e.NewValue)));

        /// <summary>
        /// A default step of 1 means drags snap to whole units.
        /// </summary>
        public static readonly DependencyProperty IntervalProperty = DependencyProperty.Register(
            nameof(Interval), typeof(double), typeof(HorizontalBarGraph),
            new FrameworkPropertyMetadata(1d));

        /// <summary>
        /// Defaults of 0 and 100 give the value range; changing either bound redraws.
        /// </summary>
        public static readonly DependencyProperty MaximumProperty = DependencyProperty.Register(
            nameof(Maximum), typeof(double), typeof(HorizontalBarGraph),
            new FrameworkPropertyMetadata(100d, (d, e) => ((HorizontalBarGraph)d).OnMaximumChanged((double)e.NewValue)));

        public static readonly DependencyProperty MinimumProperty = DependencyProperty.Register(
            nameof(Minimum), typeof(double), typeof(HorizontalBarGraph),
            new FrameworkPropertyMetadata(0d, (d, e) => ((HorizontalBarGraph)d).OnMinimumChanged((double)e.NewValue)));

        public static readonly DependencyProperty UnitProperty = DependencyProperty.Register(
            nameof(Unit), typeof(string), typeof(HorizontalBarGraph),
            new FrameworkPropertyMetadata(""));

        public static readonly DependencyProperty ShowClampValueProperty = DependencyProperty.Register(
            nameof(ShowClampValue), typeof(bool), typeof(HorizontalBarGraph),
            new FrameworkPropertyMetadata(true));

        public static readonly DependencyProperty HeaderProperty = DependencyProperty.Register(
            nameof(Header), typeof(object), typeof(HorizontalBarGraph),
            new FrameworkPropertyMetadata(null));
        #endregion

        #region Handlers pour les propriétés de dépendances
        /// <summary>
        /// These handlers ignore the new value and redraw from the current property values, since
        /// UpdateBar reads every input itself.
        /// </summary>
        private void OnValueChanged(double value) => UpdateBar();
        private void OnMinimumChanged(double value) => UpdateBar();
        private void OnMaximumChanged(double value) => UpdateBar();
        private void OnBorderThicknessBarChanged(double value) => UpdateBar();
        private void OnIndicatorWidthChanged(double value) => UpdateBar();
        /// <summary>
        /// Showing the indicator forces ShowOnlyValue off, and that callback then only redraws.
        /// Each handler only ever sets the other flag to false, so the pair cannot keep toggling
        /// each other. UpdateBar runs twice when the other flag was on.
        /// </summary>
        private void OnIndicatorIsVisibleChanged(bool value)
        {
            if (value)
            {
                ShowOnlyValue = false;
            }
            UpdateBar();
        }
        private void OnShowOnlyValueChanged(bool value)
        {
            // Turning ShowOnlyValue on also hides the indicator, and that raises
            // OnIndicatorIsVisibleChanged in turn.
            if (value)
            {
                IndicatorIsVisible = false;
            }
            UpdateBar();
        }
        private void OnAlignCursorChanged(bool value)
        {
            UpdateBar();
        }
        private void OnOffsetHeigtPositionChanged(double value)
        {
            // Negated so that a positive offset lifts the indicator above its canvas origin: an
            // offset of 6 sets Canvas.Top to -6. Horizontal placement stays with UpdateBar.
            Canvas.SetTop(Indicator, -value);
        }
        private void OnStrokeStartLineCapChanged(double value) => UpdateBar();
        private void OnStrokeEndLineCapChanged(double value) => UpdateBar();
        private void OnThicknessBarChanged(double value) => UpdateBar();
        #endregion

        #region Méthodes privées
        /// <summary>
        /// The single drawing routine. It recomputes all bar and indicator geometry from measured
        /// sizes and the current property values, and it is called by the constructor's event
        /// handlers and by most property callbacks.
        /// </summary>
        private void UpdateBar()
        {
            // Before loading, sizes are zero, so early calls are dropped, such as callbacks fired
            // while markup sets properties. The Loaded handler then draws once.
            if (!IsLoaded) return;

            // Raises IndicatorHeight when the container is shorter than the indicator as measured,
            // so the indicator fits above the bar.
            if (AlignCursor && ContaineIndicator.ActualHeight < Indicator.ActualHeight)
                IndicatorHeight = Indicator.ActualHeight;

            // Marge pour l'Indicator : largeur si visible, sinon 0 (pour laisser la barre toucher le bord)
            double indicatorPadding = IndicatorIsVisible ? IndicatorWidth / 2 : 0;
            // Example: IndicatorWidth 10 gives 5 pixels on each side, leaving room for half an
            // indicator past either end of the bar.
            ContainerBar.Margin = new Thickness(indicatorPadding, 0, indicatorPadding, 0);
            ContaineIndicator.Margin = new Thickness(indicatorPadding, 0, indicatorPadding, 0);

            // Mise à jour des paramètres graphiques
            _BorderBar.StrokeThickness = ContainerBar.ActualHeight;
            // The border stroke fills the full container height, and the inner strokes are thinner
            // by the border on top and bottom. Math.Max keeps them at zero when, say, a height of
            // 4 and a border of 3 would give -2.
            _BackgroundBar.StrokeThickness = Math.Max(0, ContainerBar.ActualHeight - BorderThicknessBar * 2);
            _FrontBar.StrokeThickness = Math.Max(0, ContainerBar.ActualHeight - BorderThicknessBar * 2);

            // A collapsed or unmeasured bar, or a range where Maximum is below Minimum, has no
            // pixel span to map onto, so positioning stops here. Equal bounds map to the start.
            if (ContainerBar.ActualWidth <= 0 || ContainerBar.ActualHeight <= 0) return;
            if (Maximum < Minimum) return;

            // Centre vertical
            double centerY = ContainerBar.ActualHeight / 2;

            // Calcul des paddings pour les LineCaps
            double capHalfWidth = StrokeStartLineCap != PenLineCap.Flat || StrokeEndLineCap != PenLineCap.Flat
                ? _BorderBar.StrokeThickness / 2
                : 0;

            // Round, square and triangle caps reach half a stroke thickness past their endpoint,
            // so only the end with such a cap is inset. With an 8-pixel-high container and a round
            // start cap, the line starts at x = 4 and the cap reaches back to 0.
            double startPaddingX = StrokeStartLineCap != PenLineCap.Flat ? capHalfWidth : 0;
            double endPaddingX = StrokeEndLineCap != PenLineCap.Flat ? capHalfWidth : 0;

            // Largeurs réelles du canvas moins les paddings pour les LineCaps
            double effectiveStartX = startPaddingX; // position après le padding
            // The span from effectiveStartX to effectiveEndX is the target range that
            // Minimum..Maximum is scaled onto in the two Scale calls below.
            double effectiveEndX = ContainerBar.ActualWidth - endPaddingX; // position avant le padding de fin

            // Valeur actuelle centrée (indicateur uniquement) — utilise Value pour le décalage de l'Indicator
            double currentValue = CoreToolKit.MathUtilities.Converters.Scale(
                Math.Clamp(Value, Minimum, Maximum),
                Minimum, Maximum,
                effectiveStartX,
                effectiveEndX
            );

            // Limite maximale de la barre (fin totale pour le fond)
            double maxPosition = CoreToolKit.MathUtilities.Converters.Scale(Maximum, Minimum, Maximum, effectiveStartX, effectiveEndX);

            // ────────────────────
            // Barre complète (fond)
            // ────────────────────
            // Border
            Point borderStart = new Point(effectiveStartX, centerY);
            // With a flat end cap, the border line is extended by BorderThicknessBar past the span
            // end. For a 200-pixel-wide container with flat caps and a border of 1, the border
            // runs from 0 to 201.
            Point borderEnd = new Point(effectiveEndX + (StrokeEndLineCap == PenLineCap.Flat ? BorderThicknessBar : 0), centerY);

            BorderBarStart.StartPoint = borderStart;
            BorderBarEnd.Point = borderEnd;

            // Vrai fond : décalé du padding de bordure de chaque côté (mord légèrement sur le fond)
            double bgStartX = effectiveStartX + BorderThicknessBar; // déborde à droite sur la barre de progression
            // Background

            Point backgroundStart = new Point(bgStartX, centerY);
            // With a flat end cap, the background stops BorderThicknessBar short of the span end.
            // In the same example it runs from 1 to 199, inside the border line.
            Point backgroundEnd = new Point(effectiveEndX - (StrokeEndLineCap == PenLineCap.Flat ? BorderThicknessBar : 0), centerY);

            BackgroundBarStart.StartPoint = backgroundStart;
            BackgroundBarEnd.Point = backgroundEnd;

            // ────────────────────
            // Barre d’avancement (progress)
            // ────────────────────
            Point barStart = backgroundStart;
            // The progress end is never left of the background start, so near Minimum the progress
            // line has zero length instead of running backwards. In the example above, a scaled
            // position of 0.5 becomes 1.
            Point barEnd = new Point(currentValue <= barStart.X ? barStart.X : currentValue, centerY);

            Bar.StartPoint = barStart; 
            EndBar.Point = barEnd;

            // Positionner l'Indicator contre le bord gauche réel pour Value = Minimum
            double indicatorLeft = currentValue - IndicatorWidth / 2;
            // The indicator's left edge is its centre minus half its width, clamped so the centre
            // stays within the value span. For IndicatorWidth 10 and a span of 0..200, the left
            // edge stays between -5 and 195, and the container margin set above makes room for
            // that overhang.
            indicatorLeft = Math.Max(indicatorLeft, effectiveStartX - IndicatorWidth / 2);
            indicatorLeft = Math.Min(indicatorLeft, effectiveEndX - IndicatorWidth / 2);
            Canvas.SetLeft(Indicator, indicatorLeft);

            // Décalage du label
            FieldValueAlign(currentValue, maxPosition);
        }

        // Ajuste le décalage du label selon la position du curseur
        private void FieldValueAlign(double actualPos, double maxPos)
        {
            // When either guard fails, the label keeps the alignment and margin from the previous
            // pass.
            if (ContainerBar.ActualWidth > 0 && maxPos > 0)
            {
                // Forcing layout makes ActualWidth reflect changes made during this pass rather
                // than those of the last completed layout.
                ValueField.UpdateLayout();
                Indicator.UpdateLayout();
                double textWidth = ValueField.ActualWidth;
                // posX is where the label's right edge would fall if the label started at the
                // indicator's left edge.
                double posX = Canvas.GetLeft(Indicator) + textWidth;
                double indicatorWidth = Indicator.ActualWidth;

                // Once that edge reaches the container width, the label flips to right alignment,
                // so labels near Maximum grow leftward instead of being cut off.
                if (posX >= ContaineIndicator.ActualWidth)
                {
                    ValueField.HorizontalAlignment = HorizontalAlignment.Right;
                }
                else
                {
                    ValueField.HorizontalAlignment = HorizontalAlignment.Left;
                }

                // Only a label wider than the indicator needs a negative margin. Otherwise the
                // margin is reset, so an earlier overflow margin does not remain.
                if (textWidth > indicatorWidth && textWidth > 0)
                {
                    if (ValueField.HorizontalAlignment == HorizontalAlignment.Left)
                    {
                        // A negative right margin lets a left-aligned label extend past the
                        // indicator's right side by its extra width plus 4: a 40-pixel label on a
                        // 10-pixel indicator gets a right margin of -34.
                        ValueField.Margin = new Thickness(0, 0, -(textWidth - indicatorWidth) - 4, 0);
                        return;
                    }

                    if (ValueField.HorizontalAlignment == HorizontalAlignment.Right)
                    {
                        // The mirror case: a right-aligned label extends past the indicator's left
                        // side, so the same 40-pixel label gets a left margin of -34.
                        ValueField.Margin = new Thickness(-(textWidth - indicatorWidth) - 4, 0, 0, 0);
                        return;
                    }
                }
                else
                {
                    ValueField.Margin = new Thickness(0);
                    return;
                }
            }
        }

        /// <summary>
        /// A null style is ignored, so clearing LabelTextStyle leaves the four fields with the last
        /// style applied.
        /// </summary>
        private void OnLabelTextStyleChanged(Style value)
        {
            if (value != null)
            {
                ValueField.Style = value;
                TopField.Style = value;
                MinField.Style = value;
                MaxField.Style = value;
            }
        }
        #endregion

        #region évent
        /// <summary>
        /// Holds horizontal drag movement, in pixels, that has not yet added up to a whole Interval
        /// step; it is only used in stepped mode.
        /// </summary>
        private double _dragAccumulator;

        private void Thumb_DragStarted(object sender, DragStartedEventArgs e)
        {
            // Reset at the start of each drag, so movement left over from a previous drag does not
            // count toward the first step.
            _dragAccumulator = 0;
        }

        private void Thumb_DragDelta(object sender, DragDeltaEventArgs e)
        {
            // An unmeasured or collapsed bar gives no pixel scale, so drag deltas are ignored.
            if (ContainerBar.ActualWidth <= 0) return;

            // A zero or negative range has no usable scale and would cause a division by zero
            // below, so the drag is ignored.
            double range = Maximum - Minimum;
            if (range <= 0) return;

            // Uses the full container width, not the cap-adjusted span that UpdateBar draws on:
            // 200 pixels over a 0..100 range gives 2 pixels per unit.
            double pixelsPerUnit = ContainerBar.ActualWidth / range;

            if (Interval <= 0)
            {
                // Mode continu : suit la souris sans quantification
                double deltaValue = e.HorizontalChange / pixelsPerUnit;
                Value = Math.Clamp(Value + deltaValue, Minimum, Maximum);
                return;
            }

            // Small moves build up here until they cover at least one step; moves in the opposite
            // direction cancel earlier ones.
            _dragAccumulator += e.HorizontalChange;

            // Example: 2 pixels per unit with Interval 5 means 10 pixels per step.
            double pixelsPerInterval = pixelsPerUnit * Interval;
            if (pixelsPerInterval <= 0) return;

            if (Math.Abs(_dragAccumulator) >= pixelsPerInterval)
            {
                // With 10 pixels per step and 23 accumulated pixels, this gives 2 steps, so Value
                // grows by 10. The int cast truncates toward zero, so -23 gives -2 and the
                // direction is kept.
                int steps = (int)(_dragAccumulator / pixelsPerInterval);
                if (steps != 0)
                {
                    // Quantifié : saut par paliers respectant Interval
                    Value = Math.Clamp(Value + (steps * Interval), Minimum, Maximum);
                    // Only the pixels used by whole steps are removed, so 3 (or -3) carries over
                    // into the next delta instead of being lost.
                    _dragAccumulator -= steps * pixelsPerInterval;
                }
            }
        }
        #endregion
    }
}
