/*
 * A WPF control that shows thumbnails from an ObservableCollection supplied by the host and, when
 * ShowPreview is on, a resizable preview of a selected item. While loaded, it listens to the
 * collection's CollectionChanged and to each item's PropertyChanged, and keeps the hooked items in
 * a set so it can unhook them when they leave, when the source changes or when the control
 * unloads. Every selection change goes through SetPreviewSelection, which bumps a revision
 * counter, hides the preview image and queues at most one background dispatcher operation to load
 * the file. The image is shown only when PreviewImage reports a frame for the latest submitted
 * revision. A static loader decodes a stream into a frozen bitmap and rethrows decode failures.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.IO;
using System.Runtime.ExceptionServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace Valrolor.BaseViews.Images;

/// <summary>
/// One gallery entry; path, name and thumbnail are fixed at creation, and only IsSelected raises
/// change notifications, which the gallery uses to pick the preview.
/// </summary>
public sealed class ImageGalleryItem : INotifyPropertyChanged
{
    public string ImagePath { get; init; } = string.Empty;

    public string FileName { get; init; } = string.Empty;

    public BitmapImage? Thumbnail { get; init; }

    private bool isSelected;

    public bool IsSelected
    {
        get => isSelected;
        set
        {
            // Setting the same value raises no notification, so the gallery does not redo its
            // selection work for writes that change nothing.
            if (isSelected == value)
            {
                return;
            }

            isSelected = value;
            OnPropertyChanged();
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}

public partial class ImageGallery : UserControl
{
    public static readonly DependencyProperty ItemsSourceProperty =
        DependencyProperty.Register(
            nameof(ItemsSource),
            typeof(ObservableCollection<ImageGalleryItem>),
            typeof(ImageGallery),
            new PropertyMetadata(null, OnItemsSourceChanged));

    public static readonly DependencyProperty ItemTemplateProperty =
        DependencyProperty.Register(
            nameof(ItemTemplate),
            typeof(DataTemplate),
            typeof(ImageGallery),
            new PropertyMetadata(null));

    public static readonly DependencyProperty ShowPreviewProperty =
        DependencyProperty.Register(
            nameof(ShowPreview),
            typeof(bool),
            typeof(ImageGallery),
            new PropertyMetadata(false, OnShowPreviewChanged));

    public static readonly DependencyProperty SplitterBrushProperty =
        DependencyProperty.Register(
            nameof(SplitterBrush),
            typeof(System.Windows.Media.Brush),
            typeof(ImageGallery),
            new PropertyMetadata(null));

    /// <summary>
    /// Items whose PropertyChanged has OnPreviewItemChanged attached; because it is a set, an
    /// instance that appears twice in the collection is hooked only once.
    /// </summary>
    private readonly HashSet<ImageGalleryItem> _previewSubscriptions = new();
    private ObservableCollection<ImageGalleryItem>? _previewSource;
    private ImageGalleryItem? _previewSelection;
    private System.Windows.Threading.DispatcherOperation? _previewUpdate;
    private bool _previewLoaded;
    /// <summary>
    /// Bumped on every selection change; the submitted copy starts at -1 so no frame can match
    /// before the first load is submitted.
    /// </summary>
    private long _previewRevision;
    private long _submittedPreviewRevision = -1;
    /// <summary>
    /// Preview column width restored when ShowPreview turns back on, starting at one star.
    /// </summary>
    private GridLength previewWidth = new(1, GridUnitType.Star);

    [Category("Données")]
    [Description("Images fournies par l'application hôte.")]
    [DefaultValue(null)]
    public ObservableCollection<ImageGalleryItem>? ItemsSource
    {
        get => (ObservableCollection<ImageGalleryItem>?)GetValue(ItemsSourceProperty);
        set => SetValue(ItemsSourceProperty, value);
    }

    [Category("Apparence")]
    [Description("Modèle d'affichage des miniatures et de la sélection.")]
    [DefaultValue(null)]
    public DataTemplate? ItemTemplate
    {
        get => (DataTemplate?)GetValue(ItemTemplateProperty);
        set => SetValue(ItemTemplateProperty, value);
    }

    [Category("Apparence")]
    [Description("Affiche un aperçu redimensionnable à gauche des miniatures.")]
    [DefaultValue(false)]
    public bool ShowPreview
    {
        get => (bool)GetValue(ShowPreviewProperty);
        set => SetValue(ShowPreviewProperty, value);
    }

    [Category("Apparence")]
    [Description("Brosse du séparateur entre l'aperçu et la galerie.")]
    [DefaultValue(null)]
    public System.Windows.Media.Brush? SplitterBrush
    {
        get => (System.Windows.Media.Brush?)GetValue(SplitterBrushProperty);
        set => SetValue(SplitterBrushProperty, value);
    }

    public ImageGallery()
    {
        InitializeComponent();
        // Applies the initial ShowPreview value (false by default) to the column, pane and
        // splitter once the XAML elements exist.
        UpdatePreviewLayout();
    }

    private void SetPreviewSource(ObservableCollection<ImageGalleryItem>? source)
    {
        if (_previewSource is not null)
        {
            _previewSource.CollectionChanged -= OnPreviewCollectionChanged;
        }

        // Unhooks every previously tracked item before switching, so items of the old collection
        // stop driving the preview.
        ClearPreviewSubscriptions();
        _previewSource = source;

        if (_previewSource is not null)
        {
            _previewSource.CollectionChanged += OnPreviewCollectionChanged;
            WatchPreviewItems();
        }

        // refresh forces a new revision and reload even when the same item stays selected, for
        // example after an unload and reload.
        SetPreviewSelection(FindLastSelected(), refresh: true);
    }

    private void ClearPreviewSubscriptions()
    {
        foreach (ImageGalleryItem item in _previewSubscriptions)
        {
            item.PropertyChanged -= OnPreviewItemChanged;
        }

        _previewSubscriptions.Clear();
    }

    private void WatchPreviewItems()
    {
        if (_previewSource is null)
        {
            return;
        }

        foreach (ImageGalleryItem item in _previewSource)
        {
            WatchPreviewItem(item);
        }
    }

    private void WatchPreviewItem(ImageGalleryItem? item)
    {
        if (item is not null && _previewSubscriptions.Add(item))
        {
            item.PropertyChanged += OnPreviewItemChanged;
        }
    }

    private ImageGalleryItem? FindLastSelected()
    {
        if (_previewSource is null)
        {
            return null;
        }

        // Walks backward so the last selected item in collection order wins; with items 1 and 3
        // selected, item 3 is previewed.
        for (int i = _previewSource.Count - 1; i >= 0; i--)
        {
            ImageGalleryItem? item = _previewSource[i];
            if (item?.IsSelected == true)
            {
                return item;
            }
        }

        return null;
    }

    private void SetPreviewSelection(ImageGalleryItem? selected, bool refresh = false)
    {
        // Without refresh, re-selecting the current item does nothing, which avoids reloading the
        // same file.
        if (!refresh && ReferenceEquals(_previewSelection, selected))
        {
            return;
        }

        _previewSelection = selected;
        _previewRevision++;
        bool showPreview = _previewLoaded && ShowPreview;
        // Hidden keeps the preview's layout space while the new image loads; Collapsed is used
        // when no preview should be shown at all.
        PreviewImage.Visibility = showPreview ? Visibility.Hidden : Visibility.Collapsed;

        if (!showPreview || selected is null || string.IsNullOrWhiteSpace(selected.ImagePath))
        {
            // Cancels any queued load so a stale selection cannot be shown after the preview is
            // turned off or emptied.
            _previewUpdate?.Abort();
            _previewUpdate = null;
            return;
        }

        // The ??= keeps at most one queued load; because ShowPreviewSelection reads
        // _previewSelection when it runs, rapid selection changes end in a single load of the
        // latest item.
        _previewUpdate ??= Dispatcher.BeginInvoke(
            System.Windows.Threading.DispatcherPriority.Background,
            new Action(ShowPreviewSelection));
    }

    private void ShowPreviewSelection()
    {
        _previewUpdate = null;
        // State can change before the background operation runs, so loaded state, the ShowPreview
        // flag and the item's selection are checked again here.
        if (!_previewLoaded || !ShowPreview || _previewSelection?.IsSelected != true)
        {
            return;
        }

        // Records which revision this load belongs to, so OnPreviewFrameUpdated can tell its
        // frames from those of older loads.
        _submittedPreviewRevision = _previewRevision;
        PreviewImage.SetImageFromFile(_previewSelection.ImagePath);
    }

    private void OnPreviewLoaded()
    {
        // Loaded can be raised more than once, and repeating this would attach FrameUpdated twice.
        if (_previewLoaded)
        {
            return;
        }

        _previewLoaded = true;
        PreviewImage.FrameUpdated += OnPreviewFrameUpdated;
        SetPreviewSource(ItemsSource);
    }

    private void OnPreviewUnloaded()
    {
        if (!_previewLoaded)
        {
            return;
        }

        _previewLoaded = false;
        PreviewImage.FrameUpdated -= OnPreviewFrameUpdated;
        SetPreviewSource(null);
    }

    private void OnPreviewItemsSourceChanged(
        ObservableCollection<ImageGalleryItem>? oldValue,
        ObservableCollection<ImageGalleryItem>? newValue)
    {
        // While unloaded the new source is ignored here; OnPreviewLoaded picks up the current
        // ItemsSource when the control loads again.
        if (_previewLoaded && !ReferenceEquals(oldValue, newValue))
        {
            SetPreviewSource(newValue);
        }
    }

    private void OnPreviewVisibilityChanged()
    {
        if (_previewLoaded)
        {
            SetPreviewSelection(_previewSelection, refresh: true);
        }
    }

    private void OnPreviewCollectionChanged(
        object? sender,
        NotifyCollectionChangedEventArgs arguments)
    {
        // Ignores events from a collection that is no longer the current source.
        if (sender != _previewSource || _previewSource is null)
        {
            return;
        }

        if (arguments.Action == NotifyCollectionChangedAction.Reset)
        {
            // On Reset the old items are not listed in the event, so every subscription is dropped
            // and rebuilt from the collection's current contents.
            ClearPreviewSubscriptions();
            WatchPreviewItems();
        }
        else
        {
            if (arguments.OldItems is not null)
            {
                foreach (object? element in arguments.OldItems)
                {
                    // An item is unhooked only if no copy of it remains in the collection, so a
                    // Move, a same-instance Replace or a duplicate entry keeps its subscription.
                    if (element is ImageGalleryItem item &&
                        !_previewSource.Contains(item) &&
                        _previewSubscriptions.Remove(item))
                    {
                        item.PropertyChanged -= OnPreviewItemChanged;
                    }
                }
            }

            if (arguments.NewItems is not null)
            {
                foreach (object? element in arguments.NewItems)
                {
                    WatchPreviewItem(element as ImageGalleryItem);
                }
            }
        }

        // Picks a new preview item when the current one has left the collection or is no longer
        // selected.
        if (_previewSelection is null ||
            !_previewSubscriptions.Contains(_previewSelection) ||
            !_previewSelection.IsSelected)
        {
            SetPreviewSelection(FindLastSelected());
        }
    }

    private void OnPreviewItemChanged(object? sender, PropertyChangedEventArgs arguments)
    {
        if (arguments.PropertyName != nameof(ImageGalleryItem.IsSelected) ||
            sender is not ImageGalleryItem item)
        {
            return;
        }

        // IsSelected can be changed from a non-UI thread, and this control's state and elements
        // must be touched on the dispatcher thread, so the work is queued there.
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(
                System.Windows.Threading.DispatcherPriority.Normal,
                new Action(() => ApplyPreviewSelection(item)));
            return;
        }

        ApplyPreviewSelection(item);
    }

    private void ApplyPreviewSelection(ImageGalleryItem item)
    {
        // The item may have been unhooked, or its collection swapped, between the change and this
        // call, for example while a marshalled call was queued.
        if (!_previewSubscriptions.Contains(item))
        {
            return;
        }

        if (item.IsSelected)
        {
            SetPreviewSelection(item);
            return;
        }

        // Deselecting the previewed item falls back to the last other selected item, or to no
        // preview.
        if (ReferenceEquals(item, _previewSelection))
        {
            SetPreviewSelection(FindLastSelected());
        }
    }

    private void OnPreviewFrameUpdated(object? sender, EventArgs arguments)
    {
        // A frame from an older load is ignored: if revision 5 was submitted and the selection has
        // since moved to revision 6, the image stays hidden until the load for revision 6 is
        // submitted.
        if (_previewLoaded &&
            ShowPreview &&
            _submittedPreviewRevision == _previewRevision)
        {
            PreviewImage.Visibility = Visibility.Visible;
        }
    }

    private static void OnItemsSourceChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
    {
        ImageGallery imageGallery = (ImageGallery)sender;
        imageGallery.OnPreviewItemsSourceChanged((ObservableCollection<ImageGalleryItem>?)e.OldValue, (ObservableCollection<ImageGalleryItem>?)e.NewValue);
    }

    private static void OnShowPreviewChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
    {
        ImageGallery imageGallery = (ImageGallery)sender;
        imageGallery.UpdatePreviewLayout();
        imageGallery.OnPreviewVisibilityChanged();
    }

    private void UpdatePreviewLayout()
    {
        // Guards against a call before the named XAML elements are connected.
        if (PreviewPane is null)
        {
            return;
        }

        if (ShowPreview)
        {
            PreviewColumn.Width = previewWidth;
            PreviewPane.Visibility = Visibility.Visible;
            PreviewSplitter.Visibility = Visibility.Visible;
            return;
        }

        // The width is saved only while the pane is visible, so the zero width set below is never
        // stored as the width to restore.
        if (PreviewPane.Visibility == Visibility.Visible)
        {
            previewWidth = PreviewColumn.Width;
        }

        PreviewColumn.Width = new GridLength(0);
        PreviewPane.Visibility = Visibility.Collapsed;
        PreviewSplitter.Visibility = Visibility.Collapsed;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        OnPreviewLoaded();
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        OnPreviewUnloaded();
    }
}

/// <summary>
/// Decodes images on the calling thread so callers can bound parallel memory use.
/// </summary>
public static class ImageThumbnailLoader
{
    /// <summary>
    /// EndInit with OnLoad decodes the whole stream at once, and the cached pixels keep no
    /// reference to the stream afterwards.
    /// </summary>
    private static BitmapImage Decode(Stream source, int decodePixelWidth)
    {
        Exception? decodeFailure = null;
        BitmapImage image = new();
        // Decode errors are reported through DecodeFailed rather than thrown, so the handler
        // captures the exception for the check below.
        EventHandler<System.Windows.Media.ExceptionEventArgs> onDecodeFailed = (_, arguments) => decodeFailure = arguments.ErrorException;
        image.DecodeFailed += onDecodeFailed;
        try
        {
            image.BeginInit();
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.StreamSource = source;
            // Scales the decoded image to this pixel width; a value of 0 leaves the image at its
            // natural size.
            image.DecodePixelWidth = decodePixelWidth;
            image.EndInit();
        }
        finally
        {
            image.DecodeFailed -= onDecodeFailed;
        }

        if (decodeFailure is not null)
        {
            // Rethrows with the original stack trace preserved rather than wrapping the exception.
            ExceptionDispatchInfo.Capture(decodeFailure).Throw();
        }

        // Freezing makes the bitmap read-only, so it can be used from a thread other than the one
        // that decoded it.
        image.Freeze();
        return image;
    }
}
