using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CoreToolKit.IO;
using CoreToolKit.UsersManagement;

namespace Valrolor.Core.TraceabilityReports;

/// <summary>
/// Keeps, per user of a <see cref="ManageUsers"/> store, whether the traceability report is mailed
/// to them. The choices are saved as a JSON object (user id -> bool) in the given file.
/// </summary>
public sealed class TraceabilityReportSettingsService
{
    private readonly object sync = new();
    private readonly string filePath;
    private readonly Dictionary<string, bool> receivers;

    /// <param name="filePath">JSON file holding the choices; it is created on the first save.</param>
    public TraceabilityReportSettingsService(string filePath)
    {
        this.filePath = filePath ?? throw new ArgumentNullException(nameof(filePath));
        receivers = File.Exists(filePath)
            ? Serializer.DeserializeJson<Dictionary<string, bool>>(File.ReadAllText(filePath))
                ?? throw new InvalidDataException(Serializer.LastError)
            : new Dictionary<string, bool>();
    }

    /// <summary>
    /// Adds the users not known yet (they receive nothing until chosen) and forgets the removed ones.
    /// </summary>
    public void SynchronizeUsers(ManageUsers users)
    {
        ArgumentNullException.ThrowIfNull(users);
        var ids = users.get_UsersList().Select(user => user.Id).ToHashSet(StringComparer.Ordinal);
        lock (sync)
        {
            var changed = receivers.Keys.Where(id => !ids.Contains(id)).ToList().Count(receivers.Remove) > 0;
            foreach (var id in ids.Where(id => !receivers.ContainsKey(id)))
            {
                receivers[id] = false;
                changed = true;
            }
            if (changed) Save();
        }
    }

    /// <summary>Users with a mail address, ordered by id.</summary>
    public IReadOnlyList<ManageUsers.User> GetUsersWithMail(ManageUsers users)
    {
        ArgumentNullException.ThrowIfNull(users);
        return users.get_UsersList()
            .Where(user => !string.IsNullOrWhiteSpace(user.Infos?.Mail))
            .OrderBy(user => user.Id, StringComparer.Ordinal)
            .ToArray();
    }

    public bool ShouldReceiveReport(string userId)
    {
        lock (sync) return userId != null && receivers.TryGetValue(userId, out var receive) && receive;
    }

    /// <summary>Records the choice and saves it at once; a failed save leaves the previous choice.</summary>
    public void SetReceiveReport(string userId, bool receiveReport)
    {
        ArgumentNullException.ThrowIfNull(userId);
        lock (sync)
        {
            var known = receivers.TryGetValue(userId, out var previous);
            receivers[userId] = receiveReport;
            try { Save(); }
            catch
            {
                if (known) receivers[userId] = previous; else receivers.Remove(userId);
                throw;
            }
        }
    }

    private void Save() => Serializer.SerializeJsonAtomic(receivers, filePath);
}
