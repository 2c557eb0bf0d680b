/*
 * Holds the view models behind the traceability report settings control. The settings view model
 * reads users and traceability sources through delegates each time Refresh runs, and replaces the
 * contents of its two observable lists with fresh rows. Recipient rows write a changed check box
 * through SavePreference, which reports any failure to a callback and returns false so the row
 * keeps its previous value. Source rows are fixed snapshots with a shortened preview, and they
 * change only when Refresh replaces them.
 */
namespace Valrolor.BaseViews.TraceabilityReports;

using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System;
using System.Windows.Threading;
using CoreToolKit.UsersManagement;
using Valrolor.Core.TraceabilityReports;
using Valrolor.Data;
using ResWindow = Valrolor.BaseViews.Resources.ResTraceabilityReportSettingsControl;

internal sealed class TraceabilityReportRecipientViewModel(string userId, string displayName, string mail,
    bool receiveTraceabilityReports, Func<string, bool, bool> savePreference) : INotifyPropertyChanged
{
    private readonly Func<string, bool, bool> savePreference = savePreference;
    private bool receiveTraceabilityReports = receiveTraceabilityReports;

    public string UserId { get; } = userId;
    public string DisplayName { get; } = displayName;
    public string Mail { get; } = mail;

    public bool ReceiveTraceabilityReports
    {
        get => receiveTraceabilityReports;
        set
        {
            // An unchanged value skips the save call entirely.
            if (receiveTraceabilityReports == value) return;
            // The field changes only when the save succeeds. On refusal the field keeps its old
            // value, and the notification is posted to the current dispatcher instead of being
            // raised inline, so the bound check box is told to reread the old value after the
            // current write returns.
            if (savePreference(UserId, value))
            {
                receiveTraceabilityReports = value;
                NotifyPreferenceChanged();
            }
            else
                // Restaure la case affichée si le manager refuse l'écriture de sa préférence.
                Dispatcher.CurrentDispatcher.InvokeAsync(NotifyPreferenceChanged, DispatcherPriority.DataBind);
        }
    }

    private void NotifyPreferenceChanged()
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ReceiveTraceabilityReports)));
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}

/// <summary>
/// Projections minimales liées au contrôle réutilisable.
/// </summary>
internal sealed class TraceabilityReportSettingsViewModel(
    TraceabilityReportSettingsService settingsService,
    Func<ManageUsers> getUsers,
    Func<IEnumerable<ITraceabilitySource>> getSources,
    Func<ITraceabilitySource, DateTime, string> buildPreview,
    Action<Exception> onPreferenceSaveFailed)
{
    /// <summary>
    /// Preview length cap in characters, applied by TruncatePreview.
    /// </summary>
    private const int MaximumPreviewLength = 1200;
    /// <summary>
    /// The service and the three data delegates are required, and the constructor throws
    /// ArgumentNullException if any of them is null.
    /// </summary>
    private readonly TraceabilityReportSettingsService settingsService =
        settingsService ?? throw new ArgumentNullException(nameof(settingsService));
    private readonly Func<ManageUsers> getUsers = getUsers
        ?? throw new ArgumentNullException(nameof(getUsers));
    private readonly Func<IEnumerable<ITraceabilitySource>> getSources = getSources
        ?? throw new ArgumentNullException(nameof(getSources));
    private readonly Func<ITraceabilitySource, DateTime, string> buildPreview = buildPreview
        ?? throw new ArgumentNullException(nameof(buildPreview));
    private readonly Action<Exception> onPreferenceSaveFailed = onPreferenceSaveFailed;

    public ObservableCollection<TraceabilityReportRecipientViewModel> Users { get; } = [];
    public ObservableCollection<TraceabilitySourceViewModel> TraceabilitySources { get; } = [];

    /// <summary>
    /// Users are synchronised with the service before recipients are built from the same
    /// ManageUsers instance. Both arrays are fully built before either list is cleared, so an
    /// exception from any delegate or service call leaves the displayed lists unchanged.
    /// </summary>
    internal void Refresh()
    {
        var users = getUsers();
        settingsService.SynchronizeUsers(users);
        // Only users returned by GetUsersWithMail become rows. A null mail is shown as empty, and
        // each check box starts from ShouldReceiveReport.
        var recipients = settingsService.GetUsersWithMail(users)
            .Select(user => new TraceabilityReportRecipientViewModel(user.Id, user.Id, user.Infos.Mail ?? string.Empty,
                settingsService.ShouldReceiveReport(user.Id), SavePreference))
            .ToArray();
        // One timestamp is shared by all previews, so every source is previewed for the same
        // instant.
        var refreshedAt = DateTime.Now;
        // Sources are listed by name, and the record count is taken from GetRecordsForReport at
        // this moment.
        var sources = getSources().OrderBy(source => source.Name)
            .Select(source => new TraceabilitySourceViewModel(source.Name, source.Description,
                source.GetRecordsForReport().Count, TruncatePreview(buildPreview(source, refreshedAt))))
            .ToArray();
        Users.Clear(); foreach (var recipient in recipients) Users.Add(recipient);
        TraceabilitySources.Clear(); foreach (var source in sources) TraceabilitySources.Add(source);
    }

    /// <summary>
    /// For example, a 1500-character preview keeps its first 1200 characters, followed by a new
    /// line and an ellipsis. A preview of 1200 characters or fewer is returned unchanged.
    /// </summary>
    private static string TruncatePreview(string preview)
    {
        if (preview.Length <= MaximumPreviewLength) return preview;
        return preview[..MaximumPreviewLength] + Environment.NewLine + "...";
    }

    /// <summary>
    /// Any exception from the service is passed to onPreferenceSaveFailed and turned into false,
    /// which makes the recipient row keep its old value.
    /// </summary>
    private bool SavePreference(string userId, bool receiveReport)
    {
        try
        {
            settingsService.SetReceiveReport(userId, receiveReport);
            return true;
        }
        catch (Exception exception)
        {
            onPreferenceSaveFailed(exception);
            return false;
        }
    }
}

/// <summary>Projection immuable d'une traçabilité dans les vues WPF.</summary>
internal sealed class TraceabilitySourceViewModel(string name, string description, int recordsCount,
    string currentDataPreview)
{
    /// <summary>
    /// Values are captured once and no change notification is raised, so updates arrive only as new
    /// instances created by Refresh.
    /// </summary>
    public string Name { get; } = name;
    public string Description { get; } = description;
    public int RecordsCount { get; } = recordsCount;
    public string CurrentDataPreview { get; } = currentDataPreview;
}
