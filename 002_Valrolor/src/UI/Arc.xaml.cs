/*
 * Draws a circular gauge: a full background ring, and a foreground arc whose sweep grows with
 * Value between MinValue and MaxValue, with a text label. Most property changes, and the Loaded
 * and SizeChanged events, run the same three instance methods in a fixed order. UpdateSizeData
 * works out the diameter, radius and centre, UpdateCirclePoints turns the clamped value into arc
 * end points, and UpdateText builds DisplayText. The private origin, radius and angle fields carry
 * the geometry between these calls, so sizing has to run before the points are placed. The control
 * is its own DataContext, so the XAML binds directly to these properties, and each update step
 * catches and discards its own exceptions.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;

namespace Valrolor.UI
{
    /// <summary>
    /// Interaction logic for Arc.xaml
    /// </summary>
    public partial class Arc : UserControl, System.ComponentModel.INotifyPropertyChanged
    {
        #region Métier

        /// <summary>
        /// Interface minimale de calcul d'un point sur l'arc.
        /// </summary>
        public interface IArcCalculator
        {
            /// <summary>
            /// Returns the point at angleDeg degrees on a circle of the given radius centred on
            /// origin.
            /// </summary>
            Point ComputePoint(Point origin, double radius, double angleDeg);
        }

        /// <summary>
        /// Implémentation par défaut (trigonométrique).
        /// </summary>
        public class DefaultArcCalculator : IArcCalculator
        {
            public Point ComputePoint(Point origin, double radius, double angleDeg)
            {
                // Degrees are converted to radians before the cosine. For example, origin (50,50),
                // radius 40 and angle 90 give about (50,90), which is below the centre because
                // screen Y grows downward.
                double x = origin.X + radius * Math.Cos(angleDeg * Math.PI / 180d);
                double y = origin.Y + radius * Math.Sin(angleDeg * Math.PI / 180d);
                return new Point(x, y);
            }
        }

        /// <summary>
        /// Centre of the circle in control coordinates, set by UpdateSizeData and read by both
        /// arc-building methods.
        /// </summary>
        private Point origin;
        /// <summary>
        /// Radius measured to the middle of the stroke, so a thick stroke stays inside the square;
        /// set by UpdateSizeData.
        /// </summary>
        private double radius;
        /// <summary>
        /// Sweep in degrees past StartAngle for the current value, kept between 0 and 359.9 by
        /// UpdateCirclePoints.
        /// </summary>
        private double angle;

        /// <summary>
        /// Calcule la plage de valeurs protégée contre une plage nulle.
        /// </summary>
        private double Range => Math.Abs(MaxValue - MinValue) != 0 ? Math.Abs(MaxValue - MinValue) : 1;

        #endregion

        #region Constructeur

        /// <summary>
        /// Constructeur du contrôle jauge circulaire avec gestion des événements dimensionnels.
        /// </summary>
        public Arc()
        {
            // Must run first, because the named parts (FieldText, EndCircle, RefCircle and the
            // background segments) are used by every update method.
            InitializeComponent();

            try
            {
                // Points bindings in the control's own XAML at this instance, so properties such
                // as SizeCircle and DisplayText can be bound without naming the element.
                DataContext = this;

                // Recalcule la géométrie après le chargement ou redimensionnement du contrôle
                Loaded += (_, __) =>
                {
                    // Sizing runs before the points because UpdateCirclePoints reads the radius
                    // and origin it sets. UpdateCirclePoints also draws nothing until IsLoaded is
                    // true, so this handler produces the first visible arc.
                    UpdateSizeData();
                    UpdateCirclePoints();
                    UpdateText();
                };

                // Any resize changes the diameter, so the same three steps run again.
                SizeChanged += (_, __) =>
                {
                    UpdateSizeData();
                    UpdateCirclePoints();
                    UpdateText();
                };

                // Initialise l'effet visuel par défaut si nécessaire
                if (DataEffect == null)
                    SetCurrentValue(DataEffectProperty, CreateDefaultDataEffect());
            }
            catch (Exception)
            {
            }
        }

        #endregion

        #region DependencyProperties exposées

        /// <summary>
        /// A change only reruns UpdateText through OnVisualPropertyChanged; no geometry is rebuilt.
        /// </summary>
        public static readonly DependencyProperty ArcColorProperty =
            DependencyProperty.Register(
                nameof(ArcColor),
                typeof(Brush),
                typeof(Arc),
                new PropertyMetadata(Brushes.DarkRed, OnVisualPropertyChanged));

        /// <summary>
        /// Couleur de l'arc actif.
        /// </summary>
        [System.ComponentModel.Category("Apparence")]
        public Brush ArcColor
        {
            get => (Brush)GetValue(ArcColorProperty);
            set => SetValue(ArcColorProperty, value);
        }

        /// <summary>
        /// Default 10. A change rebuilds everything, since the radius is half the diameter minus
        /// half the stroke.
        /// </summary>
        public static readonly DependencyProperty StrokeThicknessProperty =
            DependencyProperty.Register(
                nameof(StrokeThickness),
                typeof(double),
                typeof(Arc),
                new PropertyMetadata(10d, OnStrokeThicknessChanged));

        /// <summary>
        /// Épaisseur du trait de l'arc.
        /// </summary>
        [System.ComponentModel.Category("Apparence")]
        public double StrokeThickness
        {
            get => (double)GetValue(StrokeThicknessProperty);
            set => SetValue(StrokeThicknessProperty, value);
        }

        /// <summary>
        /// The light grey default is a single brush instance that serves as the default for every
        /// Arc.
        /// </summary>
        public static readonly DependencyProperty BackgroundCircleProperty =
            DependencyProperty.Register(
                nameof(BackgroundCircle),
                typeof(SolidColorBrush),
                typeof(Arc),
                new PropertyMetadata(new SolidColorBrush(Color.FromRgb(230, 230, 230)), OnVisualPropertyChanged));

        /// <summary>
        /// Couleur du cercle de fond.
        /// </summary>
        [System.ComponentModel.Category("Apparence")]
        public SolidColorBrush BackgroundCircle
        {
            get => (SolidColorBrush)GetValue(BackgroundCircleProperty);
            set => SetValue(BackgroundCircleProperty, value);
        }

        /// <summary>
        /// CoerceAngle folds any input into [0, 360). Because the update methods mirror points
        /// through the centre, 0 degrees lies at the left edge and larger angles run clockwise on
        /// screen.
        /// </summary>
        public static readonly DependencyProperty StartAngleProperty =
            DependencyProperty.Register(
                nameof(StartAngle),
                typeof(double),
                typeof(Arc),
                new PropertyMetadata(0d, OnGeometryPropertyChanged, CoerceAngle));

        /// <summary>
        /// Angle de départ (en degrés).
        /// </summary>
        [System.ComponentModel.Category("Dimensions")]
        public double StartAngle
        {
            get => (double)GetValue(StartAngleProperty);
            set => SetValue(StartAngleProperty, value);
        }

        /// <summary>
        /// Changing either bound re-coerces Value and redraws; see OnRangePropertyChanged.
        /// </summary>
        public static readonly DependencyProperty MinValueProperty =
            DependencyProperty.Register(
                nameof(MinValue),
                typeof(double),
                typeof(Arc),
                new PropertyMetadata(0d, OnRangePropertyChanged));

        /// <summary>
        /// Valeur minimale.
        /// </summary>
        [System.ComponentModel.Category("Dimensions")]
        public double MinValue
        {
            get => (double)GetValue(MinValueProperty);
            set => SetValue(MinValueProperty, value);
        }

        /// <summary>
        /// Default 100, so with the default MinValue of 0 a Value of 50 fills half the ring.
        /// </summary>
        public static readonly DependencyProperty MaxValueProperty =
            DependencyProperty.Register(
                nameof(MaxValue),
                typeof(double),
                typeof(Arc),
                new PropertyMetadata(100d, OnRangePropertyChanged));

        /// <summary>
        /// Valeur maximale.
        /// </summary>
        [System.ComponentModel.Category("Dimensions")]
        public double MaxValue
        {
            get => (double)GetValue(MaxValueProperty);
            set => SetValue(MaxValueProperty, value);
        }

        /// <summary>
        /// The key stays private, so only this class can write SizeCircle; others see the public
        /// read-only property.
        /// </summary>
        private static readonly DependencyPropertyKey SizeCirclePropertyKey =
            DependencyProperty.RegisterReadOnly(
                nameof(SizeCircle),
                typeof(double),
                typeof(Arc),
                new PropertyMetadata(0d));

        public static readonly DependencyProperty SizeCircleProperty = SizeCirclePropertyKey.DependencyProperty;

        /// <summary>
        /// Diamètre effectif du cercle (propriété calculée, lecture seule).
        /// </summary>
        [System.ComponentModel.Category("Dimensions")]
        public double SizeCircle
        {
            get => (double)GetValue(SizeCircleProperty);
            private set
            {
                // Besides the dependency property change, PropertyChanged is raised by hand for
                // the same name.
                SetValue(SizeCirclePropertyKey, value);
                NotifyPropertyChanged("SizeCircle");
            }
        }

        /// <summary>
        /// CoerceValueInRange runs before OnValueChanged, so the callback always sees the clamped
        /// value.
        /// </summary>
        public static readonly DependencyProperty ValueProperty =
            DependencyProperty.Register(
                nameof(Value),
                typeof(double),
                typeof(Arc),
                new PropertyMetadata(0d, OnValueChanged, CoerceValueInRange));

        /// <summary>
        /// Valeur actuelle affichée par l'arc (clampée entre MinValue et MaxValue).
        /// </summary>
        [System.ComponentModel.Category("Données")]
        public double Value
        {
            get => (double)GetValue(ValueProperty);
            set => SetValue(ValueProperty, value);
        }

        /// <summary>
        /// Passed to string.Format with Value as {0} and Text as {1}. When null or empty,
        /// UpdateText joins Text and Value instead.
        /// </summary>
        public static readonly DependencyProperty FormatProperty =
            DependencyProperty.Register(
                nameof(Format),
                typeof(string),
                typeof(Arc),
                new PropertyMetadata(null, OnTextPropertyChanged));

        /// <summary>
        /// Format string pour la valeur affichée (ex: "{0:F1} %").
        /// </summary>
        [System.ComponentModel.Category("Données")]
        public string Format
        {
            get => (string)GetValue(FormatProperty);
            set => SetValue(FormatProperty, value);
        }

        public static readonly DependencyProperty TextProperty =
            DependencyProperty.Register(
                nameof(Text),
                typeof(string),
                typeof(Arc),
                new PropertyMetadata(string.Empty, OnTextPropertyChanged));

        /// <summary>
        /// Texte affiché à coté de la valeur.
        /// </summary>
        [System.ComponentModel.Category("Texte")]
        public string Text
        {
            get => (string)GetValue(TextProperty);
            set => SetValue(TextProperty, value);
        }

        public static readonly DependencyProperty TextBeforeValueProperty =
            DependencyProperty.Register(
                nameof(TextBeforeValue),
                typeof(bool),
                typeof(Arc),
                new PropertyMetadata(false, OnTextPropertyChanged));

        /// <summary>
        /// Indique si le texte doit être affiché avant la valeur.
        /// </summary>
        [System.ComponentModel.Category("Texte")]
        public bool TextBeforeValue
        {
            get => (bool)GetValue(TextBeforeValueProperty);
            set => SetValue(TextBeforeValueProperty, value);
        }

        /// <summary>
        /// Has no change callback; the value is only stored for the template to bind to.
        /// </summary>
        public static readonly DependencyProperty TextVisibilityProperty =
            DependencyProperty.Register(
                nameof(TextVisibility),
                typeof(Visibility),
                typeof(Arc),
                new PropertyMetadata(Visibility.Visible));

        /// <summary>
        /// Contrôle visibilité du texte.
        /// </summary>
        [System.ComponentModel.Category("Texte")]
        public Visibility TextVisibility
        {
            get => (Visibility)GetValue(TextVisibilityProperty);
            set => SetValue(TextVisibilityProperty, value);
        }

        /// <summary>
        /// Only UpdateText writes this through the private key.
        /// </summary>
        private static readonly DependencyPropertyKey DisplayTextPropertyKey =
            DependencyProperty.RegisterReadOnly(
                nameof(DisplayText),
                typeof(string),
                typeof(Arc),
                new PropertyMetadata(string.Empty));

        public static readonly DependencyProperty DisplayTextProperty = DisplayTextPropertyKey.DependencyProperty;

        /// <summary>
        /// Texte final affiché (lecture seule).
        /// </summary>
        [System.ComponentModel.Browsable(false)]
        public string DisplayText
        {
            get => (string)GetValue(DisplayTextProperty);
            private set => SetValue(DisplayTextPropertyKey, value);
        }

        public static readonly DependencyProperty TextBlockStyleProperty =
            DependencyProperty.Register(
                nameof(TextBlockStyle),
                typeof(Style),
                typeof(Arc),
                new PropertyMetadata(null, OnTextBlockStyleChanged));

        /// <summary>
        /// Style du TextBlock utilisé pour afficher la valeur.
        /// </summary>
        [System.ComponentModel.Category("Appearance")]
        public Style TextBlockStyle
        {
            get => (Style)GetValue(TextBlockStyleProperty);
            set => SetValue(TextBlockStyleProperty, value);
        }

        private static void OnTextBlockStyleChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            Arc arc = (Arc)d;
            // Returns when the named TextBlock is not available, so a style set early is simply
            // not applied here.
            if (arc.FieldText is null) return;

            try
            {
                // A non-Style value, including null, clears the local style, so the TextBlock
                // falls back to its implicit or inherited style.
                if (e.NewValue is Style newStyle)
                    arc.FieldText.Style = newStyle;
                else
                    arc.FieldText.ClearValue(TextBlock.StyleProperty);
            }
            catch (Exception)
            {
            }
        }

        public static readonly DependencyProperty DataEffectProperty =
            DependencyProperty.Register(
                nameof(DataEffect),
                typeof(Effect),
                typeof(Arc),
                new PropertyMetadata(null, OnDataEffectChanged));

        /// <summary>
        /// Effet visuel appliqué au cercle d'affichage de la valeur.
        /// </summary>
        [System.ComponentModel.Category("Appearance")]
        public Effect? DataEffect
        {
            get => (Effect?)GetValue(DataEffectProperty);
            set => SetValue(DataEffectProperty, value);
        }

        private static void OnDataEffectChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            Arc? arc = d as Arc;
            try
            {
                Path? dataCircle = arc?.DataCircle;
            }
            catch (Exception)
            {
            }
        }

        private static Effect CreateDefaultDataEffect()
        {
            // ShadowDepth 0 keeps the shadow directly under the shape, so the blur reads as an
            // even white glow and Direction has no visible effect.
            return new DropShadowEffect
            {
                ShadowDepth = 0,
                BlurRadius = 10,
                Color = Colors.White,
                Direction = 0
            };
        }

        private double GetCircleSize()
        {
            // An explicit positive Height or Width takes precedence over the laid-out size. For
            // example, Width 200, Height unset and ActualHeight 150 give a diameter of 150, since
            // the smaller side is used so the circle fits.
            double h = (!double.IsNaN(Height) && Height > 0) ? Height : ActualHeight;
            double w = (!double.IsNaN(Width) && Width > 0) ? Width : ActualWidth;
            return Math.Min(h, w);
        }

        private void UpdateSizeData()
        {
            try
            {
                // Unlike UpdateCirclePoints, this does not wait for IsLoaded, but every later step
                // is skipped while the diameter is 0.
                SizeCircle = GetCircleSize();

                if (SizeCircle > 0)
                {
                    // Centres the label in the square from its current measured size; before the
                    // first measure ActualWidth and ActualHeight are 0, which puts its corner at
                    // the centre.
                    Canvas.SetLeft(FieldText, (SizeCircle - FieldText.ActualWidth) / 2);
                    Canvas.SetTop(FieldText, (SizeCircle - FieldText.ActualHeight) / 2);

                    // For example, a diameter of 100 and stroke 10 give radius 45 and origin
                    // (50,50).
                    radius = (SizeCircle / 2) - (StrokeThickness / 2);
                    origin = new Point(SizeCircle / 2, SizeCircle / 2);

                    // The arc segments are circular, so both of their radii are set to the same
                    // computed radius.
                    EndCircle.Size = new Size(radius, radius);
                    EndCircleBackground.Size = new Size(radius, radius);

                    UpdateBackgroundFullCircle();
                }
            }
            catch (Exception)
            {
            }
        }

        private void UpdateBackgroundFullCircle()
        {
            try
            {
                // Returns before any geometry is set while the control has no size.
                if (SizeCircle <= 0) return;

                Point start = PtCircle(new Point(0, 0), radius, StartAngle);
                // Stops 0.1 degree short of a full turn, because an arc segment whose start and
                // end points coincide draws nothing.
                Point end = PtCircle(new Point(0, 0), radius, StartAngle + 359.9);

                // Subtracting the offset from the centre mirrors the point. With radius 45, origin
                // (50,50) and StartAngle 0 the start is (5,50), at the left edge.
                start = new Point(origin.X - start.X, origin.Y - start.Y);
                end = new Point(origin.X - end.X, origin.Y - end.Y);

                RefCircleBackground.StartPoint = start;
                EndCircleBackground.Point = end;
                // The background sweep is almost 360 degrees, so it always needs the large-arc
                // flag.
                EndCircleBackground.IsLargeArc = true;
            }
            catch (Exception)
            {
            }
        }

        private void UpdateCirclePoints()
        {
            try
            {
                // Before Loaded, or with no size, this returns and the Loaded handler draws the
                // arc later.
                if (!IsLoaded || Range <= 0 || SizeCircle <= 0) return;

                // The value maps linearly onto 0–360° past StartAngle. For example, Min 0, Max 100
                // and Value 25 give 90°. A full value is capped at 359.9 for the same
                // coincident-point reason, and values below the minimum give 0.
                // An inverted range is drawn from its lower bound, as the clamp in CoerceValueInRange uses it.
                angle = ((Value - Math.Min(MinValue, MaxValue)) * 360) / Range;
                if (angle >= 360) angle = 359.9;
                if (angle < 0) angle = 0;

                // The start uses the same mirrored mapping as the background ring, so both arcs
                // begin at the same point.
                Point start = PtCircle(new Point(0, 0), radius, StartAngle);
                start = new Point(origin.X - start.X, origin.Y - start.Y);

                Point end = PtCircle(new Point(0, 0), radius, angle + StartAngle);
                end = new Point(origin.X - end.X, origin.Y - end.Y);

                RefCircle.StartPoint = start;
                EndCircle.Point = end;
                // The large-arc flag must match the sweep, or a value past half the range would be
                // drawn the short way round. For example, 270 degrees needs it and 90 degrees does
                // not.
                EndCircle.IsLargeArc = angle > 180;
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Same point calculation as DefaultArcCalculator. The callers mirror its result through
        /// the centre themselves, and on an exception it returns the origin (0,0).
        /// </summary>
        private Point PtCircle(Point org, double rayon, double angleDeg)
        {
            try
            {
                double x = org.X + rayon * Math.Cos(angleDeg * Math.PI / 180);
                double y = org.Y + rayon * Math.Sin(angleDeg * Math.PI / 180);
                return new Point(x, y);
            }
            catch (Exception)
            {
                return new Point(0, 0);
            }
        }

        private void UpdateText()
        {
            try
            {
                // With Format "{0:F1} {1}", Value 42.5 and Text "%", the result is "42.5 %",
                // formatted with the current culture.
                if (!string.IsNullOrEmpty(Format))
                {
                    DisplayText = string.Format(Format, Value, Text);
                }
                else
                {
                    // Without a format, Value 42.5 and Text "%" give "42.5%", or "%42.5" when
                    // TextBeforeValue is true.
                    DisplayText = TextBeforeValue ? $"{Text}{Value}" : $"{Value}{Text}";
                }
            }
            catch (Exception)
            {
            }
        }

        private static object CoerceAngle(DependencyObject d, object baseValue)
        {
            // The modulo keeps the sign of its input, so -30 stays -30 and is shifted to 330,
            // while 725 becomes 5.
            double value = Convert.ToDouble(baseValue);
            value %= 360;
            if (value < 0) value += 360;
            return value;
        }

        /// <summary>
        /// This clamps Value into [MinValue, MaxValue]. If MaxValue is below MinValue, the two are
        /// used swapped for the clamp, and the properties themselves are left as set.
        /// </summary>
        private static object CoerceValueInRange(DependencyObject d, object baseValue)
        {
            Arc arc = (Arc)d;
            double value = Convert.ToDouble(baseValue);

            // Auto-correct inverted range
            double min = arc.MinValue;
            double max = arc.MaxValue;
            if (max < min)
            {
                double temp = min;
                min = max;
                max = temp;
            }

            if (value < min) value = min;
            if (value > max) value = max;
            return value;
        }

        private static void OnRangePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            Arc arc = (Arc)d;
            // Coercion is reapplied to the last value that was set, not to the clamped one. If
            // Value was set to 150 with MaxValue 100 it shows 100, and raising MaxValue to 200
            // brings it back to 150.
            arc.CoerceValue(ValueProperty);
            arc.UpdateSizeData();
            arc.UpdateCirclePoints();
            arc.UpdateText();
        }

        private static void OnGeometryPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            Arc arc = (Arc)d;
            // StartAngle moves both arcs' start points, so the full chain runs in the same order
            // as on resize.
            arc.UpdateSizeData();
            arc.UpdateCirclePoints();
            arc.UpdateText();
        }

        private static void OnValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            Arc arc = (Arc)d;
            // Value does not change size, so UpdateSizeData is skipped and only the points and
            // text are refreshed.
            arc.UpdateCirclePoints();
            arc.UpdateText();
        }

        private static void OnTextPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            Arc arc = (Arc)d;
            // Format, Text and TextBeforeValue only affect DisplayText, so only the text is
            // rebuilt.
            arc.UpdateText();
        }

        private static void OnStrokeThicknessChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            Arc arc = (Arc)d;
            // A new thickness changes the radius, so the size has to be recomputed before the
            // points are placed.
            arc.UpdateSizeData();
            arc.UpdateCirclePoints();
            arc.UpdateText();
        }

        private static void OnVisualPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            Arc arc = (Arc)d;
            // Used by ArcColor and BackgroundCircle; it only rebuilds DisplayText.
            arc.UpdateText();
        }

        #endregion

        #region INotifyPropertyChanged

        /// <summary>
        /// Notifier Arc.Arc pour PropertyChanged.
        /// </summary>
        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// Notifier Arc.Arc pour PropertyChanged.
        /// </summary>
        private void NotifyPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
        {
            try
            {
                // Raised by the SizeCircle setter with an explicit name, so the caller-name
                // default is not used there; a handler exception is caught and dropped here.
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
            catch (Exception)
            {
            }
        }

        #endregion

        #region Static ressources (pour UI)

        /// <summary>
        /// Holds user-facing message strings as static properties; LogGenericError returns the same
        /// French text on every read.
        /// </summary>
        public static class ArcStrings
        {
            public static string LogGenericError => "Une erreur est survenue lors de la mise à jour de l’arc.";
        }

        #endregion
    }
}
