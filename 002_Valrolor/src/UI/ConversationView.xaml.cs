/*
 * Hosts a message transcript and a draft editor as a WPF user control. Its dependency properties
 * take the messages, templates, labels and brushes from the host. Send and stop requests go out as
 * events, and the host owns the messages and the draft text. While loaded, the control subscribes
 * to the messages collection, if it raises change notifications, and scrolls to the end when the
 * user is already near the bottom.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace Valrolor.UI;

/// <summary>
/// Fils de messages et zone de saisie fondés uniquement sur les contrôles WPF.
/// </summary>
public partial class ConversationView : UserControl {
    /// <summary>
    /// When ItemsSource changes after the control is loaded, the subscription moves to the new
    /// collection at once. Before loading, the Loaded handler picks it up.
    /// </summary>
    public static readonly DependencyProperty ItemsSourceProperty = DependencyProperty.Register(
        nameof(ItemsSource), typeof(IEnumerable), typeof(ConversationView),
        new PropertyMetadata(null, (d, _) => { if (((ConversationView)d).IsLoaded) ((ConversationView)d).Observe(); }));
    public static readonly DependencyProperty ItemTemplateProperty = DependencyProperty.Register(
        nameof(ItemTemplate), typeof(DataTemplate), typeof(ConversationView));
    /// <summary>
    /// Two-way binding by default lets text typed in the editor reach the bound view model property
    /// without an explicit Mode.
    /// </summary>
    public static readonly DependencyProperty DraftProperty = DependencyProperty.Register(
        nameof(Draft), typeof(string), typeof(ConversationView), new FrameworkPropertyMetadata(string.Empty, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));
    public static readonly DependencyProperty CanSendProperty = DependencyProperty.Register(nameof(CanSend), typeof(bool), typeof(ConversationView), new PropertyMetadata(false));
    public static readonly DependencyProperty IsBusyProperty = DependencyProperty.Register(nameof(IsBusy), typeof(bool), typeof(ConversationView), new PropertyMetadata(false));
    public static readonly DependencyProperty AllowFileDropProperty = DependencyProperty.Register(nameof(AllowFileDrop), typeof(bool), typeof(ConversationView), new PropertyMetadata(false));
    public static readonly DependencyProperty DraftLabelProperty = DependencyProperty.Register(nameof(DraftLabel), typeof(string), typeof(ConversationView), new PropertyMetadata(""));
    public static readonly DependencyProperty SendLabelProperty = DependencyProperty.Register(nameof(SendLabel), typeof(string), typeof(ConversationView), new PropertyMetadata(""));
    public static readonly DependencyProperty StopLabelProperty = DependencyProperty.Register(nameof(StopLabel), typeof(string), typeof(ConversationView), new PropertyMetadata(""));
    public static readonly DependencyProperty ComposerContentProperty = DependencyProperty.Register(nameof(ComposerContent), typeof(object), typeof(ConversationView));
    public static readonly DependencyProperty ComposerCaptionProperty = DependencyProperty.Register(nameof(ComposerCaption), typeof(string), typeof(ConversationView), new PropertyMetadata(""));
    public static readonly DependencyProperty CompactComposerProperty = DependencyProperty.Register(nameof(CompactComposer), typeof(bool), typeof(ConversationView), new PropertyMetadata(false));
    public static readonly DependencyProperty SendContentTemplateProperty = DependencyProperty.Register(nameof(SendContentTemplate), typeof(DataTemplate), typeof(ConversationView));
    public static readonly DependencyProperty StopContentTemplateProperty = DependencyProperty.Register(nameof(StopContentTemplate), typeof(DataTemplate), typeof(ConversationView));
    /// <summary>
    /// Defaults follow the system control colours until the host supplies its own brushes.
    /// </summary>
    public static readonly DependencyProperty ActionBackgroundProperty = DependencyProperty.Register(nameof(ActionBackground), typeof(Brush), typeof(ConversationView), new PropertyMetadata(SystemColors.ControlBrush));
    public static readonly DependencyProperty ActionForegroundProperty = DependencyProperty.Register(nameof(ActionForeground), typeof(Brush), typeof(ConversationView), new PropertyMetadata(SystemColors.ControlTextBrush));

    /// <summary>
    /// Holds the one collection currently subscribed to. Keeping it separate from ItemsSource lets
    /// Unobserve detach from the old instance after ItemsSource has already changed.
    /// </summary>
    private System.Collections.Specialized.INotifyCollectionChanged observed;

    /// <summary>
    /// Subscribing on Loaded and detaching on Unloaded means the collection no longer keeps a
    /// handler pointing at an unloaded control. Observe detaches first, so repeated Loaded events
    /// never stack handlers.
    /// </summary>
    public ConversationView() {
        InitializeComponent();
        Loaded += (_, _) => Observe();
        Unloaded += (_, _) => Unobserve();
    }

    [System.ComponentModel.Category("Données")]
    [System.ComponentModel.Description("Messages de la conversation ; null affiche une liste vide.")]
    public IEnumerable ItemsSource { get => (IEnumerable)GetValue(ItemsSourceProperty); set => SetValue(ItemsSourceProperty, value); }
    [System.ComponentModel.Category("Apparence")]
    [System.ComponentModel.Description("Gabarit d'affichage d'un message.")]
    public DataTemplate ItemTemplate { get => (DataTemplate)GetValue(ItemTemplateProperty); set => SetValue(ItemTemplateProperty, value); }
    [System.ComponentModel.Category("Données")]
    [System.ComponentModel.DefaultValue("")]
    [System.ComponentModel.Description("Texte en cours de rédaction.")]
    public string Draft { get => (string)GetValue(DraftProperty); set => SetValue(DraftProperty, value); }
    [System.ComponentModel.Category("Comportement")]
    [System.ComponentModel.DefaultValue(false)]
    [System.ComponentModel.Description("Autorise l'envoi si la saisie contient un texte.")]
    public bool CanSend { get => (bool)GetValue(CanSendProperty); set => SetValue(CanSendProperty, value); }
    [System.ComponentModel.Category("Comportement")]
    [System.ComponentModel.DefaultValue(false)]
    [System.ComponentModel.Description("Une réponse est en cours de préparation.")]
    public bool IsBusy { get => (bool)GetValue(IsBusyProperty); set => SetValue(IsBusyProperty, value); }
    [System.ComponentModel.Category("Comportement")]
    [System.ComponentModel.DefaultValue(false)]
    [System.ComponentModel.Description("Autorise le dépôt de fichiers sur la zone de saisie.")]
    public bool AllowFileDrop { get => (bool)GetValue(AllowFileDropProperty); set => SetValue(AllowFileDropProperty, value); }
    [System.ComponentModel.Category("Apparence")]
    [System.ComponentModel.DefaultValue("")]
    [System.ComponentModel.Description("Indication et nom accessible de la saisie.")]
    public string DraftLabel { get => (string)GetValue(DraftLabelProperty); set => SetValue(DraftLabelProperty, value); }
    [System.ComponentModel.Category("Apparence")]
    [System.ComponentModel.DefaultValue("")]
    [System.ComponentModel.Description("Libellé du bouton d'envoi.")]
    public string SendLabel { get => (string)GetValue(SendLabelProperty); set => SetValue(SendLabelProperty, value); }
    [System.ComponentModel.Category("Apparence")]
    [System.ComponentModel.DefaultValue("")]
    [System.ComponentModel.Description("Libellé du bouton d'arrêt.")]
    public string StopLabel { get => (string)GetValue(StopLabelProperty); set => SetValue(StopLabelProperty, value); }
    [System.ComponentModel.Category("Contenu")]
    [System.ComponentModel.Description("Actions ou contexte de la zone de saisie.")]
    public object ComposerContent { get => GetValue(ComposerContentProperty); set => SetValue(ComposerContentProperty, value); }
    [System.ComponentModel.Category("Apparence")]
    [System.ComponentModel.DefaultValue("")]
    [System.ComponentModel.Description("Libellé de contexte de la zone de saisie.")]
    public string ComposerCaption { get => (string)GetValue(ComposerCaptionProperty); set => SetValue(ComposerCaptionProperty, value); }
    [System.ComponentModel.Category("Apparence")]
    [System.ComponentModel.DefaultValue(false)]
    [System.ComponentModel.Description("Présentation compacte de la zone de saisie.")]
    public bool CompactComposer { get => (bool)GetValue(CompactComposerProperty); set => SetValue(CompactComposerProperty, value); }
    [System.ComponentModel.Category("Apparence")]
    [System.ComponentModel.Description("Gabarit du bouton d'envoi.")]
    public DataTemplate SendContentTemplate { get => (DataTemplate)GetValue(SendContentTemplateProperty); set => SetValue(SendContentTemplateProperty, value); }
    [System.ComponentModel.Category("Apparence")]
    [System.ComponentModel.Description("Gabarit du bouton d'arrêt.")]
    public DataTemplate StopContentTemplate { get => (DataTemplate)GetValue(StopContentTemplateProperty); set => SetValue(StopContentTemplateProperty, value); }
    [System.ComponentModel.Category("Apparence")]
    [System.ComponentModel.Description("Brosse de fond des actions de saisie.")]
    public Brush ActionBackground { get => (Brush)GetValue(ActionBackgroundProperty); set => SetValue(ActionBackgroundProperty, value); }
    [System.ComponentModel.Category("Apparence")]
    [System.ComponentModel.Description("Brosse du contenu des actions de saisie.")]
    public Brush ActionForeground { get => (Brush)GetValue(ActionForegroundProperty); set => SetValue(ActionForegroundProperty, value); }

    public event EventHandler SendRequested;
    public event EventHandler StopRequested;

    /// <summary>
    /// Lets the host return keyboard focus to the draft editor, for example after a send.
    /// </summary>
    public void FocusDraft() => DraftEditor.Focus();

    private void OnSend(object sender, RoutedEventArgs e) => RequestSend();
    /// <summary>
    /// Unlike sending, stopping is not gated on IsBusy or CanSend. The host decides whether a stop
    /// applies.
    /// </summary>
    private void OnStop(object sender, RoutedEventArgs e) => StopRequested?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// Sends only when all three conditions hold. For example, CanSend true, IsBusy false and Draft
    /// "  " raises nothing, because whitespace counts as blank. The draft is not cleared here; that
    /// is left to the subscriber.
    /// </summary>
    private void RequestSend() {
        if (CanSend && !IsBusy && !string.IsNullOrWhiteSpace(Draft)) SendRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Enter sends unless Shift is the only modifier held. Ctrl+Shift+Enter still sends, because
    /// the modifiers are not exactly Shift. The key is marked handled even when RequestSend
    /// declines, so the editor never receives a plain Enter. Shift+Enter is passed on to the
    /// editor.
    /// </summary>
    private void OnDraftKeyDown(object sender, KeyEventArgs e) {
        if (e.Key == Key.Enter && Keyboard.Modifiers != ModifierKeys.Shift) {
            e.Handled = true;
            RequestSend();
        }
    }

    /// <summary>
    /// A source that does not implement INotifyCollectionChanged, such as an array or null, leaves
    /// nothing observed, so no automatic scrolling happens.
    /// </summary>
    private void Observe() {
        Unobserve();
        observed = ItemsSource as INotifyCollectionChanged;
        if (observed != null) observed.CollectionChanged += OnMessagesChanged;
    }

    private void Unobserve() {
        if (observed != null) observed.CollectionChanged -= OnMessagesChanged;
        observed = null;
    }

    /// <summary>
    /// The distance is measured before layout grows the transcript, so it shows whether the user
    /// was at the bottom. For example, ScrollableHeight 1000 and VerticalOffset 970 give 30, which
    /// is under 48, so the view scrolls. An offset of 900 gives 100, and the view stays put. The
    /// scroll is queued at Loaded priority so it runs after layout has measured the new message.
    /// </summary>
    private void OnMessagesChanged(object sender, NotifyCollectionChangedEventArgs e) {
        if (Transcript.ScrollableHeight - Transcript.VerticalOffset < 48) {
            Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(Transcript.ScrollToEnd));
        }
    }
}
