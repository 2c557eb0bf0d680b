/*
 * Shows a status message next to a waiting ring whose arc is animated while the control is
 * displayed. Dependency properties carry the message text, its trimming, and the ring's size,
 * brushes, visibility and progress mode. Loaded, visibility changes and changes to RingVisibility
 * or EnableProgress all lead to UpdateAnimations. That method either restarts the ring animations
 * or clears them. When the bound message changes, screen-reader clients listening for live-region
 * updates are notified.
 */
using System;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Valrolor.UI;

namespace Valrolor.BaseViews.Notifications
{
    public partial class SmallUserMessages : UserControl
    {
        public static readonly DependencyProperty MessageTextProperty =
            DependencyProperty.Register(nameof(MessageText), typeof(string), typeof(SmallUserMessages), new PropertyMetadata(null));
        /// <summary>
        /// Changing RingVisibility re-runs UpdateAnimations, so collapsing or hiding the ring stops
        /// its animations rather than leaving them running unseen.
        /// </summary>
        public static readonly DependencyProperty RingVisibilityProperty =
            DependencyProperty.Register(nameof(RingVisibility), typeof(Visibility), typeof(SmallUserMessages), new PropertyMetadata(Visibility.Visible, OnRingAnimationChanged));
        /// <summary>
        /// Changing EnableProgress re-runs UpdateAnimations, which adds or removes the cyclic fill
        /// animation on the arc's Value.
        /// </summary>
        public static readonly DependencyProperty EnableProgressProperty =
            DependencyProperty.Register(nameof(EnableProgress), typeof(bool), typeof(SmallUserMessages), new PropertyMetadata(false, OnRingAnimationChanged));
        /// <summary>
        /// The validation callback accepts only finite positive sizes. Zero, negatives, NaN (which
        /// fails both comparisons) and positive infinity are rejected, and SetValue then throws.
        /// </summary>
        public static readonly DependencyProperty RingSizeProperty =
            DependencyProperty.Register(nameof(RingSize), typeof(double), typeof(SmallUserMessages), new PropertyMetadata(28d),
                value => (double)value is > 0 and < double.PositiveInfinity);
        public static readonly DependencyProperty RingBrushProperty =
            DependencyProperty.Register(nameof(RingBrush), typeof(Brush), typeof(SmallUserMessages), new PropertyMetadata(null));
        /// <summary>
        /// Typed as SolidColorBrush rather than Brush, so gradient or image brushes cannot be
        /// assigned here.
        /// </summary>
        public static readonly DependencyProperty RingBackgroundProperty =
            DependencyProperty.Register(nameof(RingBackground), typeof(SolidColorBrush), typeof(SmallUserMessages), new PropertyMetadata(null));
        public static readonly DependencyProperty MessageTextTrimmingProperty =
            DependencyProperty.Register(nameof(MessageTextTrimming), typeof(TextTrimming), typeof(SmallUserMessages), new PropertyMetadata(TextTrimming.None));

        public SmallUserMessages()
        {
            InitializeComponent();
        }

        [System.ComponentModel.Category("Données")]
        [System.ComponentModel.Description("Message d'état affiché par la notification.")]
        [System.ComponentModel.DefaultValue(null)]
        public string MessageText { get => (string)GetValue(MessageTextProperty); set => SetValue(MessageTextProperty, value); }

        [System.ComponentModel.Category("Apparence")]
        [System.ComponentModel.Description("Visibilité de l'anneau d'attente.")]
        [System.ComponentModel.DefaultValue(Visibility.Visible)]
        public Visibility RingVisibility { get => (Visibility)GetValue(RingVisibilityProperty); set => SetValue(RingVisibilityProperty, value); }

        [System.ComponentModel.Category("Comportement")]
        [System.ComponentModel.Description("Active le remplissage cyclique de l'anneau d'attente.")]
        [System.ComponentModel.DefaultValue(false)]
        public bool EnableProgress { get => (bool)GetValue(EnableProgressProperty); set => SetValue(EnableProgressProperty, value); }

        [System.ComponentModel.Category("Apparence")]
        [System.ComponentModel.Description("Taille de l'anneau d'attente en unités WPF.")]
        [System.ComponentModel.DefaultValue(28d)]
        public double RingSize { get => (double)GetValue(RingSizeProperty); set => SetValue(RingSizeProperty, value); }

        [System.ComponentModel.Category("Apparence")]
        [System.ComponentModel.Description("Brosse de l'arc animé.")]
        [System.ComponentModel.DefaultValue(null)]
        public Brush RingBrush { get => (Brush)GetValue(RingBrushProperty); set => SetValue(RingBrushProperty, value); }

        [System.ComponentModel.Category("Apparence")]
        [System.ComponentModel.Description("Brosse de fond du cercle d'attente.")]
        [System.ComponentModel.DefaultValue(null)]
        public SolidColorBrush RingBackground { get => (SolidColorBrush)GetValue(RingBackgroundProperty); set => SetValue(RingBackgroundProperty, value); }

        [System.ComponentModel.Category("Apparence")]
        [System.ComponentModel.Description("Règle de troncature du message lorsque sa largeur est limitée.")]
        [System.ComponentModel.DefaultValue(TextTrimming.None)]
        public TextTrimming MessageTextTrimming { get => (TextTrimming)GetValue(MessageTextTrimmingProperty); set => SetValue(MessageTextTrimmingProperty, value); }

        static void OnRingAnimationChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e) =>
            ((SmallUserMessages)sender).UpdateAnimations();

        /// <summary>
        /// Decides from the current state whether the ring should spin, and either restarts both
        /// animations or clears them. The property callbacks and the Loaded and IsVisibleChanged
        /// handlers all call it, so any of these events may restart the animations.
        /// </summary>
        void UpdateAnimations()
        {
            // IsVisible tracks the whole ancestor chain, so the animations stop
            // when a parent hides the control without unloading it, and start
            // again when it is shown.
            if (ProgressRing is null) return;
            // Visibility alone is not enough: an unloaded control keeps RingVisibility Visible, so
            // IsLoaded is checked as well.
            if (!IsLoaded || !IsVisible || RingVisibility != Visibility.Visible)
            {
                StopAnimations();
                return;
            }
            // Rotates the arc start from 0 to 360 degrees every 2 seconds without end. Calling
            // BeginAnimation again replaces the running animation, so a repeated update restarts
            // the turn from 0.
            ProgressRing.BeginAnimation(Arc.StartAngleProperty,
                new DoubleAnimation(0, 360, TimeSpan.FromSeconds(2)) { RepeatBehavior = RepeatBehavior.Forever });
            // With EnableProgress the arc fills from 0 to 100 over 6 seconds and repeats.
            // Otherwise passing null removes any running fill, so the arc falls back to its base
            // Value.
            ProgressRing.BeginAnimation(Arc.ValueProperty,
                EnableProgress
                    ? new DoubleAnimation(0, 100, TimeSpan.FromSeconds(6)) { RepeatBehavior = RepeatBehavior.Forever }
                    : null);
        }

        void StopAnimations()
        {
            // A null animation releases both animated DependencyProperties and
            // returns the ring to its base values.
            ProgressRing.BeginAnimation(Arc.StartAngleProperty, null);
            ProgressRing.BeginAnimation(Arc.ValueProperty, null);
        }

        void OnLoaded(object sender, RoutedEventArgs e) => UpdateAnimations();
        /// <summary>
        /// Unloading only stops the animations. A later Loaded event goes back through
        /// UpdateAnimations to start them again.
        /// </summary>
        void OnUnloaded(object sender, RoutedEventArgs e) => StopAnimations();
        void OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e) => UpdateAnimations();
        /// <summary>
        /// Handles a binding data-transfer event for the message.
        /// </summary>
        void OnMessageUpdated(object sender, System.Windows.Data.DataTransferEventArgs e)
        {
            // An event is raised only when the control is loaded and visible, and a UI Automation
            // client is listening for LiveRegionChanged. Otherwise no peer is created.
            // CreatePeerForElement can yield null, hence the conditional call.
            if (IsLoaded && IsVisible && AutomationPeer.ListenerExists(AutomationEvents.LiveRegionChanged))
                UIElementAutomationPeer.CreatePeerForElement(MessageField)?.RaiseAutomationEvent(AutomationEvents.LiveRegionChanged);
        }
    }
}
