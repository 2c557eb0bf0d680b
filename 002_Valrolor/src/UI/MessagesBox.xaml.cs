/*
 * Shows a WPF message box with up to three buttons, an optional icon, an optional text input and
 * an optional fading popup mode, then reports which button ended it through a ResultButton value.
 * A Show overload fills the title and message, SetButton maps a StyleButton to labels,
 * visibilities and per-button results, SetIcon picks an image from the window resources, and the
 * window then opens modally or, in popup mode, non-modally. Button clicks go through FixResult,
 * which stores the result and then either closes the window or copies the message text. After
 * loading, focus goes to the default button or to the first visible input. Escape, and closing
 * without a button, yield DismissResult when it is set; otherwise the current result is kept, and
 * it starts at Abort.
 */
using CoreToolKit.Utilities;
using Valrolor.Properties;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Timer = CoreToolKit.Utilities.Timer;

namespace Valrolor.UI
{
    /// <summary>
    /// Logique d'interaction pour MessagesBox.xaml.cs
    /// </summary>
    public partial class MessagesBox : Window
    {
        #region Propriété static
        /// <summary>
        /// Used only when ShowApplicationName is null, to decide whether the title is prefixed with
        /// the application name.
        /// </summary>
        public static bool AlwaysDisplayAppName { get; set; } = true; // Des fois qu'on veut pas s'embêtes à mettre le titre
        /// <summary>
        /// Resolves to the entry assembly's product name from its file version info; "Message" is
        /// used when there is no entry assembly, when its location is empty, or when it has no
        /// product name.
        /// </summary>
        private static readonly string TitleByDefault = Assembly.GetEntryAssembly()?.Location is { Length: > 0 } entryLocation ? FileVersionInfo.GetVersionInfo(entryLocation).ProductName ?? "Message" : "Message";
        #endregion

        #region Propriété DependencyProperty
        public Brush BackgroundTitle { get => (Brush)GetValue(BackgroundTitleProperty); set => SetValue(BackgroundTitleProperty, value); }
        public Brush ForegroundTitle { get => (Brush)GetValue(ForegroundTitleProperty); set => SetValue(ForegroundTitleProperty, value); }
        /// <summary>
        /// When null, the binding set in the constructor falls back to a copy of the window's own
        /// initial background.
        /// </summary>
        [Category("Apparence")]
        [Description("Fond du message ; null conserve le fond historique.")]
        [DefaultValue((string)null)]
        public Brush MessageBackground { get => (Brush)GetValue(MessageBackgroundProperty); set => SetValue(MessageBackgroundProperty, value); }
        /// <summary>
        /// Overrides AlwaysDisplayAppName for this instance when not null; ConfigureWindow applies
        /// it to the title.
        /// </summary>
        [Category("Apparence")]
        [Description("Affiche le nom de l'application avant le titre ; null conserve le défaut historique.")]
        [DefaultValue((string)null)]
        public bool? ShowApplicationName { get => (bool?)GetValue(ShowApplicationNameProperty); set => SetValue(ShowApplicationNameProperty, value); }
        /// <summary>
        /// Compared with each button's result when the window loads, and the matching visible
        /// button becomes the default one and gets focus. Null matches no button.
        /// </summary>
        [Category("Comportement")]
        [Description("Résultat du bouton par défaut ; null conserve le focus historique.")]
        [DefaultValue((string)null)]
        public ResultButton? DefaultResult { get => (ResultButton?)GetValue(DefaultResultProperty); set => SetValue(DefaultResultProperty, value); }
        /// <summary>
        /// When set, Escape closes with this result. It is also preset as the result before the
        /// modal dialog opens, so closing through the close button returns it as well.
        /// </summary>
        [Category("Comportement")]
        [Description("Résultat d'Échap et de la fermeture sans choix ; null conserve le comportement historique.")]
        [DefaultValue((string)null)]
        public ResultButton? DismissResult { get => (ResultButton?)GetValue(DismissResultProperty); set => SetValue(DismissResultProperty, value); }
        /// <summary>
        /// Only honoured for modal display: the element focused before ShowDialog gets focus again
        /// afterwards, if it is still visible, enabled and focusable.
        /// </summary>
        [Category("Comportement")]
        [Description("Restitue le focus de l'hôte après la fermeture modale.")]
        [DefaultValue(false)]
        public bool RestoreOwnerFocus { get => (bool)GetValue(RestoreOwnerFocusProperty); set => SetValue(RestoreOwnerFocusProperty, value); }
        /// <summary>
        /// Both title brushes default to the system control and control-text brushes.
        /// </summary>
        public static readonly DependencyProperty BackgroundTitleProperty = DependencyProperty.Register(nameof(BackgroundTitle), typeof(Brush), typeof(MessagesBox), new PropertyMetadata(SystemColors.ControlBrush));
        public static readonly DependencyProperty ForegroundTitleProperty = DependencyProperty.Register(nameof(ForegroundTitle), typeof(Brush), typeof(MessagesBox), new PropertyMetadata(SystemColors.ControlTextBrush));
        /// <summary>
        /// Registered without metadata, so MessageBackground and ShowApplicationName start as null.
        /// </summary>
        public static readonly DependencyProperty MessageBackgroundProperty = DependencyProperty.Register(nameof(MessageBackground), typeof(Brush), typeof(MessagesBox));
        public static readonly DependencyProperty ShowApplicationNameProperty = DependencyProperty.Register(nameof(ShowApplicationName), typeof(bool?), typeof(MessagesBox));
        public static readonly DependencyProperty DefaultResultProperty = DependencyProperty.Register(nameof(DefaultResult), typeof(ResultButton?), typeof(MessagesBox), new PropertyMetadata(null));
        public static readonly DependencyProperty DismissResultProperty = DependencyProperty.Register(nameof(DismissResult), typeof(ResultButton?), typeof(MessagesBox), new PropertyMetadata(null));
        public static readonly DependencyProperty RestoreOwnerFocusProperty = DependencyProperty.Register(nameof(RestoreOwnerFocus), typeof(bool), typeof(MessagesBox), new PropertyMetadata(false));

        #endregion
        #region Variable local

        /// <summary>
        /// Replaces the Window's bool? DialogResult for this class with a ResultButton kept in
        /// RetVal. Button clicks, Escape and the modal preset all write it, and callers read it
        /// after the window closes.
        /// </summary>
        public ResultButton DialogResult
        {
            get => RetVal;
            set => RetVal = value;
        }
        /// <summary>
        /// The three per-button results are rewritten by ConfigureButtons or ConfigureCustomButtons
        /// and read by the click handlers at click time; hidden buttons keep Abort.
        /// </summary>
        private ResultButton RetValButtonLeft = ResultButton.Abort; // Valeur de résultat pour le bouton Left
        private ResultButton RetValButtonMiddle = ResultButton.Abort; // Valeur de résultat pour le bouton Middle
        private ResultButton RetValButtonRight = ResultButton.Abort; // Valeur de résultat pour le bouton Right
        /// <summary>
        /// Remains Abort if the window is closed without a button and DismissResult is null.
        /// </summary>
        private ResultButton RetVal = ResultButton.Abort; // Valeur de retour par défaut
        /// <summary>
        /// When a flag is set, its button copies the message text instead of closing the window;
        /// see FixResult.
        /// </summary>
        private bool xButtonLeftCopyText = false; // Flag Copie de texte pour le bouton Left
        private bool xButtonMiddleCopyText = false; // Flag Copie de texte pour le bouton Middle
        private bool xButtonRightCopyText = false; // Flag Copie de texte pour le bouton Right
        /// <summary>
        /// Only started in popup mode, when the window loads, and its Tick fades the window out and
        /// closes it. TimeDisplay replaces the two-second interval only when set to a non-zero
        /// value, because its callback fires on changes from the zero default.
        /// </summary>
        private Timer AutoClose = new() { Interval = TimeSpan.FromSeconds(2), Perpetual = false };

        public bool ButtonLeftCopyText
        {
            get => xButtonLeftCopyText;
            set => xButtonLeftCopyText = value;
        }
        public bool ButtonMiddleCopyText
        {
            get => xButtonMiddleCopyText;
            set => xButtonMiddleCopyText = value;
        }
        public bool ButtonRightCopyText
        {
            get => xButtonRightCopyText;
            set => xButtonRightCopyText = value;
        }
        #endregion
        #region Propriété statique
        /// <summary>
        /// These labels are used by TwoCustomButtons and ThreeCustomButtons, which only change
        /// visibility. The predefined styles overwrite them through ConfigureButtons.
        /// </summary>
        [Category("Apparence")]
        [Description("Libellé du bouton Left.")]
        [DefaultValue("")]
        public string ButtonContentLeft { get => (string)GetValue(ButtonContentLeftProperty); set => SetValue(ButtonContentLeftProperty, value); }
        [Category("Apparence")]
        [Description("Libellé du bouton Middle.")]
        [DefaultValue("")]
        public string ButtonContentMiddle { get => (string)GetValue(ButtonContentMiddleProperty); set => SetValue(ButtonContentMiddleProperty, value); }
        [Category("Apparence")]
        [Description("Libellé du bouton Right.")]
        [DefaultValue("")]
        public string ButtonContentRight { get => (string)GetValue(ButtonContentRightProperty); set => SetValue(ButtonContentRightProperty, value); }

        /// <summary>
        /// Pushes each new label into the button's TextBlock; the null check skips the update while
        /// the named TextBlock field is still null.
        /// </summary>
        public static readonly DependencyProperty ButtonContentLeftProperty = DependencyProperty.Register(nameof(ButtonContentLeft), typeof(string), typeof(MessagesBox), new PropertyMetadata(string.Empty, (DependencyObject owner, DependencyPropertyChangedEventArgs change) => {
            MessagesBox self = (MessagesBox)owner;
            if (self.TB_Left is not null)
                self.TB_Left.Text = (string)change.NewValue;
        }));
        public static readonly DependencyProperty ButtonContentMiddleProperty = DependencyProperty.Register(nameof(ButtonContentMiddle), typeof(string), typeof(MessagesBox), new PropertyMetadata(string.Empty, (DependencyObject owner, DependencyPropertyChangedEventArgs change) => {
            MessagesBox self = (MessagesBox)owner;
            if (self.TB_Middle is not null)
                self.TB_Middle.Text = (string)change.NewValue;
        }));
        public static readonly DependencyProperty ButtonContentRightProperty = DependencyProperty.Register(nameof(ButtonContentRight), typeof(string), typeof(MessagesBox), new PropertyMetadata(string.Empty, (DependencyObject owner, DependencyPropertyChangedEventArgs change) => {
            MessagesBox self = (MessagesBox)owner;
            if (self.TB_Right is not null)
                self.TB_Right.Text = (string)change.NewValue;
        }));


        #endregion
        #region Methode public
        /// <summary>
        /// Order matters here: the background and border brushes coming from XAML are copied onto
        /// ContentWin before the window's own brushes are replaced by transparent ones, so only the
        /// content border is painted.
        /// </summary>
        public MessagesBox()
        {
            InitializeComponent();
            this.ShowActivated = true;
            this.Focusable = true;
            // WPF throws when Owner is set to a window that has never been shown, so the main
            // window is only used when it is visible; otherwise the box has no owner.
            Window owner = Application.Current?.MainWindow;
            this.Owner = owner is not null && owner.IsVisible ? owner : null;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            // Transparency must be enabled before the window is first shown. It lets the corners
            // clipped in resizeBorder_SizeChanged show what lies behind the window.
            AllowsTransparency = true;
            // TargetNullValue makes a null MessageBackground display a copy of the window's
            // initial background, which is taken here before the next lines make that background
            // transparent.
            ContentWin.SetBinding(Border.BackgroundProperty,new Binding(nameof(MessageBackground)) { Source = this, TargetNullValue = Background?.CloneCurrentValue() });
            ContentWin.BorderBrush = BorderBrush?.CloneCurrentValue();
            Background = new SolidColorBrush(Color.FromArgb(0, 0, 0, 0));
            BorderBrush = new SolidColorBrush(Color.FromArgb(0, 0, 0, 0));

            Loaded += MessagesBox_Loaded;
            InitializeButtonHandlers();
            PreviewKeyDown += OnInteractionKeyDown;
            // Differs from the zero default, so the change callback runs and rounds WinBorder's
            // top corners to 5 while its bottom corners stay square.
            CornerRadiusBorder = new CornerRadius(5);
        }
        /// <summary>
        /// Focus is set twice: once directly, and again from a callback queued at Input priority,
        /// which runs after pending work at higher priorities such as layout and rendering.
        /// </summary>
        private void MessagesBox_Loaded(object sender, RoutedEventArgs e)
        {
            Activate();
            Focus();
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, new Action(() =>
            {
                // Assure que la fenêtre a bien le focus
                Activate();
                Focus();
                // Fallback order when no default button matches: the text input, then the middle,
                // left and right buttons. Example: with YesNo and no DefaultResult, Yes in the
                // middle slot gets focus.
                System.Windows.Controls.Button defaultButton = ConfigureDefaultButton();
                if (defaultButton is not null)
                {
                    Keyboard.Focus(defaultButton);
                }
                else if (Field_Text.Visibility == Visibility.Visible)
                {
                    Keyboard.Focus(Field_Text);
                }
                else if (BT_Middle.Visibility == Visibility.Visible)
                {
                    Keyboard.Focus(BT_Middle);
                }
                else if (BT_Left.Visibility == Visibility.Visible)
                {
                    Keyboard.Focus(BT_Left);
                }
                else if (BT_Right.Visibility == Visibility.Visible)
                {
                    Keyboard.Focus(BT_Right);
                }
            }));
        }

        /// <summary>
        /// A button becomes the default, answering Enter, only if it is visible and its result
        /// equals DefaultResult. A null DefaultResult never compares equal, so all three flags are
        /// cleared. Hidden buttons carry Abort, and the IsVisible test stops them from matching a
        /// DefaultResult of Abort. Example: with OKCancel and DefaultResult Cancel, only BT_Right
        /// is default and is returned.
        /// </summary>
        private System.Windows.Controls.Button ConfigureDefaultButton()
        {
            BT_Left.IsDefault = DefaultResult == RetValButtonLeft && BT_Left.IsVisible;
            BT_Middle.IsDefault = DefaultResult == RetValButtonMiddle && BT_Middle.IsVisible;
            BT_Right.IsDefault = DefaultResult == RetValButtonRight && BT_Right.IsVisible;

            return BT_Left.IsDefault ? BT_Left : BT_Middle.IsDefault ? BT_Middle : BT_Right.IsDefault ? BT_Right : null;
        }

        /// <summary>
        /// Only Escape with a DismissResult is acted on. The key is marked handled, so no later
        /// handler sees it, and the window closes with that result.
        /// </summary>
        private void OnInteractionKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Escape || !DismissResult.HasValue)
                return;

            DialogResult = DismissResult.Value;
            e.Handled = true;
            Close();
        }

        /// <summary>
        /// The focused element is captured before the dialog opens, while it still belongs to the
        /// caller's window. The result is then preset, so a close without a button returns
        /// DismissResult.
        /// </summary>
        private void ShowModalAndRestoreFocus()
        {
            UIElement ownerFocusableElement = RestoreOwnerFocus ? Keyboard.FocusedElement as UIElement : null;
            if (DismissResult.HasValue)
            {
                DialogResult = DismissResult.Value;
            }

            try
            {
                // Blocks until the window closes, and the finally block restores focus even if
                // showing throws.
                ShowDialog();
            }
            finally
            {
                // The element may have been hidden, disabled or made unfocusable while the dialog
                // was open, so it is checked again before it gets focus.
                if (ownerFocusableElement is not null
                    && ownerFocusableElement.IsVisible
                    && ownerFocusableElement.IsEnabled
                    && ownerFocusableElement.Focusable)
                {
                    Keyboard.Focus(ownerFocusableElement);
                }
            }
        }
        #endregion
        #region Methode privée
        /// <summary>
        /// Acts only when PopupMode turns true. Switching it off later removes nothing added here,
        /// and each new change to true adds another Tick handler and another Loaded handler.
        /// </summary>
        private void OnPopupModeChange(bool value)
        {
            if (!value)
                return;
            AutoClose.Tick += new(() =>
            {
                // The work is queued on the window's Dispatcher, so the fade animation and Close
                // run on the window's thread.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    FadeOutAndClose();
                }));
            });
            // The countdown starts when the window loads, not when PopupMode is set, so
            // TimeDisplay counts from the moment the popup is shown.
            Loaded += (s, e) =>
            {
                AutoClose.Start();
            };
            // Changing StyleButtons calls SetButton(None) through its callback. StyleButtons is
            // already None by then, so SetButton passes its popup check and hides all three
            // buttons. If it was None already, no callback runs.
            StyleButtons = StyleButton.None;
        }
        private void OnTimeDisplayChanged(TimeSpan value)
        {
            AutoClose.Interval = value;
        }
        /// <summary>
        /// The lambdas read the result fields when a button is clicked, so the results assigned
        /// later by SetButton are the ones returned. The numbers 1 to 3 select the matching copy
        /// flag in CopyText.
        /// </summary>
        private void InitializeButtonHandlers()
        {
            BT_Left.Click += (sender, e) => FixResult(RetValButtonLeft, 1);
            BT_Middle.Click += (sender, e) => FixResult(RetValButtonMiddle, 2);
            BT_Right.Click += (sender, e) => FixResult(RetValButtonRight, 3);
        }

        // Handles mouse move events for dragging the window
        private void OnMouseMove(object sender, MouseEventArgs e)
        {
            // Dragging a maximized window first restores it and places it under the cursor,
            // centred horizontally on the pointer.
            if (WindowState == WindowState.Maximized)
            {
                // Restore the window to normal state before dragging
                WindowState = WindowState.Normal;

                // Calculate the mouse position relative to the window
                Point mousePosition = PointToScreen(e.GetPosition(this));

                // Center the window at the mouse position
                Left = mousePosition.X - (ActualWidth / 2);
                // Vertical placement uses half of WinBorder's height plus the top border
                // thickness, not half of the window height.
                Top = mousePosition.Y - ((WinBorder.ActualHeight + BorderThickness.Top) / 2);
            }

            // WPF's DragMove throws unless the left button is down, hence the check.
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }

        // Handles close button click
        private void Close_Click(object sender, RoutedEventArgs e)
        {
            // Leaves DialogResult as it is: DismissResult when one was preset, otherwise Abort,
            // unless a copy button already stored its own result.
            Close(); // Close the window
        }

        // Sets the result based on button clicked
        private void FixResult(ResultButton result, int buttonClicked)
        {
            // The result is stored even for a copy button, which keeps the window open. Closing
            // afterwards through the close button returns that button's result.
            DialogResult = result;

            if (CopyText(buttonClicked))
            {
                CopyTextToClipboard();
            }
            else
            {
                Close();
            }
        }

        // Determines if the text should be copied based on button clicked
        private bool CopyText(int buttonClicked)
        {
            // Any other index maps to no copy, so FixResult closes the window.
            return buttonClicked switch
            {
                1 => xButtonLeftCopyText,
                2 => xButtonMiddleCopyText,
                3 => xButtonRightCopyText,
                _ => false
            };
        }

        // Copies the text from FieldMessage to the clipboard
        private void CopyTextToClipboard()
        {
            // Failures, such as the clipboard being held by another process, are ignored, and the
            // window stays open either way.
            try
            {
                Clipboard.Clear();
                Clipboard.SetText(FieldMessage.Text);
            }
            catch (Exception)
            {
            }
        }

        // Animates the window to fade out and close
        private void FadeOutAndClose()
        {
            // FillBehavior.Stop returns Opacity to its base value when the animation ends.
            // Completed therefore sets it to 0 before Close, so the window does not flash back to
            // full opacity.
            var fadeOutAnimation = new DoubleAnimation
            {
                From = 1,
                To = 0,
                Duration = TimeSpan.FromSeconds(2),
                FillBehavior = FillBehavior.Stop
            };

            fadeOutAnimation.Completed += (s, e) =>
            {
                Opacity = 0;
                Close();
            };

            BeginAnimation(OpacityProperty, fadeOutAnimation);
        }

        /// <summary>
        /// Clips ContentWin to a rounded rectangle of the new size reported by the event, using the
        /// top-left radius for both axes. Example: a 300x200 size with radius 5 gives a 300x200
        /// clip with 5-unit corners.
        /// </summary>
        private void resizeBorder_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            ContentWin.Clip = new RectangleGeometry(new Rect(e.NewSize), ContentWin.CornerRadius.TopLeft, ContentWin.CornerRadius.TopLeft);
        }

        private void OnCornerRadiusBorderChanged(CornerRadius value)
        {
            // Only the top corners follow the value, and the bottom ones are squared. Example:
            // CornerRadius(8,6,4,2) becomes (8,6,0,0).
            WinBorder.CornerRadius = new CornerRadius(value.TopLeft, value.TopRight, 0, 0);
        }
        #endregion

        /// <summary>
        /// Passes TitleByDefault as the title, so with the prefix enabled FieldTitle shows that
        /// name on both sides of the colon.
        /// </summary>
        public void Show(string caption, StyleButton styleButtons, IconAlert displayIcon)
        {
            ConfigureWindow(caption, TitleByDefault, styleButtons, displayIcon);
        }
        public void Show(string caption, string title, StyleButton styleButtons, IconAlert displayIcon)
        {
            ConfigureWindow(caption, title, styleButtons, displayIcon);
        }
        /// <summary>
        /// The text field is prefilled, and its content is returned once the modal window closes,
        /// whatever ended it; callers check DialogResult to tell OK from Cancel.
        /// </summary>
        public string Show(string caption, string title, IconAlert displayIcon, string initialText = "")
        {
            Field_Text.Text = initialText;
            ConfigureWindow(caption, title, StyleButton.InputBox, displayIcon);
            return Field_Text.Text; // Return the text from Field_Text
        }
        /// <summary>
        /// Hides Window.Show and takes its content from the dependency properties, so a box
        /// configured through property setters or XAML can be opened without arguments.
        /// </summary>
        public void Show()
        {
            ConfigureWindow(Message, Title, StyleButtons, PopupIcons);
        }
        private void ConfigureWindow(string caption, string title, StyleButton styleButtons, IconAlert displayIcon)
        {
            // ?? binds tighter than ?:, so ShowApplicationName overrides AlwaysDisplayAppName when
            // it is not null. Example: null and true with title "Save" give "{TitleByDefault} :
            // Save".
            FieldTitle.Text = ShowApplicationName ?? AlwaysDisplayAppName ? $"{TitleByDefault} : {title}" : title;
            Message = caption;

            // SetButton and SetIcon are called directly, so StyleButtons and PopupIcons keep their
            // previous values when an overload with arguments is used.
            SetButton(styleButtons);
            SetIcon(displayIcon);

            if (PopupMode)
            {
                // base.Show reaches Window.Show rather than the parameterless Show above, which
                // would call back into this method. The popup is non-modal, and the caller
                // continues at once.
                base.Show();
            }
            else
            {
                ShowModalAndRestoreFocus();
            }
        }

        /// <summary>
        /// Labels come from the localized ResMessagesBox resources each time they are read.
        /// </summary>
        private static string ButtonTextCancel => ResMessagesBox.Cancel;
        private static string ButtonTextRetry => ResMessagesBox.Retry;
        private static string ButtonTextIgnore => ResMessagesBox.Ignore;
        private static string ButtonTextOk => ResMessagesBox.OK;
        private static string ButtonTextYes => ResMessagesBox.Yes;
        private static string ButtonTextNo => ResMessagesBox.No;
        private static string ButtonTextSave => ResMessagesBox.Save;
        private static string ButtonTextNotSave => ResMessagesBox.DoNotSave;

        /// <summary>
        /// In popup mode with StyleButtons other than None, StyleButtons is switched to None, whose
        /// callback re-enters SetButton and hides every button, and the requested style is dropped.
        /// When StyleButtons is already None, the requested style is applied as in normal mode.
        /// </summary>
        private void SetButton(StyleButton styleButtons)
        {
            if (PopupMode && StyleButtons != StyleButton.None)
            {
                StyleButtons = StyleButton.None;
                return;
            }

            // The text field is hidden for every style except InputBox, which shows it again
            // below.
            Field_Text.Visibility = Visibility.Collapsed;
            switch (styleButtons)
            {
                case StyleButton.AbortRetryIgnore:
                    ConfigureButtons(ButtonTextCancel, ButtonTextRetry, ButtonTextIgnore, ResultButton.Abort, ResultButton.Retry, ResultButton.Ignore);
                    break;
                // Two-button styles use the middle and right slots and leave the left one hidden
                // with Abort; three-button styles fill all three slots.
                case StyleButton.OK:
                    ConfigureButtons(null, ButtonTextOk, null, ResultButton.Abort, ResultButton.OK);
                    break;
                case StyleButton.OKCancel:
                    ConfigureButtons(null, ButtonTextOk, ButtonTextCancel, ResultButton.Abort, ResultButton.OK, ResultButton.Cancel);
                    break;
                case StyleButton.RetryCancel:
                    ConfigureButtons(null, ButtonTextRetry, ButtonTextCancel, ResultButton.Abort, ResultButton.Retry, ResultButton.Cancel);
                    break;
                case StyleButton.YesNo:
                    ConfigureButtons(null, ButtonTextYes, ButtonTextNo, ResultButton.Abort, ResultButton.Yes, ResultButton.No);
                    break;
                case StyleButton.YesNoCancel:
                    ConfigureButtons(ButtonTextYes, ButtonTextNo, ButtonTextCancel, ResultButton.Yes, ResultButton.No, ResultButton.Cancel);
                    break;
                case StyleButton.Save:
                    ConfigureButtons(ButtonTextSave, ButtonTextNotSave, ButtonTextCancel, ResultButton.SaveYes, ResultButton.SaveNo, ResultButton.Cancel);
                    break;
                // Custom styles only set visibility and the Left, Middle and Right results; their
                // labels come from the ButtonContent properties.
                case StyleButton.TwoCustomButtons:

                    ConfigureCustomButtons(2);
                    break;
                case StyleButton.ThreeCustomButtons:
                    ConfigureCustomButtons(3);
                    break;
                case StyleButton.InputBox:
                    Field_Text.Visibility = Visibility.Visible; // Set Field_Text visibility to visible
                    ConfigureButtons(null, ButtonTextOk, ButtonTextCancel, ResultButton.Abort, ResultButton.OK, ResultButton.Cancel);
                    break;
                case StyleButton.None:
                    ConfigureCustomButtons(0);
                    break;

                // Unlisted values leave the buttons as they were, apart from hiding the text
                // field.
                default:
                    break;
            }
        }

        /// <summary>
        /// A null or empty label hides its button. SetCurrentValue changes the label without
        /// removing a binding on the ButtonContent properties, and their change callbacks copy the
        /// text into the TextBlocks.
        /// </summary>
        private void ConfigureButtons(string leftText, string middleText, string rightText,
                              ResultButton leftResult = ResultButton.Abort, ResultButton middleResult = ResultButton.Abort, ResultButton rightResult = ResultButton.Abort)
        {
            BT_Left.Visibility = string.IsNullOrEmpty(leftText) ? Visibility.Collapsed : Visibility.Visible;
            BT_Middle.Visibility = string.IsNullOrEmpty(middleText) ? Visibility.Collapsed : Visibility.Visible;
            BT_Right.Visibility = string.IsNullOrEmpty(rightText) ? Visibility.Collapsed : Visibility.Visible;

            SetCurrentValue(ButtonContentLeftProperty, leftText ?? string.Empty);
            SetCurrentValue(ButtonContentMiddleProperty, middleText ?? string.Empty);
            SetCurrentValue(ButtonContentRightProperty, rightText ?? string.Empty);

            RetValButtonLeft = leftResult;
            RetValButtonMiddle = middleResult;
            RetValButtonRight = rightResult;

        }

        /// <summary>
        /// Counts map to slots: 0 shows none, 1 shows the middle only, 2 shows middle and right,
        /// and 3 or more show all three.
        /// </summary>
        private void ConfigureCustomButtons(int numberOfButtons)
        {
            BT_Left.Visibility = numberOfButtons > 2 ? Visibility.Visible : Visibility.Collapsed;
            BT_Middle.Visibility = numberOfButtons >= 1 ? Visibility.Visible : Visibility.Collapsed;
            BT_Right.Visibility = numberOfButtons > 1 ? Visibility.Visible : Visibility.Collapsed;

            // These results name the slot rather than a meaning, so callers compare DialogResult
            // with Left, Middle or Right.
            RetValButtonLeft = ResultButton.Left;
            RetValButtonMiddle = ResultButton.Middle;
            RetValButtonRight = ResultButton.Right;

        }

        /// <summary>
        /// The icon is made visible first and hidden again for None, for unknown values, or when a
        /// resource is not an ImageSource and the cast throws.
        /// </summary>
        private void SetIcon(IconAlert value)
        {
            AlertIcon.Visibility = Visibility.Visible;
            try
            {
                switch (value)
                {
                    case IconAlert.Checkmark:
                        AlertIcon.Source = (ImageSource)Resources["CheckMark"];
                        break;
                    case IconAlert.Errors:
                        AlertIcon.Source = (ImageSource)Resources["Error"];
                        break;
                    case IconAlert.Exclamation:
                        AlertIcon.Source = (ImageSource)Resources["Exclamation"];
                        break;
                    case IconAlert.Hand:
                        AlertIcon.Source = (ImageSource)Resources["Hand"];
                        break;
                    case IconAlert.Information:
                        AlertIcon.Source = (ImageSource)Resources["Information"];
                        break;
                    case IconAlert.Question:
                        AlertIcon.Source = (ImageSource)Resources["Help"];
                        break;
                    case IconAlert.Stops:
                        AlertIcon.Source = (ImageSource)Resources["Forbidden"];
                        break;
                    case IconAlert.Warning:
                        AlertIcon.Source = (ImageSource)Resources["Warning"];
                        break;
                    default:
                        AlertIcon.Visibility = Visibility.Collapsed;
                        break;
                }
            }
            catch (Exception)
            {
                AlertIcon.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Enter in the input field closes without writing DialogResult, so the result stays at its
        /// preset: DismissResult when set, otherwise Abort, unless a copy button stored one.
        /// </summary>
        private void Field_Text_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                this.Close();
            }
        }

        /// <summary>
        /// None has no case in SetIcon and falls to its default branch, which hides the icon.
        /// </summary>
        public enum IconAlert
        {
            Checkmark = 0,
            Errors = 1,
            Exclamation = 2,
            Hand = 3,
            Information = 4,
            None = 5,
            Question = 6,
            Stops = 7,
            Warning = 8,
        }

        /// <summary>
        /// Left, Middle and Right are only produced by the custom button styles and by None.
        /// </summary>
        public enum ResultButton
        {
            Abort = 0,
            Retry = 1,
            Ignore = 2,
            OK = 3,
            Cancel = 4,
            Yes = 5,
            No = 6,
            SaveYes = 7,
            SaveNo = 8,
            Left = 9,
            Middle = 10,
            Right = 11,
        }

        /// <summary>
        /// None hides every button, and popup mode forces it.
        /// </summary>
        public enum StyleButton
        {
            None = 0,
            AbortRetryIgnore = 1,
            OK = 2,
            OKCancel = 3,
            RetryCancel = 4,
            YesNo = 5,
            YesNoCancel = 6,
            Save = 7,
            TwoCustomButtons = 8,
            ThreeCustomButtons = 9,
            InputBox = 10,
        }
    }
}
