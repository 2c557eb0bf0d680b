/*
 * Runs a waiting window whose message and progress ring can be fed from any thread. PostMessage
 * stores the latest message and progress under stateLock, then either applies them at once on the
 * window's dispatcher thread or queues one dispatcher pass that drains them. AsyncShowDialog and
 * RequestClose likewise move the modal show and the close onto the dispatcher. The updateQueued,
 * dialogQueued, closeRequested and closed flags, all guarded by stateLock, keep each action from
 * being queued twice and stop updates once closing starts. Dependency property callbacks update
 * the text, the ring and its rotation directly.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using Valrolor.BaseViews.Resources;
using System.ComponentModel;
using System.Windows.Automation.Peers;
using System.Windows.Media.Animation;

namespace Valrolor.BaseViews.Dialogs
{
    public partial class WinWaiting : Window
    {
        /// <summary>
        /// Guards every field below, which are written from caller threads and read by dispatcher
        /// callbacks.
        /// </summary>
        private readonly object stateLock = new object();
        /// <summary>
        /// Latest posted message not yet shown; null means nothing is pending.
        /// </summary>
        private string? pendingMessage;
        /// <summary>
        /// Latest posted progress not yet shown; NaN means nothing is pending, so NaN itself can
        /// never be posted as a value.
        /// </summary>
        private double pendingProgress = double.NaN;
        /// <summary>
        /// True while an ApplyQueuedUpdate call sits in the dispatcher queue, so at most one such
        /// call is queued at a time.
        /// </summary>
        private bool updateQueued;
        /// <summary>
        /// Stays true from queuing until ShowDialog returns, which covers the whole time the modal
        /// dialog is open.
        /// </summary>
        private bool dialogQueued;
        /// <summary>
        /// Set between a close request and the end of CloseRequestedWindow; while it is set, posts,
        /// shows and updates are ignored.
        /// </summary>
        private bool closeRequested;
        /// <summary>
        /// Set once in OnClosed and never cleared, so every later call becomes a no-op.
        /// </summary>
        private bool closed;

        public WinWaiting()
        {
            // Change callbacks do not fire for default values, so the default message and progress
            // are copied into the controls by hand.
            InitializeComponent();
            FieldText.Text = Message ?? string.Empty;
            ProgressRing.Value = Progress;
        }

        public void PostMessage(string? message = null, double progress = double.NaN)
        {
            // Both parameters at their defaults means there is nothing to post.
            if (message == null && double.IsNaN(progress))
            {
                return;
            }

            // WPF window creation and child property access are Dispatcher-owned.
            bool isUiThread = Dispatcher.CheckAccess();

            lock (stateLock)
            {
                // After closing, or once the dispatcher is shutting down, queued work could not
                // run, so the values are dropped.
                if (closed || closeRequested || Dispatcher.HasShutdownStarted)
                {
                    return;
                }

                // Message and progress are kept separately and a later post overwrites an earlier
                // one; for example, PostMessage("A") followed by PostMessage(null, 40) leaves both
                // "A" and 40 pending for a single pass.
                if (message != null)
                {
                    pendingMessage = message;
                }

                if (!double.IsNaN(progress))
                {
                    pendingProgress = progress;
                }

                // On the UI thread the values are applied right after the lock is released; if a
                // pass is already queued, that pass will pick up the new values.
                if (isUiThread || updateQueued)
                {
                    return;
                }

                updateQueued = true;
                // DataBind priority runs ahead of Render-priority work, so the values appear
                // before the next frame is drawn.
                Dispatcher.BeginInvoke(DispatcherPriority.DataBind, new Action(ApplyQueuedUpdate));
            }

            if (isUiThread)
            {
                // clearQueue is false so that a pass already queued by another thread still resets
                // updateQueued itself when it runs.
                ApplyPostedUpdates(clearQueue: false);
            }
        }

        public void AsyncShowDialog()
        {
            // The queued call does the real work later; this method returns without waiting for
            // the dialog.
            lock (stateLock)
            {
                if (closed || closeRequested || dialogQueued || Dispatcher.HasShutdownStarted)
                {
                    return;
                }

                dialogQueued = true;
                // ShowDialog blocks inside this dispatcher callback until the window closes, and
                // dialogQueued stays set for that whole time.
                Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(ShowRequestedDialog));
            }
        }

        public void RequestClose()
        {
            bool onOwnerThread = Dispatcher.CheckAccess();

            lock (stateLock)
            {
                if (closed || closeRequested || Dispatcher.HasShutdownStarted)
                {
                    return;
                }

                // Set before the close is queued, so a show or update that is still pending sees
                // it and does nothing.
                closeRequested = true;
                // A call from another thread queues the close. On the owner thread the close runs
                // synchronously after the lock is released, because Close raises events that
                // re-enter the lock.
                if (!onOwnerThread)
                {
                    Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(CloseRequestedWindow));
                    return;
                }
            }

            CloseRequestedWindow();
        }

        protected override void OnClosed(EventArgs e)
        {
            lock (stateLock)
            {
                // Pending values are discarded because no pass may touch the controls after the
                // close.
                closed = true;
                pendingMessage = null;
                pendingProgress = double.NaN;
            }

            // Passing null removes the rotation animation from the arc.
            ProgressRing.BeginAnimation(Valrolor.UI.Arc.StartAngleProperty, null);
            base.OnClosed(e);
        }

        /// <summary>
        /// Dispatcher entry point queued by PostMessage; it is the only caller that resets
        /// updateQueued.
        /// </summary>
        private void ApplyQueuedUpdate()
        {
            ApplyPostedUpdates(clearQueue: true);
        }

        private void ApplyPostedUpdates(bool clearQueue)
        {
            string? message;
            double progress;

            lock (stateLock)
            {
                // Clear before applying so messages posted during the update queue one more pass.
                if (clearQueue)
                {
                    updateQueued = false;
                }

                if (closed || closeRequested)
                {
                    return;
                }

                // The pending values are taken and cleared under the lock, then applied outside
                // it, so a concurrent post is either included now or left for the next pass.
                message = pendingMessage;
                progress = pendingProgress;
                pendingMessage = null;
                pendingProgress = double.NaN;
            }

            if (message != null)
            {
                DisplayMessage(message);
            }

            if (!double.IsNaN(progress))
            {
                ProgressRing.Value = progress;
            }
        }

        private void ShowRequestedDialog()
        {
            try
            {
                lock (stateLock)
                {
                    // A close requested after this call was queued wins, so the dialog is never
                    // opened.
                    if (closed || closeRequested)
                    {
                        return;
                    }
                }

                // ShowDialog throws on a window that is already visible, for example one shown
                // with Show.
                if (!IsVisible)
                {
                    ShowDialog();
                }
            }
            finally
            {
                lock (stateLock)
                {
                    dialogQueued = false;
                }
            }
        }

        /// <summary>
        /// A Closing handler can cancel Close without OnClosed running. Resetting closeRequested in
        /// finally then lets the window accept posts again and allows a later RequestClose to
        /// retry.
        /// </summary>
        private void CloseRequestedWindow()
        {
            try
            {
                lock (stateLock)
                {
                    if (closed)
                    {
                        return;
                    }
                }

                Close();
            }
            finally
            {
                lock (stateLock)
                {
                    closeRequested = false;
                }
            }
        }

        private void DisplayMessage(string message)
        {
            // The field is null when a change callback fires before InitializeComponent has run.
            if (FieldText == null)
            {
                return;
            }

            string displayedMessage = message ?? string.Empty;
            // Unchanged text is skipped so screen readers are not asked to announce it again.
            if (FieldText.Text == displayedMessage)
            {
                return;
            }

            FieldText.Text = displayedMessage;

            // The live-region event lets assistive technology read the new message aloud; it is
            // raised only when the window is visible and a listener exists.
            if (IsVisible && AutomationPeer.ListenerExists(AutomationEvents.LiveRegionChanged))
            {
                UIElementAutomationPeer.CreatePeerForElement(FieldText)?.RaiseAutomationEvent(AutomationEvents.LiveRegionChanged);
            }
        }

        private static void OnMessageChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            WinWaiting waiting = (WinWaiting)sender;
            lock (waiting.stateLock)
            {
                // A direct property set replaces any older posted message, so a queued pass cannot
                // overwrite it.
                waiting.pendingMessage = null;
            }

            waiting.DisplayMessage((string)e.NewValue);
        }
        private static void OnProgressChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            WinWaiting waiting = (WinWaiting)sender;
            lock (waiting.stateLock)
            {
                waiting.pendingProgress = double.NaN;
            }

            if (waiting.ProgressRing != null)
            {
                // The property is registered as int, so NewValue is unboxed as int.
                waiting.ProgressRing.Value = (int)e.NewValue;
            }
        }

        private static void OnAnimationSettingChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            ((WinWaiting)sender).UpdateAnimation();
        }

        private void UpdateAnimation()
        {
            if (ProgressRing == null)
            {
                return;
            }

            // The arc's start angle runs from 0 to 360 over SpeedRotation seconds and repeats
            // forever, but only while the window is visible and indeterminate. Otherwise null
            // removes the animation, which also stops it while the window is hidden.
            DoubleAnimation? animation = IsVisible && IsIndeterminate
                ? new DoubleAnimation(0, 360, TimeSpan.FromSeconds(SpeedRotation))
                {
                    RepeatBehavior = RepeatBehavior.Forever
                }
                : null;

            ProgressRing.BeginAnimation(Valrolor.UI.Arc.StartAngleProperty, animation);
        }

        private static bool IsPositiveFinite(object value)
        {
            // NaN fails the > 0 test, so NaN, zero, negatives and both infinities are all
            // rejected.
            return (double)value > 0 &&
                !double.IsInfinity((double)value);
        }

        private static bool IsValidRotationDuration(object value)
        {
            // The upper bound keeps TimeSpan.FromSeconds in UpdateAnimation from overflowing; for
            // example, 1e300 passes IsPositiveFinite but is rejected here.
            return IsPositiveFinite(value) && (double)value < TimeSpan.MaxValue.TotalSeconds;
        }

        private static bool IsValidFontSize(object value)
        {
            // Reuses the validation of the window's own FontSize property.
            return FontSizeProperty.IsValidValue(value);
        }

        /// <summary>
        /// Starts or stops the rotation when visibility changes.
        /// </summary>
        private void OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            UpdateAnimation();
        }

        /// <summary>
        /// The Category, Description and DefaultValue attributes serve the designer's property
        /// grid; the value itself is stored in MessageProperty.
        /// </summary>
        [Category("Données")]
        [Description("Message d'attente présenté dans la fenêtre.")]
        public string Message
        {
            get { return (string)GetValue(MessageProperty); }
            set { SetValue(MessageProperty, value); }
        }

        [Category("Données")]
        [Description("Progression entière affichée dans l'anneau.")]
        [DefaultValue(0)]
        public int Progress
        {
            get { return (int)GetValue(ProgressProperty); }
            set { SetValue(ProgressProperty, value); }
        }

        [Category("Données")]
        [Description("Borne inférieure de progression.")]
        [DefaultValue(0)]
        public int MinProgress
        {
            get { return (int)GetValue(MinProgressProperty); }
            set { SetValue(MinProgressProperty, value); }
        }

        [Category("Données")]
        [Description("Borne supérieure de progression.")]
        [DefaultValue(100)]
        public int MaxProgress
        {
            get { return (int)GetValue(MaxProgressProperty); }
            set { SetValue(MaxProgressProperty, value); }
        }

        [Category("Données")]
        [Description("Suffixe affiché avec la progression.")]
        [DefaultValue("")]
        public string Unit
        {
            get { return (string)GetValue(UnitProperty); }
            set { SetValue(UnitProperty, value); }
        }

        /// <summary>
        /// Both this and SpeedRotation call UpdateAnimation on change, so the rotation is rebuilt
        /// with the new settings.
        /// </summary>
        [Category("Comportement")]
        [Description("Active la rotation de l'anneau d'attente.")]
        [DefaultValue(false)]
        public bool IsIndeterminate
        {
            get { return (bool)GetValue(IsIndeterminateProperty); }
            set { SetValue(IsIndeterminateProperty, value); }
        }

        [Category("Comportement")]
        [Description("Temps d'un tour en secondes.")]
        [DefaultValue(2.0)]
        public double SpeedRotation
        {
            get { return (double)GetValue(SpeedRotationProperty); }
            set { SetValue(SpeedRotationProperty, value); }
        }

        [Category("Apparence")]
        [Description("Taille de l'anneau d'attente en unités WPF.")]
        [DefaultValue(200.0)]
        public double RingSize
        {
            get { return (double)GetValue(RingSizeProperty); }
            set { SetValue(RingSizeProperty, value); }
        }

        [Category("Apparence")]
        [Description("Marge externe de l'anneau d'attente.")]
        public Thickness RingMargin
        {
            get { return (Thickness)GetValue(RingMarginProperty); }
            set { SetValue(RingMarginProperty, value); }
        }

        [Category("Apparence")]
        [Description("Brosse de l'arc de progression.")]
        [DefaultValue(null)]
        public Brush? RingBrush
        {
            get { return (Brush)GetValue(RingBrushProperty); }
            set { SetValue(RingBrushProperty, value); }
        }

        [Category("Apparence")]
        [Description("Brosse de fond du cercle de progression.")]
        [DefaultValue(null)]
        public SolidColorBrush? RingBackground
        {
            get { return (SolidColorBrush)GetValue(RingBackgroundProperty); }
            set { SetValue(RingBackgroundProperty, value); }
        }

        [Category("Apparence")]
        [Description("Taille du texte affiché dans l'anneau.")]
        [DefaultValue(24.0)]
        public double RingFontSize
        {
            get { return (double)GetValue(RingFontSizeProperty); }
            set { SetValue(RingFontSizeProperty, value); }
        }

        /// <summary>
        /// The default text comes from ResWinWaiting.DefaultMessage; the constructor shows it
        /// because the callback does not fire for it.
        /// </summary>
        public static readonly DependencyProperty MessageProperty =
            DependencyProperty.Register(
                nameof(Message),
                typeof(string),
                typeof(WinWaiting),
                new PropertyMetadata(
                    ResWinWaiting.DefaultMessage,
                    OnMessageChanged));

        public static readonly DependencyProperty ProgressProperty =
            DependencyProperty.Register(
                nameof(Progress),
                typeof(int),
                typeof(WinWaiting),
                new PropertyMetadata(0, OnProgressChanged));

        /// <summary>
        /// MinProgress, MaxProgress and Unit have no change callback, and nothing in this class
        /// reads them.
        /// </summary>
        public static readonly DependencyProperty MinProgressProperty =
            DependencyProperty.Register(
                nameof(MinProgress),
                typeof(int),
                typeof(WinWaiting),
                new PropertyMetadata(0));

        public static readonly DependencyProperty MaxProgressProperty =
            DependencyProperty.Register(
                nameof(MaxProgress),
                typeof(int),
                typeof(WinWaiting),
                new PropertyMetadata(100));

        public static readonly DependencyProperty UnitProperty =
            DependencyProperty.Register(
                nameof(Unit),
                typeof(string),
                typeof(WinWaiting),
                new PropertyMetadata(string.Empty));

        public static readonly DependencyProperty IsIndeterminateProperty =
            DependencyProperty.Register(
                nameof(IsIndeterminate),
                typeof(bool),
                typeof(WinWaiting),
                new PropertyMetadata(false, OnAnimationSettingChanged));

        /// <summary>
        /// Values that fail IsValidRotationDuration are refused with an exception when set, and the
        /// stored value does not change.
        /// </summary>
        public static readonly DependencyProperty SpeedRotationProperty =
            DependencyProperty.Register(
                nameof(SpeedRotation),
                typeof(double),
                typeof(WinWaiting),
                new PropertyMetadata(2.0, OnAnimationSettingChanged),
                IsValidRotationDuration);

        public static readonly DependencyProperty RingSizeProperty =
            DependencyProperty.Register(
                nameof(RingSize),
                typeof(double),
                typeof(WinWaiting),
                new PropertyMetadata(200.0),
                IsPositiveFinite);

        public static readonly DependencyProperty RingMarginProperty =
            DependencyProperty.Register(
                nameof(RingMargin),
                typeof(Thickness),
                typeof(WinWaiting),
                new PropertyMetadata(new Thickness(10)));

        /// <summary>
        /// RingBrush and RingBackground are registered without metadata, so their defaults are
        /// null.
        /// </summary>
        public static readonly DependencyProperty RingBrushProperty =
            DependencyProperty.Register(
                nameof(RingBrush),
                typeof(Brush),
                typeof(WinWaiting));

        public static readonly DependencyProperty RingBackgroundProperty =
            DependencyProperty.Register(
                nameof(RingBackground),
                typeof(SolidColorBrush),
                typeof(WinWaiting));

        /// <summary>
        /// The value is checked by IsValidFontSize.
        /// </summary>
        public static readonly DependencyProperty RingFontSizeProperty =
            DependencyProperty.Register(
                nameof(RingFontSize),
                typeof(double),
                typeof(WinWaiting),
                new PropertyMetadata(24.0),
                IsValidFontSize);
    }
}
