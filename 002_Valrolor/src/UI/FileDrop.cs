/*
 * Adds file drag-and-drop to any FrameworkElement through the attached IsEnabled property. Turning
 * it on subscribes the element's preview drag and drop events. While files are dragged over, the
 * handlers set the read-only IsDragOver flag and the copy effect. A drop that passes the same
 * checks raises the bubbling FilesDropped event with the dropped paths. IsDragOver is reset on
 * leave, drop, unload and disable, so styles bound to it do not stay stuck on.
 */
#nullable enable

using System;
using System.Windows;
using System.Windows.Controls;

namespace Valrolor.UI;

public sealed class FileDropEventArgs : RoutedEventArgs
{
    /// <summary>
    /// The constructor is internal and always uses FilesDroppedEvent, so only FileDrop creates and
    /// raises these arguments.
    /// </summary>
    internal FileDropEventArgs(string[] paths) : base(FileDrop.FilesDroppedEvent)
    {
        Paths = paths;
    }

    public string[] Paths { get; }

    /// <summary>
    /// Casts to the registered handler type and calls it directly, rather than letting the base
    /// class invoke an unknown delegate type generically.
    /// </summary>
    protected override void InvokeEventHandler(Delegate handler, object target)
    {
        ((EventHandler<FileDropEventArgs>)handler)(target, this);
    }
}

public static class FileDrop
{
    public static readonly DependencyProperty IsEnabledProperty =
        DependencyProperty.RegisterAttached("IsEnabled", typeof(bool), typeof(FileDrop), new PropertyMetadata(false, OnIsEnabledChanged));

    /// <summary>
    /// The key stays private so that only this class can write IsDragOver; other code reads it
    /// through the public property below.
    /// </summary>
    private static readonly DependencyPropertyKey IsDragOverPropertyKey =
        DependencyProperty.RegisterAttachedReadOnly("IsDragOver", typeof(bool), typeof(FileDrop), new PropertyMetadata(false));

    public static readonly DependencyProperty IsDragOverProperty = IsDragOverPropertyKey.DependencyProperty;

    public static readonly RoutedEvent FilesDroppedEvent =
        EventManager.RegisterRoutedEvent("FilesDropped", RoutingStrategy.Bubble, typeof(EventHandler<FileDropEventArgs>), typeof(FileDrop));

    public static bool GetIsEnabled(UIElement element) => (bool)element.GetValue(IsEnabledProperty);

    public static void SetIsEnabled(UIElement element, bool value) => element.SetValue(IsEnabledProperty, value);

    public static bool GetIsDragOver(UIElement element) => (bool)element.GetValue(IsDragOverProperty);

    public static void AddFilesDroppedHandler(UIElement element, EventHandler<FileDropEventArgs> handler) =>
        element.AddHandler(FilesDroppedEvent, handler);

    public static void RemoveFilesDroppedHandler(UIElement element, EventHandler<FileDropEventArgs> handler) =>
        element.RemoveHandler(FilesDroppedEvent, handler);

    /// <summary>
    /// The change callback runs only when the value actually changes, so setting true twice does
    /// not subscribe the handlers twice.
    /// </summary>
    private static void OnIsEnabledChanged(DependencyObject target, DependencyPropertyChangedEventArgs e)
    {
        if (target is not FrameworkElement element)
            return;

        if ((bool)e.NewValue)
        {
            // Preview (tunnelling) events run before child controls such as text boxes can handle
            // the drag. Enter and Over share one handler, so the feedback is recomputed on every
            // move.
            element.PreviewDragEnter += OnDragOver;
            element.PreviewDragOver += OnDragOver;
            element.PreviewDragLeave += OnDragLeave;
            element.PreviewDrop += OnDrop;
            element.Unloaded += OnUnloaded;
        }
        else
        {
            element.PreviewDragEnter -= OnDragOver;
            element.PreviewDragOver -= OnDragOver;
            element.PreviewDragLeave -= OnDragLeave;
            element.PreviewDrop -= OnDrop;
            element.Unloaded -= OnUnloaded;
            // Clears the highlight in case the feature is switched off in the middle of a drag.
            element.SetValue(IsDragOverPropertyKey, false);
        }
    }

    private static void OnDragOver(object sender, DragEventArgs e)
    {
        var element = (FrameworkElement)sender;
        // Non-file data is left unhandled, so other drag handlers can still process it.
        if (!e.Data.GetDataPresent(DataFormats.FileDrop, false))
            return;

        var allowed = CanCopy(element, e);
        element.SetValue(IsDragOverPropertyKey, allowed);
        e.Effects = allowed ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    private static void OnDragLeave(object sender, DragEventArgs e)
    {
        ((FrameworkElement)sender).SetValue(IsDragOverPropertyKey, false);
    }

    private static void OnUnloaded(object sender, RoutedEventArgs e)
    {
        ((FrameworkElement)sender).SetValue(IsDragOverPropertyKey, false);
    }

    private static void OnDrop(object sender, DragEventArgs e)
    {
        var element = (FrameworkElement)sender;
        // The flag is cleared first so the highlight goes away even when the drop is then
        // rejected.
        element.SetValue(IsDragOverPropertyKey, false);
        if (!e.Data.GetDataPresent(DataFormats.FileDrop, false))
            return;

        // Defaults to no effect and marks the drop handled, so a rejected drop reports None rather
        // than Copy.
        e.Effects = DragDropEffects.None;
        e.Handled = true;
        // The `as` cast gives null when the data is not a string array. The event is raised only
        // for a non-empty list of paths.
        var paths = CanCopy(element, e) ? e.Data.GetData(DataFormats.FileDrop, false) as string[] : null;
        if (paths is null || paths.Length == 0)
            return;

        e.Effects = DragDropEffects.Copy;
        element.RaiseEvent(new FileDropEventArgs(paths));
    }

    private static bool CanCopy(FrameworkElement element, DragEventArgs e)
    {
        // All three conditions must hold. For example, with AllowDrop false, dropped files still
        // give IsDragOver false and the effect None.
        return element.AllowDrop && element.IsEnabled && (e.AllowedEffects & DragDropEffects.Copy) != 0;
    }
}
