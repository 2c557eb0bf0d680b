/*
 * Hosts one piece of content that can sit in the control's own docked slot (DockPresenter) or be
 * moved into a FloatingPaneWindow owned by the host window, and shows or hides whichever one
 * currently holds it. The floating field records the current mode, and IsOpen, through
 * UpdateVisibility, decides whether the docked control or the floating window is visible. Detach
 * and Attach move the content between the two presenters and subscribe or unsubscribe the window
 * events. Closing the floating window only hides it. Closing the host window calls Release, which
 * really closes the floating window and marks the pane closed.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

namespace Valrolor.UI;

/// <summary>
/// Conteneur retirable autonome. Son contenu vit dans le logement d'ancrage ; le détacher déplace l'élément vers
/// une fenêtre flottante propre au panneau.
/// </summary>
public partial class DetachablePane : UserControl
{
    public static readonly DependencyProperty PaneContentProperty = DependencyProperty.Register(nameof(PaneContent), typeof(object), typeof(DetachablePane));
    public static readonly DependencyProperty TitleProperty = DependencyProperty.Register(nameof(Title), typeof(string), typeof(DetachablePane), new PropertyMetadata(""));
    /// <summary>
    /// Changing IsOpen runs UpdateVisibility. WPF calls this only when the value actually changes,
    /// so methods that may set an unchanged value also call UpdateVisibility themselves.
    /// </summary>
    public static readonly DependencyProperty IsOpenProperty = DependencyProperty.Register(nameof(IsOpen), typeof(bool), typeof(DetachablePane),
        new PropertyMetadata(false, (d, _) => ((DetachablePane)d).UpdateVisibility()));
    public static readonly DependencyProperty IsTopmostProperty = DependencyProperty.Register(nameof(IsTopmost), typeof(bool), typeof(DetachablePane), new PropertyMetadata(false));
    public static readonly DependencyProperty HeaderBackgroundProperty = DependencyProperty.Register(nameof(HeaderBackground), typeof(Brush), typeof(DetachablePane), new PropertyMetadata(Brushes.WhiteSmoke));
    public static readonly DependencyProperty HeaderForegroundProperty = DependencyProperty.Register(nameof(HeaderForeground), typeof(Brush), typeof(DetachablePane), new PropertyMetadata(Brushes.Black));
    public static readonly DependencyProperty DetachLabelProperty = DependencyProperty.Register(nameof(DetachLabel), typeof(string), typeof(DetachablePane), new PropertyMetadata(""));
    public static readonly DependencyProperty AttachLabelProperty = DependencyProperty.Register(nameof(AttachLabel), typeof(string), typeof(DetachablePane), new PropertyMetadata(""));
    public static readonly DependencyProperty CloseLabelProperty = DependencyProperty.Register(nameof(CloseLabel), typeof(string), typeof(DetachablePane), new PropertyMetadata(""));
    public static readonly DependencyProperty TopmostLabelProperty = DependencyProperty.Register(nameof(TopmostLabel), typeof(string), typeof(DetachablePane), new PropertyMetadata(""));
    public static readonly DependencyProperty HeaderActionsTemplateProperty = DependencyProperty.Register(nameof(HeaderActionsTemplate), typeof(DataTemplate), typeof(DetachablePane));
    public static readonly DependencyProperty HeaderActionsContentProperty = DependencyProperty.Register(nameof(HeaderActionsContent), typeof(object), typeof(DetachablePane));
    public static readonly DependencyProperty UseCustomWindowChromeProperty = DependencyProperty.Register(nameof(UseCustomWindowChrome), typeof(bool), typeof(DetachablePane), new PropertyMetadata(false));
    public static readonly DependencyProperty MinimizeLabelProperty = DependencyProperty.Register(nameof(MinimizeLabel), typeof(string), typeof(DetachablePane), new PropertyMetadata(""));
    public static readonly DependencyProperty MaximizeLabelProperty = DependencyProperty.Register(nameof(MaximizeLabel), typeof(string), typeof(DetachablePane), new PropertyMetadata(""));
    /// <summary>
    /// Non-null exactly while detached, including while the floating window is hidden. IsDocked and
    /// IsFloating are derived from it.
    /// </summary>
    private FloatingPaneWindow? floating;
    /// <summary>
    /// Window whose Closed event is subscribed during Detach, kept so that Attach and Release can
    /// unsubscribe it.
    /// </summary>
    private Window? owner;
    /// <summary>
    /// True only for the duration of Release; OnFloatingClosing lets the close go through while it
    /// is set.
    /// </summary>
    private bool releasing;

    public DetachablePane()
    {
        InitializeComponent();
        // IsOpen defaults to false and its callback does not run for the default value, so the
        // collapsed state is applied here.
        SetCurrentValue(VisibilityProperty, Visibility.Collapsed);
    }

    [Category("Contenu"), Description("Vue conservée lors de l'ancrage et du détachement.")]
    public object? PaneContent { get => GetValue(PaneContentProperty); set => SetValue(PaneContentProperty, value); }
    [Category("Apparence"), Description("Titre du panneau."), DefaultValue("")]
    public string Title { get => (string)GetValue(TitleProperty); set => SetValue(TitleProperty, value); }
    /// <summary>
    /// A closed pane is not docked, whereas IsFloating stays true while a detached window is merely
    /// hidden.
    /// </summary>
    [Browsable(false)]
    public bool IsDocked => IsOpen && floating is null;
    [Browsable(false)]
    public bool IsFloating => floating is not null;
    [Category("Comportement"), Description("Affiche le panneau ou sa fenêtre flottante."), DefaultValue(false)]
    public bool IsOpen { get => (bool)GetValue(IsOpenProperty); set => SetValue(IsOpenProperty, value); }
    [Category("Comportement"), Description("Garde la fenêtre flottante au premier plan."), DefaultValue(false)]
    public bool IsTopmost { get => (bool)GetValue(IsTopmostProperty); set => SetValue(IsTopmostProperty, value); }
    [Category("Apparence"), Description("Brosse de fond de l'en-tête.")] public Brush HeaderBackground { get => (Brush)GetValue(HeaderBackgroundProperty); set => SetValue(HeaderBackgroundProperty, value); }
    [Category("Apparence"), Description("Brosse du texte de l'en-tête.")] public Brush HeaderForeground { get => (Brush)GetValue(HeaderForegroundProperty); set => SetValue(HeaderForegroundProperty, value); }
    [Category("Apparence"), Description("Libellé accessible de détachement."), DefaultValue("")] public string DetachLabel { get => (string)GetValue(DetachLabelProperty); set => SetValue(DetachLabelProperty, value); }
    [Category("Apparence"), Description("Libellé du retour au panneau."), DefaultValue("")] public string AttachLabel { get => (string)GetValue(AttachLabelProperty); set => SetValue(AttachLabelProperty, value); }
    [Category("Apparence"), Description("Libellé accessible de masquage."), DefaultValue("")] public string CloseLabel { get => (string)GetValue(CloseLabelProperty); set => SetValue(CloseLabelProperty, value); }
    [Category("Apparence"), Description("Libellé du maintien au premier plan."), DefaultValue("")] public string TopmostLabel { get => (string)GetValue(TopmostLabelProperty); set => SetValue(TopmostLabelProperty, value); }
    [Category("Apparence"), Description("Actions des en-têtes ancré et flottant.")] public DataTemplate HeaderActionsTemplate { get => (DataTemplate)GetValue(HeaderActionsTemplateProperty); set => SetValue(HeaderActionsTemplateProperty, value); }
    [Category("Données"), Description("Données fournies aux actions de l'en-tête.")] public object? HeaderActionsContent { get => GetValue(HeaderActionsContentProperty); set => SetValue(HeaderActionsContentProperty, value); }
    [Category("Comportement"), Description("Barre de titre personnalisée de la fenêtre flottante."), DefaultValue(false)] public bool UseCustomWindowChrome { get => (bool)GetValue(UseCustomWindowChromeProperty); set => SetValue(UseCustomWindowChromeProperty, value); }
    [Category("Apparence"), Description("Libellé de réduction."), DefaultValue("")] public string MinimizeLabel { get => (string)GetValue(MinimizeLabelProperty); set => SetValue(MinimizeLabelProperty, value); }
    [Category("Apparence"), Description("Libellé d'agrandissement/restauration."), DefaultValue("")] public string MaximizeLabel { get => (string)GetValue(MaximizeLabelProperty); set => SetValue(MaximizeLabelProperty, value); }
    public event EventHandler? PresentationChanged;

    /// <summary>Affiche le panneau dans son contexte actuel et porte une fenêtre flottante au premier plan.</summary>
    public void Open()
    {
        SetCurrentValue(IsOpenProperty, true);
        // A detached window may be minimized or behind other windows; it is restored and activated
        // even when IsOpen was already true.
        if (floating is not null)
        {
            if (floating.WindowState == WindowState.Minimized) floating.WindowState = WindowState.Normal;
            floating.Activate();
        }
    }

    /// <summary>Retire le contenu vers une fenêtre flottante appartenant à la fenêtre hôte.</summary>
    public void Detach()
    {
        VerifyAccess();
        // Calling Detach again while detached, or in the designer, changes nothing.
        if (floating is not null || DesignerProperties.GetIsInDesignMode(this)) return;
        owner = Window.GetWindow(this);
        // The floating window needs a loaded host to serve as Owner and to centre on. Without one
        // the pane stays docked.
        if (owner is null || !owner.IsLoaded) return;

        // If this changes IsOpen, the callback runs while floating is still null and treats the
        // pane as docked; the UpdateVisibility call at the end corrects this.
        SetCurrentValue(IsOpenProperty, true);
        floating = new FloatingPaneWindow(this) { Owner = owner, WindowStartupLocation = WindowStartupLocation.CenterOwner };
        // A UI element can be hosted by only one presenter at a time, so the docked presenter
        // drops its binding and content before the floating presenter receives PaneContent.
        BindingOperations.ClearBinding(DockPresenter, ContentPresenter.ContentProperty);
        DockPresenter.Content = null;
        floating.FloatingPresenter.Content = PaneContent;
        // Turns a user close of the floating window into a hide.
        floating.Closing += OnFloatingClosing;
        // Lets Release tear down the floating window when the host closes first.
        owner.Closed += OnOwnerClosed;
        floating.Show();
        // Collapses the docked slot (floating is now set) and raises PresentationChanged. The
        // window is already shown, so the Show inside is redundant.
        UpdateVisibility();
    }

    /// <summary>Réincorpore le panneau dans le logement d'ancrage et ferme la fenêtre flottante.</summary>
    public void Attach()
    {
        VerifyAccess();
        if (floating is null) return;

        // Clearing the field first makes IsDocked true for the UpdateVisibility call below.
        FloatingPaneWindow current = floating;
        floating = null;
        // Frees the element from the floating presenter before the docked binding takes it back.
        current.FloatingPresenter.Content = null;
        // Unsubscribing before Close keeps OnFloatingClosing from cancelling this close.
        current.Closing -= OnFloatingClosing;
        current.Close();
        if (owner is not null) owner.Closed -= OnOwnerClosed;
        owner = null;

        // Restores the docked presenter's binding to PaneContent, so later changes to PaneContent
        // appear in the docked slot again.
        DockPresenter.SetBinding(ContentPresenter.ContentProperty, new Binding(nameof(PaneContent)) { Source = this });
        // IsOpen is often already true here, so the callback may not fire; UpdateVisibility is
        // therefore called explicitly.
        SetCurrentValue(IsOpenProperty, true);
        UpdateVisibility();
    }

    /// <summary>Libère l'élément quand la fenêtre hôte est détruite avant la fenêtre flottante.</summary>
    public void Release()
    {
        VerifyAccess();
        releasing = true;

        // Same teardown as Attach, but the content is not rebound to the docked slot.
        if (floating is not null)
        {
            floating.FloatingPresenter.Content = null;
            floating.Closing -= OnFloatingClosing;
            floating.Close();
            floating = null;
        }

        if (owner is not null) owner.Closed -= OnOwnerClosed;
        owner = null;
        // floating is already null, so if this changes IsOpen the callback collapses the control
        // and raises PresentationChanged.
        SetCurrentValue(IsOpenProperty, false);
        releasing = false;
    }

    private void OnOwnerClosed(object? sender, EventArgs e) => Release();

    /// <summary>
    /// Hides the pane without re-docking it. A floating window is hidden rather than closed.
    /// </summary>
    private void OnHide(object sender, RoutedEventArgs e) => SetCurrentValue(IsOpenProperty, false);

    private void OnDetach(object sender, RoutedEventArgs e) => Detach();

    /// <summary>
    /// Cancels the close so the window and its content survive. Setting IsOpen to false then hides
    /// the window through UpdateVisibility, and Open shows it again.
    /// </summary>
    private void OnFloatingClosing(object? sender, CancelEventArgs e)
    {
        if (releasing) return;
        e.Cancel = true;
        SetCurrentValue(IsOpenProperty, false);
    }

    /// <summary>
    /// Open and no floating window: the control is visible. Floating: the control is collapsed and
    /// the window is shown or hidden according to IsOpen. Closed and docked: the control is
    /// collapsed.
    /// </summary>
    private void UpdateVisibility()
    {
        SetCurrentValue(VisibilityProperty, IsDocked ? Visibility.Visible : Visibility.Collapsed);
        if (floating is not null)
        {
            if (IsOpen) floating.Show();
            else floating.Hide();
        }
        PresentationChanged?.Invoke(this, EventArgs.Empty);
    }
}
