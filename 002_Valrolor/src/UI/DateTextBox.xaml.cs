/*
 * A user control that enters a date as free text and offers a popup calendar. The Text dependency
 * property binds two-way by default and is mirrored in both directions with the inner Input box,
 * with a flag that stops each update from echoing back. The calendar opens only through the open
 * handler or F4 / Alt+Down. When it opens, it is seeded by parsing the current text in the current
 * culture. Picking a day writes back a short-date string and pushes it to the binding source at
 * once. Escape closes an open popup, or otherwise restores the text captured at load. The popup
 * also closes when the control unloads or becomes read-only. Text is never validated here.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Valrolor.Properties;

namespace Valrolor.UI;

/// <summary>
/// Saisie de date textuelle avec calendrier fermé par défaut et ouvert volontairement.
/// </summary>
public partial class DateTextBox
{
    public static readonly DependencyProperty TextProperty =
        DependencyProperty.Register(
            nameof(Text), typeof(string), typeof(DateTextBox),
            new FrameworkPropertyMetadata(
                string.Empty,
                FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                OnTextPropertyChanged));

    public static readonly DependencyProperty IsReadOnlyProperty =
        DependencyProperty.Register(
            nameof(IsReadOnly), typeof(bool), typeof(DateTextBox),
            new PropertyMetadata(false, OnReadOnlyChanged));

    /// <summary>
    /// Set while OnOpen seeds the calendar, so that the SelectedDate assignment is not written back
    /// into Text.
    /// </summary>
    private bool preparingCalendar;

    /// <summary>
    /// Set while Text is being pushed into Input, so that OnInputTextChanged does not push the same
    /// value straight back.
    /// </summary>
    private bool synchronizingInput;

    /// <summary>
    /// The text captured at load, which Escape restores.
    /// </summary>
    private string initialText = string.Empty;

    [Category("Données")]
    [Description("Date textuelle, validée par le consommateur.")]
    [DefaultValue("")]
    public string Text
    {
        get => (string)GetValue(TextProperty);
        set => SetValue(TextProperty, value);
    }

    [Category("Comportement")]
    [Description("Interdit la modification de la date.")]
    [DefaultValue(false)]
    public bool IsReadOnly
    {
        get => (bool)GetValue(IsReadOnlyProperty);
        set => SetValue(IsReadOnlyProperty, value);
    }

    [Browsable(false)]
    public string CalendarLabel => ResTableCommands.Calendar;

    public DateTextBox()
    {
        InitializeComponent();
        // Loaded can fire again after the control is re-attached, and each time it re-captures the
        // baseline for Escape.
        Loaded += (_, _) => initialText = Text;
        Unloaded += (_, _) => CalendarPopup.IsOpen = false;
    }

    private void OnOpen(object sender, RoutedEventArgs e)
    {
        if (IsReadOnly || !IsEnabled)
        {
            return;
        }

        // A second open request while the popup is showing closes it, so the same gesture toggles
        // the calendar.
        if (CalendarPopup.IsOpen)
        {
            CalendarPopup.IsOpen = false;
            return;
        }

        preparingCalendar = true;
        try
        {
            Calendar.Language = Language;
            // Unparsable text such as "abc" leaves no selected date, and the calendar then shows
            // today's month.
            Calendar.SelectedDate =
                DateTime.TryParse(Text, CultureInfo.CurrentCulture, DateTimeStyles.None, out var value)
                    ? value.Date
                    : null;
            Calendar.DisplayDate = Calendar.SelectedDate ?? DateTime.Today;
            // The view is reset to month mode so the calendar does not reopen on a year or decade
            // view left over from before.
            Calendar.DisplayMode = CalendarMode.Month;
        }
        finally
        {
            preparingCalendar = false;
        }

        CalendarPopup.IsOpen = true;
    }

    private void OnSelectedDatesChanged(object sender, SelectionChangedEventArgs e)
    {
        // Clearing the selection leaves SelectedDate null and is ignored, so Text is never blanked
        // from the calendar.
        if (preparingCalendar || !CalendarPopup.IsOpen || IsReadOnly || !IsEnabled || !Calendar.SelectedDate.HasValue)
        {
            return;
        }

        // The "d" format is the culture's short date pattern; UpdateSource pushes the value
        // immediately, whatever trigger the binding uses.
        SetCurrentValue(TextProperty, Calendar.SelectedDate.Value.ToString("d", CultureInfo.CurrentCulture));
        GetBindingExpression(TextProperty)?.UpdateSource();
        CalendarPopup.IsOpen = false;
        Input.Focus();
    }

    private void OnInputTextChanged(object sender, TextChangedEventArgs e)
    {
        var input = (TextBox)sender;
        // Skipping equal text avoids a redundant source update when Text already holds this value.
        if (synchronizingInput || input.Text == Text)
        {
            return;
        }

        SetCurrentValue(TextProperty, input.Text);
        GetBindingExpression(TextProperty)?.UpdateSource();
    }

    private static void OnTextPropertyChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
    {
        var dateTextBox = (DateTextBox)sender;
        // Input is still null if Text changes before InitializeComponent has connected the named
        // parts.
        if (dateTextBox.Input is null)
        {
            return;
        }

        dateTextBox.synchronizingInput = true;
        try
        {
            // A null Text is shown as an empty box.
            dateTextBox.Input.SetCurrentValue(TextBox.TextProperty, e.NewValue as string ?? string.Empty);
        }
        finally
        {
            dateTextBox.synchronizingInput = false;
        }
    }

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // When Alt is held, WPF reports the key as System and puts the real key in SystemKey;
        // because && binds tighter than ||, the test reads as F4 alone, or Alt with Down.
        if (e.Key is Key.F4 ||
            e.SystemKey is Key.Down && (Keyboard.Modifiers & ModifierKeys.Alt) is not 0)
        {
            OnOpen(sender, e);
            e.Handled = true;
            return;
        }

        // Escape closes an open popup first; only when the popup is already closed does it restore
        // the initial text.
        if (e.Key is Key.Escape && CalendarPopup.IsOpen)
        {
            CalendarPopup.IsOpen = false;
            Input.Focus();
            e.Handled = true;
            return;
        }

        // This Escape is not marked handled, so containers still receive it after the text is
        // restored.
        if (e.Key is Key.Escape && !IsReadOnly)
        {
            SetCurrentValue(TextProperty, initialText);
            GetBindingExpression(TextProperty)?.UpdateSource();
        }
    }

    private void OnGotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        // When focus lands on the user control itself, for example by tabbing, it is forwarded to
        // Input with the text selected.
        if (ReferenceEquals(e.NewFocus, this))
        {
            Input.Focus();
            Input.SelectAll();
        }
    }

    private static void OnReadOnlyChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
    {
        var dateTextBox = (DateTextBox)sender;
        // CalendarPopup can be null if the property is set before InitializeComponent runs.
        if ((bool)e.NewValue && dateTextBox.CalendarPopup is not null)
        {
            dateTextBox.CalendarPopup.IsOpen = false;
        }
    }
}
