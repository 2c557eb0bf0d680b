/*
 * Wraps a notification-area icon that has a two-item context menu and balloon notifications. Menu
 * clicks, icon double-clicks and balloon clicks are turned into three plain events. The object is
 * bound to the dispatcher of the thread that constructs it. Every public method checks that the
 * caller runs on that thread, and every public method except Dispose also refuses use after
 * disposal.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Windows.Threading;

namespace Valrolor.Services;

public sealed class WindowsNotificationArea : IDisposable
{
    readonly Dispatcher dispatcher;
    readonly NotifyIcon icon;
    readonly ContextMenuStrip menu;
    bool disposed;

    public WindowsNotificationArea(string title, string openLabel, string quitLabel)
    {
        // A blank title, or one longer than 63 characters, throws before any menu or icon is
        // created, so a failed constructor leaves nothing to dispose.
        if (string.IsNullOrWhiteSpace(title) || title.Length > 63)
            throw new ArgumentException("title");
        if (string.IsNullOrWhiteSpace(openLabel)) throw new ArgumentException("openLabel");
        if (string.IsNullOrWhiteSpace(quitLabel)) throw new ArgumentException("quitLabel");
        dispatcher = Dispatcher.CurrentDispatcher;
        menu = new();
        menu.Items.Add(openLabel, null, OnOpen);
        menu.Items.Add(quitLabel, null, OnQuit);
        icon = new()
        {
            Text = title,
            Icon = SystemIcons.Application,
            ContextMenuStrip = menu
        };
        // The Open menu item and a double-click on the icon share OnOpen, so both raise
        // OpenRequested.
        icon.DoubleClick += OnOpen;
        icon.BalloonTipClicked += OnNotificationClick;
    }

    public event EventHandler? OpenRequested;
    public event EventHandler? QuitRequested;
    public event EventHandler? NotificationClicked;

    public void SetVisible(bool visible)
    {
        VerifyAccess();
        icon.Visible = visible;
    }

    public void ShowNotification(string title, string message)
    {
        VerifyAccess();
        if (string.IsNullOrWhiteSpace(title) || title.Length > 63)
            throw new ArgumentException("title");
        if (string.IsNullOrWhiteSpace(message) || message.Length > 255)
            throw new ArgumentException("message");
        // Showing a balloon makes the icon visible even if SetVisible(false) was called earlier.
        // The tip is requested for 5000 milliseconds.
        icon.Visible = true;
        icon.ShowBalloonTip(5000, title, message, ToolTipIcon.Info);
    }

    public void Dispose()
    {
        // The thread check comes before the disposed flag. A second Dispose from the owning thread
        // does nothing, while a Dispose from another thread throws.
        dispatcher.VerifyAccess();
        if (disposed) return;
        disposed = true;
        icon.Visible = false;
        icon.DoubleClick -= OnOpen;
        icon.BalloonTipClicked -= OnNotificationClick;
        icon.Dispose();
        menu.Dispose();
    }

    void VerifyAccess()
    {
        dispatcher.VerifyAccess();
        if (disposed) throw new ObjectDisposedException(nameof(WindowsNotificationArea));
    }
    void OnOpen(object? sender, EventArgs e) => OpenRequested?.Invoke(this, EventArgs.Empty);
    void OnQuit(object? sender, EventArgs e) => QuitRequested?.Invoke(this, EventArgs.Empty);
    void OnNotificationClick(object? sender, EventArgs e) => NotificationClicked?.Invoke(this, EventArgs.Empty);
}
