using CoreToolKit.IO;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using ResProps = Valrolor.Properties.ResWorkspaceTemplateEditor;

namespace Valrolor.UI;

/// <summary>Modèle de fichiers et dossiers sous forme d'arbre ordonné en position.</summary>
public partial class WorkspaceTemplateEditor
{
#region "Clipboard"

    /// <summary>Représente l’implémentation de ]System.Windows.Clipboard] pour le service pressepapier.</summary>
    private sealed class SystemClipboard : IDataGridClipboard
    {
        /// <summary>Obtient le texte courant du presse-papiers système.</summary>
        /// <returns>Le texte disponible dans le presse-papiers, ou ]string.Empty].</returns>
        public string GetText() => Clipboard.GetText();

        /// <summary>Obtient les données du format spécifié contenues dans le presse-papiers.</summary>
        /// <param name="format">Le format des données à récupérer.</param>
        /// <returns>Les données demandées, ou ]null] si le format est absent.</returns>
        public object? GetData(string format) => Clipboard.GetData(format);

        /// <summary>Place l’objet données donné dans le presse-papiers système.</summary>
        /// <param name="data">L’objet de transfert à copier dans le presse-papiers.</param>
        public void SetData(IDataObject data) => Clipboard.SetDataObject(data, copy: true);

    } // SystemClipboard

#endregion

#region "Fields"

    private const string ClipboardFormat = "Valrolor.WorkspaceTemplateBranch";
    /// <summary>
    /// Keep this value equal to the one used in Load.
    /// </summary>
    private WorkspaceTemplateDraft draft = new([], 16777216L);
    /// <summary>
    /// Paths are looked up without regard to case, as is the expanded-folder match in Refresh.
    /// </summary>
    private readonly Dictionary<string, WorkspaceTemplateNode> nodes = new(StringComparer.OrdinalIgnoreCase);
    private bool updating;
    private Point pointer;
    private string? dragPath;
    private string? dragToken;
    private WorkspaceTemplateNode? dropTarget;
    private WorkspaceTemplateEntry[]? copied;
    private string? cutPath, clipboardToken;
    /// <summary>
    /// A cut records the revision at the time of cutting. Any later edit or Load bumps revision,
    /// and the cut can then no longer be pasted.
    /// </summary>
    private long revision, cutRevision;
    private WorkspaceTemplateNode? selected;

    public static readonly DependencyProperty IsReadOnlyProperty;
    public static readonly DependencyProperty RootCaptionProperty;
    public static readonly DependencyProperty SelectionBrushProperty;
    public static readonly DependencyProperty AccentBrushProperty;
    public static readonly DependencyProperty PropertyBackgroundProperty;
    public static readonly DependencyProperty DialogStyleProperty;

#endregion

#region "Properties"

    /// <summary>Obtient la racine du modèle pour liaison XAML et automatisation.</summary>
    [Browsable(false)]
    public ObservableCollection<WorkspaceTemplateNode> Roots { get; } = [];

    /// <summary>Obtient ou définit une valeur indiquant si le modèle est en lecture seule.</summary>
    [Category("Comportement"), Description("Interdit la modification du modèle."), DefaultValue(false)]
    public bool IsReadOnly
    {
        get => (bool)GetValue(IsReadOnlyProperty);
        set => SetValue(IsReadOnlyProperty, value);
    }

    /// <summary>Obtient ou définit le libellé utilisé pour la racine virtuelle du modèle.</summary>
    [Category("Données"), Description("Libellé de la racine virtuelle du modèle."), DefaultValue("")]
    public string RootCaption
    {
        get => (string)GetValue(RootCaptionProperty);
        set => SetValue(RootCaptionProperty, value);
    }

    /// <summary>Obtient ou définit le pinceau utilisé pour la sélection.</summary>
    [Category("Apparence"), Description("Brosse de sélection des dossiers et fichiers.")]
    public Brush SelectionBrush
    {
        get => (Brush)GetValue(SelectionBrushProperty);
        set => SetValue(SelectionBrushProperty, value);
    }

    /// <summary>Obtient ou définit le pinceau utilisé pour l’accent visuel.</summary>
    [Category("Apparence"), Description("Accent des icônes de dossiers.")]
    public Brush AccentBrush
    {
        get => (Brush)GetValue(AccentBrushProperty);
        set => SetValue(AccentBrushProperty, value);
    }

    /// <summary>Obtient ou définit le pinceau utilisé pour l’apparence des propriétés.</summary>
    [Category("Apparence"), Description("Fond du panneau de propriétés.")]
    public Brush PropertyBackground
    {
        get => (Brush)GetValue(PropertyBackgroundProperty);
        set => SetValue(PropertyBackgroundProperty, value);
    }

    /// <summary>Obtient ou définit le style appliqué aux fenêtres de création, de modification et de suppression.</summary>
    [Category("Apparence"), Description("Style des dialogues de création, déplacement et confirmation.")]
    public Style? DialogStyle
    {
        get => (Style?)GetValue(DialogStyleProperty);
        set => SetValue(DialogStyleProperty, value);
    }

    /// <summary>Obtient le chemin interne sélectionné dans le modèle.</summary>
    [Browsable(false)]
    public string SelectedPath => selected?.Path ?? "";

    /// <summary>Obtient ou définit le fournisseur de presse-papiers utilisé par cette instance.</summary>
    [Browsable(false)]
    public IDataGridClipboard ClipboardProvider { get; set; } = new SystemClipboard();

    /// <summary>Obtient le dossier cible d’ajout, de remplacement ou de collage.</summary>
    [Browsable(false)]
    public string DestinationPath => selected is null || selected.IsDirectory ? SelectedPath : WorkspaceTemplateDraft.Parent(SelectedPath);

    /// <summary>Obtient l’erreur du panneau de propriétés affichée.</summary>
    [Browsable(false)]
    public string Error => ErrorText?.Text ?? "";

#endregion

#region "Events and initialization"

    /// <summary>Occurs when Changed is raised.</summary>
    public event EventHandler? Changed, Editing;
    /// <summary>Occurs when the user requests to add or replace a file.</summary>
    public event EventHandler<WorkspaceTemplateFileEventArgs>? FileRequested;

    /// <summary>Positions the required values for WorkspaceTemplateEditor.</summary>
    static WorkspaceTemplateEditor()
    {
        IsReadOnlyProperty = DependencyProperty.Register(nameof(IsReadOnly), typeof(bool), typeof(WorkspaceTemplateEditor), new(false, OnAccessChanged));
        RootCaptionProperty = DependencyProperty.Register(nameof(RootCaption), typeof(string), typeof(WorkspaceTemplateEditor), new("", OnCaptionChanged));
        SelectionBrushProperty = DependencyProperty.Register(nameof(SelectionBrush), typeof(Brush), typeof(WorkspaceTemplateEditor), new(SystemColors.HighlightBrush));
        AccentBrushProperty = DependencyProperty.Register(nameof(AccentBrush), typeof(Brush), typeof(WorkspaceTemplateEditor), new(SystemColors.HighlightBrush));
        PropertyBackgroundProperty = DependencyProperty.Register(nameof(PropertyBackground), typeof(Brush), typeof(WorkspaceTemplateEditor), new(SystemColors.ControlBrush));
        DialogStyleProperty = DependencyProperty.Register(nameof(DialogStyle), typeof(Style), typeof(WorkspaceTemplateEditor));
        BackgroundProperty.OverrideMetadata(typeof(WorkspaceTemplateEditor), new FrameworkPropertyMetadata(SystemColors.WindowBrush));
        ForegroundProperty.OverrideMetadata(typeof(WorkspaceTemplateEditor), new FrameworkPropertyMetadata(SystemColors.WindowTextBrush));
        BorderBrushProperty.OverrideMetadata(typeof(WorkspaceTemplateEditor), new FrameworkPropertyMetadata(SystemColors.ActiveBorderBrush));

    } // WorkspaceTemplateEditor

    /// <summary>Initializes a new instance of the WorkspaceTemplateEditor class.</summary>
    public WorkspaceTemplateEditor()
    {
        InitializeComponent();
        // Refresh uses the named elements, so it must run after InitializeComponent.
        Refresh("");
    }

#endregion

#region "Model"

    /// <summary>Charge les entrées du modèle et réinitialise le presse-papiers interne.</summary>
    /// <param name="entries">Les entrées déjà ordonnées à reconstituer dans le modèle.</param>
    public void Load(IEnumerable<WorkspaceTemplateEntry> entries)
    {
        draft = new(entries, 16777216L);
        // Loading drops the internal clipboard and bumps revision so nothing copied or cut from
        // the previous template can be pasted.
        copied = null; cutPath = null; clipboardToken = null; revision++;
        Refresh("");
    }

    /// <summary>Exporte les entrées courantes du modèle.</summary>
    /// <returns>La liste des fichiers et dossiers dans l'ordre de leurs parents et de leurs positions.</returns>
    public WorkspaceTemplateEntry[] Snapshot() => draft.Snapshot();

    /// <summary>Sélectionne le chemin dans l'arbre et déplie ses dossiers parents.</summary>
    /// <param name="path">Le chemin interne à sélectionner.</param>
    /// <exception cref="System.IO.InvalidDataException">Indique que le chemin n'existe pas dans le modèle.</exception>
    public void SelectPath(string path)
    {
        if(!nodes.TryGetValue(path, out var node))
            throw new System.IO.InvalidDataException("WorkspaceTemplateInvalid");
        // Guards the programmatic IsSelected changes so OnSelected does not run CommitProperties
        // again while the selection is being set.
        updating = true;
        try
        {
            if(selected is not null)
                selected.IsSelected = false;
            // Walks up the ancestors and expands each one, ending with the root "". The node
            // itself is not expanded. Example: "a/b/c" expands "a/b", "a" and "".
            for(var parent = node.Path; parent.Length > 0;)
            {
                parent = WorkspaceTemplateDraft.Parent(parent);
                nodes[parent].IsExpanded = true;
            }
            // selected must be assigned before FillProperties, which dereferences it.
            node.IsSelected = true; selected = node;
            FillProperties();
        }
        finally { updating = false; }
    }

    /// <summary>Ajoute un fichier au modèle et le sélectionne.</summary>
    /// <param name="parent">Le dossier parent du nouveau fichier.</param>
    /// <param name="name">Le nouveau nom d'élément.</param>
    /// <param name="content">Le contenu binaire à copier.</param>
    /// <exception cref="System.InvalidOperationException">Indique que le contrôle est en lecture seule.</exception>
    public void AddFile(string parent, string name, byte[] content) { RequireWritable(); CompleteEdit(draft.AddFile(parent, name, content)); }
    /// <summary>Remplace le contenu d'un fichier et notifie les abonnés.</summary>
    /// <param name="path">Le chemin du fichier à remplacer.</param>
    /// <param name="content">Le contenu binaire à copier.</param>
    /// <exception cref="System.InvalidOperationException">Indique que le contrôle est en lecture seule.</exception>
    public void ReplaceFile(string path, byte[] content) { RequireWritable(); draft.ReplaceFile(path, content); CompleteEdit(path); }
    /// <summary>Ouvre le dialogue d'ajout d'un dossier.</summary>
    public void AddDirectory() { if(Ready && CommitProperties()) ShowEditor("folder"); }
    /// <summary>Notifie le file handler que le fichier cible est prêt.</summary>
    public void AddFile() { if(Ready && CommitProperties()) FileRequested?.Invoke(this, new(DestinationPath, "")); }
    /// <summary>Demande la suppression de l'élément sélectionné.</summary>
    public void RemoveSelected() { if(Ready && SelectedPath.Length > 0 && CommitProperties()) ShowEditor("remove"); }
    /// <summary>Valide et enregistre les propriétés.</summary>
    /// <returns>Valeur vraie si l'opération a réussi ; sinon, valeur fausse.</returns>
    public bool CommitProperties()
    {
        // Nothing is committed while updating, when nothing is selected, or when the root is
        // selected, because the root has no name or parent to change. Returning true lets the
        // caller proceed.
        if(updating || selected is null || selected.Path.Length == 0) return true;
        var parent = ParentField.SelectedValue as string ?? "";
        // Unchanged values succeed without touching the draft, even when the control is read-only.
        if(NameField.Text == selected.Name && parent == WorkspaceTemplateDraft.Parent(selected.Path)) return true;
        // Pending edits on a read-only control return false, which blocks the caller's action.
        if(IsReadOnly) return false;
        try
        {
            var old = selected.Path;
            var path = draft.Relocate(old, parent, NameField.Text);
            // The old path is passed so expanded folders under the relocated item follow it.
            CompleteEdit(path, old);
            return true;
        }
        catch(Exception e) when(IsEditError(e)) { ErrorText.Text = ErrorMessage(e); return false; }
    }

    /// <summary>Indique si le contrôle est actif et modifiable.</summary>
    private bool Ready => IsEnabled && !IsReadOnly;

    /// <summary>Vérifie que le modèle est modifiable.</summary>
    /// <exception cref="System.InvalidOperationException">Indique que le contrôle est en lecture seule.</exception>
    private void RequireWritable() { if(IsReadOnly) throw new InvalidOperationException("WorkspaceReadOnly"); }
    /// <summary>Teste si _IsEditError_ remplit la condition.</summary>
    /// <param name="error">L’exception métier à transformer en message utilisateur.</param>
    /// <returns>Valeur vraie si _IsEditError_ remplit la condition ; sinon, valeur fausse.</returns>
    internal static bool IsEditError(Exception error) => error is ArgumentException or System.IO.InvalidDataException or InvalidOperationException or OverflowException;

    /// <summary>Calcule le message du modèle en fonction du contexte courant.</summary>
    /// <param name="error">L’exception métier à transformer en message utilisateur.</param>
    /// <returns>Le résultat calculé pour ErrorMessage.</returns>
    internal static string ErrorMessage(Exception error) => error.Message switch
    {
        "WorkspacePathCollision" => ResProps.Collision,
        "WorkspaceReadOnly" => ResProps.ReadOnly,
        "StoragePathInvalid" => ResProps.InvalidName,
        _ => ResProps.InvalidTemplate,
    };

    /// <summary>Reconstruit l'arbre à partir du modèle en conservant les dossiers dépliés.</summary>
    /// <param name="path">Le chemin à sélectionner après l'actualisation.</param>
    /// <param name="previousPath">L'ancien chemin de l'élément déplacé, le cas échéant.</param>
    private void Refresh(string path, string? previousPath = null)
    {
        // Expanded paths are captured before the nodes are cleared, because the tree is rebuilt
        // from scratch.
        var expanded = nodes.Values.Where(n => n.IsExpanded).Select(n => n.Path).ToArray();
        if(previousPath is not null)
            expanded = expanded.Select(p => WorkspaceTemplateDraft.IsWithin(p, previousPath) ? path + p[previousPath.Length..] : p).ToArray();
        updating = true;
        try
        {
            nodes.Clear(); Roots.Clear();
            var root = new WorkspaceTemplateNode { Path = "", Name = string.IsNullOrWhiteSpace(RootCaption) ? ResProps.Root : RootCaption, IsDirectory = true, IsExpanded = true };
            nodes.Add("", root); Roots.Add(root);
            // Each node is attached through nodes[Parent(path)], so the snapshot must list a
            // parent before its children. A missing parent throws KeyNotFoundException, and a path
            // repeated in another case throws from Add. An entry with null Content is a folder.
            foreach(var e in draft.Snapshot())
            {
                var node = new WorkspaceTemplateNode { Path = e.RelativePath, Name = e.RelativePath.Split('/')[^1], IsDirectory = e.Content is null, Length = e.Content?.Length ?? 0, IsExpanded = expanded.Contains(e.RelativePath, StringComparer.OrdinalIgnoreCase) };
                nodes.Add(node.Path, node); nodes[WorkspaceTemplateDraft.Parent(node.Path)].Children.Add(node);
            }
            // selected is cleared first so SelectPath does not touch a node from the discarded
            // tree. If the requested path no longer exists, for example after a removal, the root
            // is selected.
            selected = null; SelectPath(nodes.ContainsKey(path) ? path : "");
            ErrorText.Text = "";
        }
        finally { updating = false; }
    }

    /// <summary>Remplit le panneau de propriétés avec l'élément sélectionné.</summary>
    private void FillProperties()
    {
        NameField.Text = selected!.Name;
        // The item and its descendants are left out of the parent choices so it cannot be moved
        // into itself. The list is matched on Path via SelectedValuePath.
        ParentField.ItemsSource = Parents(SelectedPath);
        ParentField.SelectedValue = WorkspaceTemplateDraft.Parent(SelectedPath);
        PathText.Text = selected.Path.Length == 0 ? ResProps.Root : selected.DisplayPath;
        KindText.Text = selected.IsDirectory ? ResProps.Directory : ResProps.File;
        FileProperties.Visibility = selected.IsDirectory ? Visibility.Collapsed : Visibility.Visible;
        FileText.Text = string.Format(System.Globalization.CultureInfo.CurrentCulture, ResProps.FileSize, selected.Length);
        UpdateAccess();
    }

    /// <summary>Retourne les dossiers parents disponibles, hors de exclude et de ses descendants.</summary>
    /// <param name="exclude">Le chemin interne du fichier ou dossier à ignorer dans la recherche.</param>
    /// <returns>Le tableau des dossiers parents disponibles.</returns>
    private WorkspaceTemplateNode[] Parents(string exclude) => nodes.Values.Where(n => n.IsDirectory && (exclude.Length == 0 || !WorkspaceTemplateDraft.IsWithin(n.Path, exclude))).ToArray();

    /// <summary>Met à jour l'état d'activation des champs et des boutons.</summary>
    private void UpdateAccess()
    {
        // Returns early when the named elements do not exist yet.
        if(NameField is null) return;
        var hasSelection = selected is not null && SelectedPath.Length > 0;
        NameField.IsEnabled = hasSelection; ParentField.IsEnabled = Ready && hasSelection;
        ApplyButton.IsEnabled = Ready && hasSelection;
        ReplaceButton.IsEnabled = Ready && hasSelection;
        // The root's siblings are Roots, which holds only the root, so both reorder buttons stay
        // off.
        var siblings = hasSelection ? nodes[WorkspaceTemplateDraft.Parent(SelectedPath)].Children : Roots;
        var index = selected is null ? -1 : siblings.IndexOf(selected);
        UpButton.IsEnabled = Ready && hasSelection && index > 0;
        DownButton.IsEnabled = Ready && hasSelection && index >= 0 && index < siblings.Count - 1;
    }

    /// <summary>Termine une modification : actualise l'arbre et notifie les abonnés.</summary>
    /// <param name="path">Le chemin à sélectionner après la modification.</param>
    /// <param name="previousPath">L'ancien chemin de l'élément déplacé, le cas échéant.</param>
    private void CompleteEdit(string path, string? previousPath = null) { revision++; Refresh(path, previousPath); Changed?.Invoke(this, EventArgs.Empty); }
    /// <summary>Ouvre l'interface de modification du fichier sélectionné.</summary>
    /// <param name="action">Le libellé indiquant la demande en cours.</param>
    private void ShowEditor(string action)
    {
        var old = SelectedPath; var node = selected!;
        var adding = action == "folder"; var removing = action == "remove";
        // When adding, every folder can be the parent. Otherwise the item and its own subtree are
        // excluded.
        var parents = Parents(adding ? "" : old);
        var destination = adding ? DestinationPath : WorkspaceTemplateDraft.Parent(old);
        var impact = removing ? draft.Capture(old).Length : 0;
        var caption = adding ? ResProps.AddDirectory : removing ? ResProps.Remove : action == "move" ? ResProps.Move : ResProps.Rename;
        // The first flag is true for add and rename, the second for add and move. Rename keeps the
        // parent, and move keeps the name.
        var dialog = new WorkspaceTemplateDialog(caption, caption, adding ? ResProps.NewDirectory : node.Name, destination, parents, removing ? string.Format(System.Globalization.CultureInfo.CurrentCulture, ResProps.RemovePrompt, node.Name, impact) : "", action != "move" && !removing, adding || action == "move", (name, dest) =>
        {
            // The read-only state is checked again when the dialog confirms, because it may have
            // changed while the dialog was open.
            RequireWritable();
            // After a removal the removed item's parent is selected.
            if(removing) { draft.Remove(old); CompleteEdit(WorkspaceTemplateDraft.Parent(old)); return; }
            if(adding) { CompleteEdit(draft.AddDirectory(dest, name)); return; }
            CompleteEdit(draft.Relocate(old, action == "move" ? dest : WorkspaceTemplateDraft.Parent(old), action == "move" ? node.Name : name), old);
        })
        { Owner = Window.GetWindow(this) };
        if(DialogStyle is not null)
            dialog.Style = DialogStyle;
        dialog.ShowDialog();
    }

    /// <summary>Copie ou coupe l'élément sélectionné vers le presse-papiers.</summary>
    /// <param name="cut">Une valeur indiquant si l'opération retire la source.</param>
    private void Copy(bool cut)
    {
        // The root cannot be copied. Copy is allowed on a read-only control, but cut requires
        // Ready.
        if(SelectedPath.Length == 0 || cut && !Ready || !CommitProperties()) return;
        copied = draft.Capture(SelectedPath);
        cutPath = cut ? SelectedPath : null; cutRevision = revision;
        // A fresh token is created for each copy so a clipboard that is stale or set by another
        // editor instance is not mistaken for this one.
        clipboardToken = Guid.NewGuid().ToString("N");
        var data = new DataObject();
        data.SetData(ClipboardFormat, clipboardToken);
        data.SetText(string.Join(Environment.NewLine, copied.Select(e => e.RelativePath)));
        ClipboardProvider.SetData(data);
    }

    /// <summary>Indique si le presse-papiers contient toujours la dernière copie de ce contrôle.</summary>
    /// <returns>Valeur vraie si un collage est possible ; sinon, valeur fausse.</returns>
    private bool HasClipboard() => copied is not null && clipboardToken is not null && ClipboardProvider.GetData(ClipboardFormat) as string == clipboardToken && ClipboardProvider.GetText() == string.Join(Environment.NewLine, copied.Select(e => e.RelativePath));
    /// <summary>Colle les éléments copiés ou coupés dans le dossier cible.</summary>
    /// <exception cref="System.InvalidOperationException">Indique que la source coupée ou copiée est obsolète.</exception>
    private void Paste()
    {
        if(!Ready || !HasClipboard() || !CommitProperties()) return;
        if(cutPath is not null)
        {
            // The cut source may have been renamed, moved or removed since it was cut, so the
            // paste is refused and shown as InvalidTemplate.
            if(cutRevision != revision) throw new InvalidOperationException("WorkspaceTemplateInvalid");
            var source = cutPath;
            // A cut keeps its last path segment as its name and moves into the destination folder.
            var path = draft.Relocate(source, DestinationPath, source.Split('/')[^1]);
            // Clearing copied makes HasClipboard false, so a cut can be pasted only once. A copy
            // can be pasted repeatedly.
            cutPath = null; copied = null;
            CompleteEdit(path, source); return;
        }
        CompleteEdit(draft.Paste(copied!, DestinationPath));
    }
    /// <summary>Dispatche le _action_ demandé par le bouton ou le menu.</summary>
    /// <param name="action">Le libellé indiquant la demande en cours.</param>
    private void Dispatch(string action)
    {
        try
        {
        // Copy is handled before the Ready check so it still works on a read-only or disabled
        // control.
        if(action == "copy") { Copy(false); return; }
            if(!Ready) return;
            switch(action)
            {
                case "cut": Copy(true); break;
                case "paste": Paste(); break;
                case "folder": AddDirectory(); break;
                case "file": AddFile(); break;
                // Only a file can be replaced. The handler receives the file's folder and its
                // path.
                case "replace" when selected is { IsDirectory: false } && CommitProperties(): FileRequested?.Invoke(this, new(WorkspaceTemplateDraft.Parent(SelectedPath), SelectedPath)); break;
                case "remove": RemoveSelected(); break;
                case "move" or "rename" when SelectedPath.Length > 0 && CommitProperties(): ShowEditor(action); break;
                // Moves the item one place among its siblings, then reselects the same path.
                case "up" or "down" when SelectedPath.Length > 0 && CommitProperties(): { var p = SelectedPath; draft.Reorder(p, action == "up" ? -1 : 1); CompleteEdit(p); break; }
            }
        }
        catch(Exception e) when(IsEditError(e) || e is ExternalException) { ErrorText.Text = ErrorMessage(e); }
    }
#pragma warning disable CA1822
    private void OnAction(object sender, RoutedEventArgs e) => Dispatch((sender as FrameworkElement)?.Tag as string ?? "");
#pragma warning restore CA1822
    private void OnMenuAction(object sender, RoutedEventArgs e) => Dispatch((sender as MenuItem)?.Tag as string ?? "");
    private void OnApply(object sender, RoutedEventArgs e) { if(Ready) CommitProperties(); }
    private void OnPropertyEditing(object sender, RoutedEventArgs e)
    { if(!updating && Ready && (((sender as UIElement)?.IsKeyboardFocusWithin ?? false) || ParentField.IsDropDownOpen)) Editing?.Invoke(this, EventArgs.Empty); }

    private void OnSelected(object sender, RoutedPropertyChangedEventArgs<object> e)
    {
        if(updating || e.NewValue is not WorkspaceTemplateNode node) return;
        var target = node.Path; var old = SelectedPath;
        // Pending name or parent edits are committed before the selection moves. If the commit
        // fails, the previous item is reselected so the error stays next to the edit that caused
        // it.
        if(!CommitProperties())
        {
            if(selected is not null)
                SelectPath(selected.Path);
            return;
        }
        // A successful commit may have renamed or moved the previously selected item, which
        // rebuilds the tree. If the clicked node was under the old path, its path is rebased.
        // Example: "a" renamed to "b" and "a/x" clicked gives "b/x".
        if(old.Length > 0 && old != SelectedPath && WorkspaceTemplateDraft.IsWithin(target, old))
            target = SelectedPath + target[old.Length..];
        SelectPath(target);
    }

    /// <summary>Retourne l'élément d'arbre qui contient la source donnée.</summary>
    /// <param name="source">Le contrôle ou source visée par l’événement.</param>
    /// <returns>L'élément d'arbre trouvé, ou null.</returns>
    private static TreeViewItem? FindItem(DependencyObject? source)
    {
        // Climbs the visual tree, using the logical parent for elements that are not Visual, such
        // as text content. Returns null when the source is outside every item.
        while(source is not null and not TreeViewItem)
            source = source is Visual ? VisualTreeHelper.GetParent(source) : LogicalTreeHelper.GetParent(source);
        return source as TreeViewItem;
    }
    /// <summary>Sélectionne l'élément concerné par le contrôle.</summary>
    private void OnRightClick(object sender, MouseButtonEventArgs e)
    { if(FindItem(e.OriginalSource as DependencyObject) is { } item) { item.IsSelected = true; item.Focus(); e.Handled = true; } }

    private void OnContextMenuOpening(object sender, ContextMenuEventArgs e)
    {
        try
        {
        foreach(var item in Tree.ContextMenu.Items.OfType<MenuItem>())
    {
        var action = item.Tag as string;
        // Copy needs only a non-root selection. The other actions also need Ready.
        item.IsEnabled = action == "copy" ? SelectedPath.Length > 0 : Ready;
            if(action is "remove" or "rename" or "move" or "cut")
            item.IsEnabled &= SelectedPath.Length > 0;
        if(action == "up")
        item.IsEnabled = UpButton.IsEnabled;
        if(action == "down")
        item.IsEnabled = DownButton.IsEnabled;
        if(action == "paste")
        item.IsEnabled &= HasClipboard();
            }
        }
        catch(ExternalException) { e.Handled = true; }
    }

    /// <summary>Enregistre la position du pointeur de la souris ou de l'élément sélectionné.</summary>
    private void OnPointerDown(object sender, MouseButtonEventArgs e)
    { pointer = e.GetPosition(Tree); dragPath = (FindItem(e.OriginalSource as DependencyObject)?.DataContext as WorkspaceTemplateNode)?.Path; }

    /// <summary>Démarre le glisser-déposer de l'élément sélectionné.</summary>
    private void OnPointerMove(object sender, MouseEventArgs e)
    {
        if(!Ready || e.LeftButton != MouseButtonState.Pressed || string.IsNullOrEmpty(dragPath)) return;
        var position = e.GetPosition(Tree);
        if(Math.Abs(position.X - pointer.X) < SystemParameters.MinimumHorizontalDragDistance && Math.Abs(position.Y - pointer.Y) < SystemParameters.MinimumVerticalDragDistance) return;
        if(!CommitProperties()) return;
        // The left press has already selected the item and the commit may have renamed it, so the
        // current selected path is dragged. The root gives "" and is refused in OnDragOver.
        dragPath = SelectedPath; dragToken = Guid.NewGuid().ToString("N");
        // The per-drag token makes drops carrying data from another drag or another instance
        // refuse the move.
        var data = new DataObject("Valrolor.WorkspaceTemplateDrag", dragToken);
        // DoDragDrop blocks until the drop ends, so the finally block always clears the drag state
        // and the highlight.
        try { DragDrop.DoDragDrop(Tree, data, DragDropEffects.Move); }
        finally { dragPath = null; dragToken = null; SetDropTarget(null); }
    }

    /// <summary>Retourne le dossier parent associé à l'élément déposé.</summary>
    /// <param name="e">Les données de l’opération glisser-déposer en cours.</param>
    /// <returns>Une chaîne contenant DropParent.</returns>
    private string DropParent(DragEventArgs e)
    {
        var node = FindItem(e.OriginalSource as DependencyObject)?.DataContext as WorkspaceTemplateNode;
        // Dropping on a file targets its folder. Dropping outside any item targets the root.
        return node is null ? "" : node.IsDirectory ? node.Path : WorkspaceTemplateDraft.Parent(node.Path);
    }
    /// <summary>Répond à l'opération glisser-déposer dragover.</summary>
    /// <param name="sender"><inheritdoc cref="OnSelected" path="/param[@name='sender']"/></param>
    /// <param name="e">Les données de l’opération glisser-déposer en cours.</param>
    private void OnDragOver(object sender, DragEventArgs e)
    {
        var parent = DropParent(e);
        // A move is allowed only for this control's current drag and only when the target is
        // neither the dragged item nor one of its descendants.
        e.Effects = Ready && dragToken is not null && e.Data.GetData("Valrolor.WorkspaceTemplateDrag") as string == dragToken && !string.IsNullOrEmpty(dragPath)
            && !WorkspaceTemplateDraft.IsWithin(parent, dragPath!) ? DragDropEffects.Move : DragDropEffects.None;
        SetDropTarget(e.Effects == DragDropEffects.Move ? nodes[parent] : null); e.Handled = true;
    }
    /// <summary>Répond à l'opération glisser-déposer drop.</summary>
    /// <param name="sender"><inheritdoc cref="OnSelected" path="/param[@name='sender']"/></param>
    /// <param name="e">Les données de l’opération glisser-déposer en cours.</param>
    private void OnDrop(object sender, DragEventArgs e)
    {
        // The rules are rechecked on drop, because a drop can arrive without a matching DragOver.
        OnDragOver(sender, e); if(e.Effects != DragDropEffects.Move) return;
        try { var source = dragPath!; CompleteEdit(draft.Relocate(source, DropParent(e), source.Split('/')[^1]), source); }
        catch(Exception ex) when(IsEditError(ex)) { ErrorText.Text = ErrorMessage(ex); }
        SetDropTarget(null); e.Handled = true;
    }

    /// <summary>Modifie le point de dépôt du composant.</summary>
    /// <param name="node">Le fichier ou dossier de destination.</param>
    private void SetDropTarget(WorkspaceTemplateNode? node)
    {
        if(ReferenceEquals(dropTarget, node)) return;
        if(dropTarget is not null) dropTarget.IsDropTarget = false;
        dropTarget = node; if(dropTarget is not null) dropTarget.IsDropTarget = true;
    }
#pragma warning disable CA1822
    private void OnDragLeave(object sender, DragEventArgs e) => SetDropTarget(null);
#pragma warning restore CA1822

    /// <summary>Gère les raccourcis clavier de l'explorateur.</summary>
    private void OnKeyDown(object sender, KeyEventArgs e)
    {
        // Shortcuts run only when the key comes from inside a tree item, so Delete, F2 or Ctrl+C
        // typed in the name box edit the text and do not act on the tree.
        if(e.OriginalSource is not DependencyObject origin || FindItem(origin) is null) return;
        var action = e.Key == Key.F2 ? "rename" : e.Key == Key.Delete ? "remove" : null;
        if(Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
            action = e.Key == Key.C ? "copy" : e.Key == Key.X ? "cut" : e.Key == Key.V ? "paste" : action;
        if(Keyboard.Modifiers.HasFlag(ModifierKeys.Alt))
            action = (e.Key == Key.System ? e.SystemKey : e.Key) switch { Key.Up => "up", Key.Down => "down", _ => action };
        if(action is not null) { Dispatch(action); e.Handled = true; }
    }

    /// <summary>Gère le _changement de champ_ associé.</summary>
    /// <param name="sender"><inheritdoc cref="OnSelected" path="/param[@name='sender']"/></param>
    private void OnEnabledChanged(object sender, DependencyPropertyChangedEventArgs e) => UpdateAccess();

    /// <summary>Gère le _changement_ d'accès_ associé.</summary>
    private static void OnAccessChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e) => ((WorkspaceTemplateEditor)sender).UpdateAccess();

    /// <summary>Gère le _changement_de_titre_ associé.</summary>
    private static void OnCaptionChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
    {
        var editor = (WorkspaceTemplateEditor)sender;
        // Returns when no tree exists yet to rename.
        if(!editor.nodes.TryGetValue("", out var root)) return;
        root.Name = string.IsNullOrWhiteSpace(editor.RootCaption) ? ResProps.Root : editor.RootCaption;
        // The panel is refilled under updating so setting the name field raises no Editing.
        if(ReferenceEquals(editor.selected, root)) { editor.updating = true; try { editor.FillProperties(); } finally { editor.updating = false; } }
    }
#endregion
} // WorkspaceTemplateEditor
