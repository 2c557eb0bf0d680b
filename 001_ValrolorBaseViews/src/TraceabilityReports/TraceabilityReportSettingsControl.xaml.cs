/*
 * Hosts the traceability report settings. The control stays inert until Configure, called on the
 * control's thread, supplies the service, the data delegates and the test-send callback, then
 * builds, binds and loads the view model. The isSending flag stays set for the whole of an
 * asynchronous test send. While it is set, both buttons are disabled, the recipients grid is
 * read-only, and reconfiguring or refreshing is blocked. Failures while refreshing, saving a
 * preference or sending go through ReportFailure, which shows a status message and raises
 * OperationFailed, or writes a trace line when no handler is attached.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using CoreToolKit.UsersManagement;
using Valrolor.Core.TraceabilityReports;
using Valrolor.Data;
using ResWindow = Valrolor.BaseViews.Resources.ResTraceabilityReportSettingsControl;

namespace Valrolor.BaseViews.TraceabilityReports;

/// <summary>
/// Contrôle réutilisable permettant à l'application de gérer les destinataires et
/// d'éditer un aperçu temporisé des traçabilités enregistrées automatiquement.
/// </summary>
public partial class TraceabilityReportSettingsControl : UserControl
{
    /// <summary>Brosse de fond appliquée aux en-têtes du tableau des destinataires.</summary>
    public static readonly DependencyProperty RecipientsHeaderBackgroundProperty =
        DependencyProperty.Register(nameof(RecipientsHeaderBackground),
            typeof(Brush), typeof(TraceabilityReportSettingsControl),
            new FrameworkPropertyMetadata(null));

    /// <summary>
    /// Both stay null until Configure runs, and UpdateActions bases the button states on them.
    /// </summary>
    private TraceabilityReportSettingsViewModel? viewModel;
    private Func<IReadOnlyList<string>, Task>? sendTestReport;
    /// <summary>
    /// True from the start of a test send until it completes or fails.
    /// </summary>
    private bool isSending;

    /// <summary>Initialise les composants visuels du contrôle.</summary>
    public TraceabilityReportSettingsControl()
    {
        InitializeComponent();
    }

    /// <summary>Couleur de fond des en-têtes du tableau des destinataires.</summary>
    [Category("Apparence")]
    [Description("Brosse de fond des en-têtes du tableau des destinataires.")]
    [DefaultValue(null)]
    public Brush? RecipientsHeaderBackground
    {
        get => (Brush?)GetValue(RecipientsHeaderBackgroundProperty);
        set => SetValue(RecipientsHeaderBackgroundProperty, value);
    }

    /// <summary>
    /// Configure la source des utilisateurs, des enregistrements et leurs aperçus courants,
    /// puis charge immédiatement les informations de l'instant.
    /// </summary>
    public void Configure(TraceabilityReportSettingsService settingsService,
        Func<ManageUsers> users,
        Func<IEnumerable<ITraceabilitySource>> sources,
        Func<ITraceabilitySource, DateTime, string> preview,
        Func<IReadOnlyList<string>, Task> send)
    {
        // A configuration change during a send is refused, so the view model and callback cannot
        // be swapped while a send is running.
        VerifyAccess();
        if (isSending)
            throw new InvalidOperationException("La vue ne peut pas être reconfigurée pendant un envoi de test.");
        // send is checked here, and the view model constructor checks the service and data
        // delegates. Both checks run before any field is assigned, so a throw leaves the previous
        // configuration in place.
        ArgumentNullException.ThrowIfNull(send);
        viewModel = new TraceabilityReportSettingsViewModel(settingsService, users, sources,
            preview, OnPreferenceSaveFailed);
        sendTestReport = send;
        SettingsContent.DataContext = viewModel;
        // Buttons are enabled before the first load, so they stay usable even if that load fails.
        UpdateActions();
        // The initial load clears the status text instead of showing the refreshed message.
        Refresh(showStatus: false);
    }

    private void UpdateActions()
    {
        RefreshButton.IsEnabled = viewModel is not null && !isSending;
        SendTestReportButton.IsEnabled = sendTestReport is not null && !isSending;
        // The grid is read-only during a send, so check boxes cannot write preferences in the
        // meantime.
        RecipientsGrid.IsReadOnly = isSending;
    }

    private void Refresh(bool showStatus)
    {
        if (viewModel is null) return;
        try
        {
            viewModel.Refresh();
            StatusText.Text = showStatus ? ResWindow.Refreshed : string.Empty;
        }
        catch (Exception exception)
        {
            // Refresh errors are caught here, so neither Configure nor the refresh button throws
            // them. The lists keep their previous contents.
            ReportFailure(nameof(Refresh), ResWindow.RefreshFailed, exception);
        }
    }

    private void OnPreferenceSaveFailed(Exception exception)
    {
        // Passed to the view model as its save-failure callback, and reported under the service
        // method's name.
        ReportFailure(nameof(TraceabilityReportSettingsService.SetReceiveReport), ResWindow.SaveFailed, exception);
    }

    private void ReportFailure(string operation, string message, Exception exception)
    {
        StatusText.Text = message;
        // A handler receives the full exception. Without a handler, only the operation and the
        // exception type name are traced, not the message.
        if (OperationFailed is not null)
            OperationFailed(this, new TraceabilityReportSettingsOperationFailedEventArgs(operation, exception));
        else
            Trace.TraceError("Valrolor.BaseViews.TraceabilityReportSettingsControl.{0}: {1}",
                operation, exception.GetType().Name);
    }

    /// <summary>Signale un refus d'écriture ou un échec d'envoi.</summary>
    public event EventHandler<TraceabilityReportSettingsOperationFailedEventArgs>? OperationFailed;

    /// <summary>Recharge les utilisateurs et les traçabilités sans modifier leurs enregistrements.</summary>
    private void Refresh_Click(object sender, RoutedEventArgs e)
    {
        // Extra guard in addition to the disabled button.
        if (isSending) return;
        Refresh(showStatus: true);
    }

    /// <summary>Déclenche l'envoi du test vers les adresses des utilisateurs listés.</summary>
    private async void SendTestReport_Click(object sender, RoutedEventArgs e)
    {
        // Ignores clicks during a send or before Configure has run.
        if (isSending || viewModel is null || sendTestReport is null) return;
        // Set before the first await, so a second click that arrives while this send runs returns
        // at the guard above.
        isSending = true;
        UpdateActions();
        StatusText.Text = ResWindow.Sending;
        try
        {
            // The mail of every listed user is sent, whatever their ReceiveTraceabilityReports
            // value. Rows without a mail contribute an empty string.
            var recipients = viewModel.Users
                .Select(user => user.Mail)
                .ToArray();
            await sendTestReport(recipients);
            StatusText.Text = string.Empty;
        }
        catch (OperationCanceledException)
        {
            // A cancelled send only clears the status and is not reported as a failure.
            StatusText.Text = string.Empty;
        }
        catch (Exception exception)
        {
            ReportFailure(nameof(SendTestReport_Click), ResWindow.SendFailed, exception);
        }
        finally
        {
            // Reset in finally, so the controls are re-enabled whatever the outcome.
            isSending = false;
            UpdateActions();
        }
    }
}
/// <summary>Renseigne le contexte d'un échec non déclenché par l'application hôte.</summary>
public sealed class TraceabilityReportSettingsOperationFailedEventArgs : EventArgs
{
    /// <summary>
    /// Internal, so only this assembly creates it. Operation holds the nameof of the failing
    /// member: Refresh, SetReceiveReport or SendTestReport_Click.
    /// </summary>
    internal TraceabilityReportSettingsOperationFailedEventArgs(string operation, Exception exception)
    {
        Operation = operation;
        Exception = exception;
    }

    public string Operation { get; }
    public Exception Exception { get; }
}
