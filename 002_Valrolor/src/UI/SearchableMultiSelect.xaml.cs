/*
 * Implements a drop-down multi-select control. Each object from ItemsSource is read through the
 * configured member paths into a private Choice row holding a value, a label, a group and a
 * selected flag, and the rows are shown as check boxes in a popup with a filtered, optionally
 * grouped view. Ticking a box rebuilds SelectedValues as a typed array and raises
 * SelectionChanged. An outside change to SelectedValues flows back through SyncSelection, and the
 * shared updating flag stops those two paths from feeding each other. Source collection changes
 * are observed only while the control is loaded and trigger a full reload. The popup can be
 * resized by mouse or keyboard, with sizes clamped to the screen holding the open button.
 */
using System;
using System.Collections;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;

namespace Valrolor.UI {
    /// <summary>Sélection multiple avec recherche et regroupement facultatif.</summary>
    public partial class SearchableMultiSelect : UserControl {
        /// <summary>
        /// The collection currently subscribed to, kept so the handler is detached from that same
        /// instance after ItemsSource changes or the control unloads.
        /// </summary>
        private INotifyCollectionChanged? observedItems;
        /// <summary>
        /// Rows rebuilt from ItemsSource on every reload. The check box list and its default
        /// collection view, which carries the search filter and grouping, sit on this instance, so
        /// it is cleared and refilled, never replaced.
        /// </summary>
        private readonly ObservableCollection<Choice> choices = [];
        /// <summary>
        /// Texts shown in the summary, rebuilt from choices by RefreshSummary.
        /// </summary>
        private readonly ObservableCollection<string> selectedLabels = [];
        /// <summary>
        /// Drag start point in thumb coordinates, its screen position in device pixels, and the
        /// frame size at that moment; every drag delta is measured against these three.
        /// </summary>
        private Point resizeOrigin;
        private Point resizeScreenOrigin;
        private Size resizeStartSize;
        /// <summary>
        /// True while the control itself changes selection state, so check box events and the
        /// SelectedValues callback caused by that change are ignored instead of starting another
        /// round.
        /// </summary>
        private bool updating;

        public event EventHandler? SelectionChanged;
        /// <summary>
        /// Raised just before the popup opens from the button toggle, never when it closes.
        /// </summary>
        public event EventHandler? Opening;

        [Category("Données"), Description("Objets proposés dans la liste de sélection multiple.")]
        public System.Collections.IEnumerable? ItemsSource {
            get => (System.Collections.IEnumerable?)GetValue(ItemsSourceProperty);
            set => SetValue(ItemsSourceProperty, value);
        }

        [Category("Données"), Description("Identifiants sélectionnés, publiés sous forme de tableau typé.")]
        public IList? SelectedValues {
            get => (IList?)GetValue(SelectedValuesProperty);
            set => SetValue(SelectedValuesProperty, value);
        }

        [Category("Données"), Description("Propriété contenant le libellé d'un choix."), DefaultValue("")]
        public string DisplayMemberPath {
            get => (string)GetValue(DisplayMemberPathProperty);
            set => SetValue(DisplayMemberPathProperty, value);
        }

        [Category("Données"), Description("Propriété contenant l'identifiant d'un choix."), DefaultValue("")]
        public string SelectedValuePath {
            get => (string)GetValue(SelectedValuePathProperty);
            set => SetValue(SelectedValuePathProperty, value);
        }

        [Category("Données"), Description("Propriété contenant la rubrique de chaque choix. Vide désactive le regroupement."), DefaultValue("")]
        public string GroupMemberPath {
            get => (string)GetValue(GroupMemberPathProperty);
            set => SetValue(GroupMemberPathProperty, value);
        }

        [Category("Apparence"), Description("Titre de la liste déroulante."), DefaultValue("")]
        public string Title {
            get => (string)GetValue(TitleProperty);
            set => SetValue(TitleProperty, value);
        }

        [Category("Apparence"), Description("Libellé du bouton de sélection."), DefaultValue("")]
        public string ButtonText {
            get => (string)GetValue(ButtonTextProperty);
            set => SetValue(ButtonTextProperty, value);
        }

        [Category("Apparence"), Description("Texte indicatif de la recherche."), DefaultValue("")]
        public string SearchPlaceholder {
            get => (string)GetValue(SearchPlaceholderProperty);
            set => SetValue(SearchPlaceholderProperty, value);
        }

        [Category("Apparence"), Description("Nom accessible du bouton de fermeture."), DefaultValue("")]
        public string CloseLabel {
            get => (string)GetValue(CloseLabelProperty);
            set => SetValue(CloseLabelProperty, value);
        }

        [Category("Apparence"), Description("Fond des libellés sélectionnés.")]
        public Brush SelectionBrush {
            get => (Brush)GetValue(SelectionBrushProperty);
            set => SetValue(SelectionBrushProperty, value);
        }

        [Category("Apparence"), Description("Largeur de la liste déroulante."), DefaultValue(330.0)]
        public double DropDownWidth {
            get => (double)GetValue(DropDownWidthProperty);
            set => SetValue(DropDownWidthProperty, value);
        }

        [Category("Apparence"), Description("Hauteur maximale de la liste des choix."), DefaultValue(220.0)]
        public double MaxListHeight {
            get => (double)GetValue(MaxListHeightProperty);
            set => SetValue(MaxListHeightProperty, value);
        }

        [Category("Comportement"), Description("Autorise le redimensionnement de la liste ouverte."), DefaultValue(false)]
        public bool CanResizeDropDown {
            get => (bool)GetValue(CanResizeDropDownProperty);
            set => SetValue(CanResizeDropDownProperty, value);
        }

        [Category("Apparence"), Description("Libellé des poignées de redimensionnement de la liste."), DefaultValue("")]
        public string ResizeLabel {
            get => (string)GetValue(ResizeLabelProperty);
            set => SetValue(ResizeLabelProperty, value);
        }

        public static readonly DependencyProperty ItemsSourceProperty = DependencyProperty.Register(
            nameof(ItemsSource), typeof(System.Collections.IEnumerable), typeof(SearchableMultiSelect), new PropertyMetadata(null, OnItemsSourceChanged));
        /// <summary>
        /// Two-way by default, so a binding receives the array written by OnChoiceChanged without
        /// declaring Mode=TwoWay.
        /// </summary>
        public static readonly DependencyProperty SelectedValuesProperty = DependencyProperty.Register(
            nameof(SelectedValues), typeof(System.Collections.IList), typeof(SearchableMultiSelect),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnSelectedValuesChanged));
        /// <summary>
        /// A change to any of the three paths rebuilds all choices, since values, labels and groups
        /// are read only at reload time.
        /// </summary>
        public static readonly DependencyProperty DisplayMemberPathProperty = DependencyProperty.Register(
            nameof(DisplayMemberPath), typeof(string), typeof(SearchableMultiSelect), new PropertyMetadata("", OnChoicePresentationChanged));
        public static readonly DependencyProperty SelectedValuePathProperty = DependencyProperty.Register(
            nameof(SelectedValuePath), typeof(string), typeof(SearchableMultiSelect), new PropertyMetadata("", OnChoicePresentationChanged));
        public static readonly DependencyProperty GroupMemberPathProperty = DependencyProperty.Register(
            nameof(GroupMemberPath), typeof(string), typeof(SearchableMultiSelect), new PropertyMetadata("", OnChoicePresentationChanged));
        public static readonly DependencyProperty TitleProperty = DependencyProperty.Register(
            nameof(Title), typeof(string), typeof(SearchableMultiSelect), new PropertyMetadata(""));
        public static readonly DependencyProperty ButtonTextProperty = DependencyProperty.Register(
            nameof(ButtonText), typeof(string), typeof(SearchableMultiSelect), new PropertyMetadata(""));
        public static readonly DependencyProperty SearchPlaceholderProperty = DependencyProperty.Register(
            nameof(SearchPlaceholder), typeof(string), typeof(SearchableMultiSelect), new PropertyMetadata(""));
        public static readonly DependencyProperty CloseLabelProperty = DependencyProperty.Register(
            nameof(CloseLabel), typeof(string), typeof(SearchableMultiSelect), new PropertyMetadata(""));
        public static readonly DependencyProperty SelectionBrushProperty = DependencyProperty.Register(
            nameof(SelectionBrush), typeof(Brush), typeof(SearchableMultiSelect), new PropertyMetadata(Brushes.Gainsboro));
        /// <summary>
        /// Validated by IsPositiveSize, so assigning zero, a negative, NaN or infinity throws
        /// ArgumentException instead of reaching layout.
        /// </summary>
        public static readonly DependencyProperty DropDownWidthProperty = DependencyProperty.Register(
            nameof(DropDownWidth), typeof(double), typeof(SearchableMultiSelect), new PropertyMetadata(330.0), IsPositiveSize);
        public static readonly DependencyProperty MaxListHeightProperty = DependencyProperty.Register(
            nameof(MaxListHeight), typeof(double), typeof(SearchableMultiSelect), new PropertyMetadata(220.0), IsPositiveSize);
        public static readonly DependencyProperty CanResizeDropDownProperty = DependencyProperty.Register(
            nameof(CanResizeDropDown), typeof(bool), typeof(SearchableMultiSelect), new PropertyMetadata(false, OnCanResizeDropDownChanged));
        public static readonly DependencyProperty ResizeLabelProperty = DependencyProperty.Register(
            nameof(ResizeLabel), typeof(string), typeof(SearchableMultiSelect), new PropertyMetadata(""));

        public SearchableMultiSelect() {
            InitializeComponent();
            ChoicesList.ItemsSource = choices;
            SelectedLabelsList.ItemsSource = selectedLabels;
            // The filter is attached once to the default view of choices; clearing and refilling
            // the collection keeps it, and OnSearchChanged only refreshes the view.
            CollectionViewSource.GetDefaultView(choices).Filter = FilterChoice;
            // Source subscriptions follow the loaded state, so once unloaded, an item source that
            // outlives the control no longer holds a handler pointing to it.
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
            IsEnabledChanged += OnIsEnabledChanged;
            RefreshSummary();
        }

        /// <summary>
        /// Accepts only finite doubles above zero: 330 passes, while 0, -5, NaN and
        /// PositiveInfinity fail.
        /// </summary>
        private static bool IsPositiveSize(object? value) => value is double size && !double.IsNaN(size) && !double.IsInfinity(size) && size > 0;

        private static void OnCanResizeDropDownChanged(DependencyObject owner, DependencyPropertyChangedEventArgs args) {
            var select = (SearchableMultiSelect)owner;
            // Only switching resizing off needs work; turning it on, or a change before the
            // template parts exist, leaves the frame as it is.
            if ((bool)args.NewValue || select.DropDownFrame is null) {
                return;
            }

            // Revient à la largeur liée et rend la hauteur à la mise en page.
            select.DropDownFrame.GetBindingExpression(WidthProperty)?.UpdateTarget();
            // Clearing drops the local Height set by ResizeDropDown, so the frame sizes to its
            // content again.
            select.DropDownFrame.ClearValue(HeightProperty);
        }

        private static void OnItemsSourceChanged(DependencyObject owner, DependencyPropertyChangedEventArgs args) {
            var select = (SearchableMultiSelect)owner;
            // The old collection is detached before the new one is attached; ObserveItems does
            // nothing until loaded, in which case OnLoaded subscribes later.
            select.UnobserveItems();
            select.ObserveItems();
            select.ReloadChoices();
        }

        private static void OnSelectedValuesChanged(DependencyObject owner, DependencyPropertyChangedEventArgs args) =>
            ((SearchableMultiSelect)owner).SyncSelection();

        private static void OnChoicePresentationChanged(DependencyObject owner, DependencyPropertyChangedEventArgs args) =>
            ((SearchableMultiSelect)owner).ReloadChoices();

        private void OnLoaded(object? sender, RoutedEventArgs args) {
            ObserveItems();
            ReloadChoices();
        }

        private void OnUnloaded(object? sender, RoutedEventArgs args) {
            // Closing here means a reloaded control starts closed; the unsubscribe pairs with the
            // subscription made in OnLoaded.
            ChoicePopup.IsOpen = false;
            UnobserveItems();
        }

        private void OnIsEnabledChanged(object? sender, DependencyPropertyChangedEventArgs args) {
            if (!IsEnabled) {
                ChoicePopup.IsOpen = false;
            }
        }

        private void ObserveItems() {
            // Skips when not loaded, when the source cannot report changes (a plain array is then
            // read again only when the control reloads), or when that instance is already
            // observed, which keeps one subscription per collection.
            if (!IsLoaded || ItemsSource is not INotifyCollectionChanged observable || ReferenceEquals(observedItems, observable)) {
                return;
            }
            observedItems = observable;
            observedItems.CollectionChanged += OnItemsChanged;
        }

        private void UnobserveItems() {
            if (observedItems is null) {
                return;
            }
            observedItems.CollectionChanged -= OnItemsChanged;
            observedItems = null;
        }

        private void OnItemsChanged(object? sender, NotifyCollectionChangedEventArgs args) {
            // Changes raised from another thread are queued to the UI thread at DataBind priority,
            // since choices and its view belong to the dispatcher thread.
            if (Dispatcher.CheckAccess()) {
                ReloadChoices();
            } else {
                Dispatcher.BeginInvoke(DispatcherPriority.DataBind, new Action(ReloadChoices));
            }
        }

        private void ReloadChoices() {
            if (ChoicesList is null) {
                return;
            }
            // The selection is captured before choices are cleared; it comes from SelectedValues
            // rather than the old rows and is reapplied by value to the new rows.
            var selected = (SelectedValues?.Cast<object?>().ToArray() ?? []);
            updating = true;
            var view = CollectionViewSource.GetDefaultView(choices);
            choices.Clear();
            // Grouping uses Choice.Group rather than the source member, so any source type groups
            // the same way once its group text is read.
            view.GroupDescriptions.Clear();
            if (!string.IsNullOrWhiteSpace(GroupMemberPath)) {
                view.GroupDescriptions.Add(new PropertyGroupDescription(nameof(Choice.Group)));
            }

            if (ItemsSource is not null) {
                foreach (var item in ItemsSource) {
                    // Null items and items whose value reads as null are left out; with an unknown
                    // SelectedValuePath every item yields null and the list stays empty.
                    if (item is null) {
                        continue;
                    }
                    var value = ReadMember(item, SelectedValuePath);
                    if (value is null) {
                        continue;
                    }
                    // Labels and groups are formatted with the current culture, and a missing
                    // member gives an empty text rather than null.
                    var label = Convert.ToString(ReadMember(item, DisplayMemberPath), CultureInfo.CurrentCulture) ?? "";
                    var group = string.IsNullOrWhiteSpace(GroupMemberPath)
                        ? ""
                        : Convert.ToString(ReadMember(item, GroupMemberPath), CultureInfo.CurrentCulture) ?? "";
                    // Matching uses object.Equals on the stored values: a boxed int 3 matches int
                    // 3, but a long 3 does not, so selected ids must have the same type as the
                    // value member.
                    choices.Add(new Choice(value, label, group, selected.Any(id => Equals(id, value))));
                }
            }
            updating = false;
            RefreshSummary();
        }

        /// <summary>
        /// A blank path means the item itself is the member, as for a list of strings. Lookup goes
        /// through TypeDescriptor with case-sensitive names, and an absent property gives null.
        /// </summary>
        private static object? ReadMember(object item, string path) {
            if (string.IsNullOrWhiteSpace(path)) {
                return item;
            }
            return TypeDescriptor.GetProperties(item).Find(path, false)?.GetValue(item);
        }

        private void SyncSelection() {
            // Returns while updating, so the SetCurrentValue in OnChoiceChanged does not rerun
            // over the rows it just produced.
            if (updating || ChoicesList is null) {
                return;
            }
            var selected = (SelectedValues?.Cast<object?>().ToArray() ?? []);
            updating = true;
            foreach (var choice in choices) {
                // Any check box events this assignment causes reach OnChoiceChanged while updating
                // is true and are ignored there.
                choice.IsSelected = selected.Any(id => Equals(id, choice.Value));
            }
            updating = false;
            RefreshSummary();
        }

        private void RefreshSummary() {
            if (SelectionCountText is null) {
                return;
            }
            selectedLabels.Clear();
            foreach (var choice in choices.Where(choice => choice.IsSelected)) {
                // With grouping the summary text carries the group first: group Nord and label
                // Lille give Nord · Lille.
                selectedLabels.Add(choice.Group.Length == 0 ? choice.Label : choice.Group + " · " + choice.Label);
            }
            // The count is the number of selected rows, including rows hidden by the current
            // search.
            SelectionCountText.Text = selectedLabels.Count.ToString(CultureInfo.CurrentCulture);
        }

        private bool FilterChoice(object item) {
            if (item is not Choice choice) {
                return false;
            }
            // A blank search shows every row; otherwise a row stays visible when the text occurs,
            // ignoring case under the current culture, in its label or its group, so typing a
            // group name shows that whole group.
            return SearchBox is null || string.IsNullOrWhiteSpace(SearchBox.Text)
                || choice.Label.IndexOf(SearchBox.Text, StringComparison.CurrentCultureIgnoreCase) >= 0
                || choice.Group.IndexOf(SearchBox.Text, StringComparison.CurrentCultureIgnoreCase) >= 0;
        }

        private void OnSearchChanged(object sender, TextChangedEventArgs args) {
            if (ChoicesList is not null) {
                CollectionViewSource.GetDefaultView(choices).Refresh();
            }
        }

        private void OnChoiceChanged(object sender, RoutedEventArgs args) {
            // Ignores events raised while the control sets IsSelected itself, and any sender that
            // is not a check box bound to a row.
            if (updating || sender is not CheckBox box || box.DataContext is not Choice choice) {
                return;
            }
            choice.IsSelected = box.IsChecked == true;
            var values = choices.Where(item => item.IsSelected).Select(item => item.Value).ToArray();
            // Element type comes from the first selected value, else from the previous
            // SelectedValues array, else from the first row, else object. Ticking ids 4 and 7
            // among int values gives an int[] of two; unticking everything then yields an empty
            // int[] typed from the previous array.
            var type = values.FirstOrDefault()?.GetType() ?? (SelectedValues as Array)?.GetType().GetElementType() ?? choices.FirstOrDefault()?.Value.GetType() ?? typeof(object);
            var selected = Array.CreateInstance(type, values.Length);
            for (int index = 0; index < values.Length; index++) {
                selected.SetValue(values[index], index);
            }
            updating = true;
            // SetCurrentValue keeps a binding on SelectedValues in place while pushing the new
            // array through it, and the updating flag makes the resulting SyncSelection call
            // return at once.
            SetCurrentValue(SelectedValuesProperty, selected);
            updating = false;
            RefreshSummary();
            // Raised only for user ticks, after SelectedValues and the summary are current;
            // SyncSelection does not raise it.
            SelectionChanged?.Invoke(this, EventArgs.Empty);
        }

        private void OnOpen(object sender, RoutedEventArgs args) {
            // The button toggles: a click while open closes the popup without raising Opening.
            if (ChoicePopup.IsOpen) {
                ChoicePopup.IsOpen = false;
                return;
            }
            Opening?.Invoke(this, EventArgs.Empty);
            ChoicePopup.IsOpen = true;
        }

        private void OnPopupOpened(object? sender, EventArgs args) {
            // A NaN Height means the frame was never resized; otherwise the kept size is clamped
            // again, as the button may now sit at another position or on another screen.
            if (CanResizeDropDown && !double.IsNaN(DropDownFrame.Height)) {
                ResizeDropDown(DropDownFrame.Width, DropDownFrame.Height);
            }
            // Each opening starts with an empty search, which also refreshes the filter through
            // OnSearchChanged.
            SearchBox.Clear();
            // Focus is deferred to Input priority so it is requested after the popup has been
            // shown.
            Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() => SearchBox.Focus()));
        }

        private void OnResizeStarted(object sender, DragStartedEventArgs args) {
            var thumb = (Thumb)sender;
            resizeOrigin = new Point(args.HorizontalOffset, args.VerticalOffset);
            // The start point is kept in screen pixels and later points are mapped to the screen
            // too, so the delta stays right while resizing moves the frame and the thumb with it.
            resizeScreenOrigin = thumb.PointToScreen(resizeOrigin);
            resizeStartSize = DropDownFrame.RenderSize;
        }

        private void OnResizeDragged(object sender, DragDeltaEventArgs args) {
            var thumb = (Thumb)sender;
            var point = thumb.PointToScreen(resizeOrigin + new Vector(args.HorizontalChange, args.VerticalChange));
            var scale = VisualTreeHelper.GetDpi(thumb);
            // The left grip widens when dragged left, so its horizontal delta is negated. At scale
            // 1.25, dragging it 50 device pixels left from width 330 gives 330 + (-1)(-50)/1.25 =
            // 370.
            int direction = ReferenceEquals(thumb, LeftResizeGrip) ? -1 : 1;
            ResizeDropDown(resizeStartSize.Width + direction * (point.X - resizeScreenOrigin.X) / scale.DpiScaleX,
                resizeStartSize.Height + (point.Y - resizeScreenOrigin.Y) / scale.DpiScaleY);
        }

        private void OnResizeKeyDown(object sender, KeyEventArgs args) {
            int direction = ReferenceEquals(sender, LeftResizeGrip) ? -1 : 1;
            // Arrow keys step by 16 units; on the left grip Left widens and Right narrows,
            // mirroring the drag direction.
            var offset = args.Key switch {
                Key.Left => new Vector(-16 * direction, 0),
                Key.Right => new Vector(16 * direction, 0),
                Key.Up => new Vector(0, -16),
                Key.Down => new Vector(0, 16),
                _ => default,
            };
            // Other keys stay unhandled, so Tab and similar keys keep their usual role.
            if (offset.X == 0 && offset.Y == 0) {
                return;
            }
            ResizeDropDown(DropDownFrame.ActualWidth + offset.X, DropDownFrame.ActualHeight + offset.Y);
            args.Handled = true;
        }

        private void ResizeDropDown(double width, double height) {
            // Without a window handle for the button no screen is known, and nothing is resized.
            if (PresentationSource.FromVisual(OpenButton) is not HwndSource source) {
                return;
            }
            // The working area and button positions are in device pixels; dividing by the DPI
            // scale turns the limits into the device-independent units used by Width and Height.
            var workingArea = System.Windows.Forms.Screen.FromHandle(source.Handle).WorkingArea;
            var scale = VisualTreeHelper.GetDpi(DropDownFrame);
            double buttonTop = OpenButton.PointToScreen(new Point(0, 0)).Y;
            double buttonBottom = OpenButton.PointToScreen(new Point(0, OpenButton.ActualHeight)).Y;
            double maxWidth = workingArea.Width / scale.DpiScaleX;
            // Height may use the larger of the spaces above and below the button, since the popup
            // can open on either side.
            double maxHeight = Math.Max(buttonTop - workingArea.Top, workingArea.Bottom - buttonBottom) / scale.DpiScaleY;
            width = Math.Min(Math.Max(220, width), maxWidth);
            // Also caps the area at three quarters of the working area: at scale 1 on a 1920×1040
            // area with width 800 the cap is 0.75×1920×1040/800 = 1872, and at width 1920 it is
            // 780.
            maxHeight = Math.Min(maxHeight, 0.75 * maxWidth * workingArea.Height / scale.DpiScaleY / width);
            // Lower bounds of 220 wide and 170 high apply first, then the screen limits, so on a
            // small screen the limit wins.
            height = Math.Min(Math.Max(170, height), maxHeight);
            // Width goes through SetCurrentValue so its binding to DropDownWidth survives and
            // OnCanResizeDropDownChanged can restore it; Height is set locally and cleared there.
            DropDownFrame.SetCurrentValue(WidthProperty, width);
            DropDownFrame.Height = height;
        }

        private void OnClose(object sender, RoutedEventArgs args) {
            ChoicePopup.IsOpen = false;
            OpenButton.Focus();
        }

        /// <summary>
        /// One row per source item: value, label and group are fixed at reload, and only IsSelected
        /// changes, raising PropertyChanged for the bound check box.
        /// </summary>
        private sealed class Choice : INotifyPropertyChanged {
            private bool isSelected;
            public event PropertyChangedEventHandler? PropertyChanged;
            public object Value { get; }
            public string Label { get; }
            public string Group { get; }
            public bool IsSelected {
                get => isSelected;
                set {
                    // Notifies only on a real change, so SyncSelection assigning the same state
                    // again raises nothing.
                    if (isSelected != value) {
                        isSelected = value;
                        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
                    }
                }
            }
            public Choice(object value, string label, string group, bool selected) {
                Value = value;
                Label = label;
                Group = group;
                // The field is written directly, so the initial state raises no PropertyChanged.
                isSelected = selected;
            }
        }
    }
}
