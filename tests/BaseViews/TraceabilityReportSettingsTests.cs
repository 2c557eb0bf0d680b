/*
 * Exercises the traceability report settings view model through plain delegates for the user
 * store, the source list and the preview text, plus a no-op callback, so no WPF is needed. Each
 * test builds users and event-mode sources under its own temporary folder, calls Refresh, and
 * checks the listed users and sources against the choices saved by
 * TraceabilityReportSettingsService. The second test makes the source delegate throw, to show that
 * a failed Refresh leaves the earlier lists in place.
 */
using CoreToolKit.UsersManagement;
using Valrolor.BaseViews.TraceabilityReports;
using Valrolor.Core.TraceabilityReports;
using Valrolor.Data;

namespace Program.Tests.BaseViews;

/// <summary>
/// Traceability report settings through the view model the control refreshes, without WPF.
/// </summary>
public sealed class TraceabilityReportSettingsTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own folder, and Dispose
    /// deletes it with everything written inside.
    /// </summary>
    private readonly string folder = Directory.CreateTempSubdirectory("baseviews-").FullName;

    public void Dispose() => Directory.Delete(folder, true);

    private ManageUsers Users()
    {
        var users = new ManageUsers(Path.Combine(folder, "users"));
        users.AddUser("bob", new ManageUsers.UserInfos { Password = "Abcdef1!Xyz9", Mail = "bob@example.org" });
        users.AddUser("alice", new ManageUsers.UserInfos { Password = "Abcdef1!Xyz9", Mail = "alice@example.org" });
        // Carl has no mail, so Refresh leaves him out of Users even though he exists in the store.
        users.AddUser("carl", new ManageUsers.UserInfos { Password = "Abcdef1!Xyz9" });
        return users;
    }

    private Traceability<int> Source(string name, int records)
    {
        // Each TriggerEvent in Event mode stores one record, so RecordsCount later equals the
        // records argument.
        var source = new Traceability<int>(Path.Combine(folder, name, "records.ndjson")) { Name = name, Mode = TraceabilityMode.Event, Value = 7 };
        for (var i = 0; i < records; i++) source.TriggerEvent();
        return source;
    }

    [Fact]
    public void Refresh_lists_mail_recipients_with_their_choice_and_the_sources()
    {
        var file = Path.Combine(folder, "receivers.json");
        var service = new TraceabilityReportSettingsService(file);
        service.SetReceiveReport("alice", true);
        var users = Users();
        // The sources are given as B then A, and the names are expected back as A then B, so
        // Refresh sorts sources by name.
        ITraceabilitySource[] sources = [Source("B", 0), Source("A", 2)];
        var model = new TraceabilityReportSettingsViewModel(service, () => users, () => sources,
            (source, _) => source.Name == "A" ? new string('x', 1500) : "short", _ => { });

        model.Refresh();

        Assert.Equal(["alice", "bob"], model.Users.Select(user => user.UserId));
        Assert.Equal([true, false], model.Users.Select(user => user.ReceiveTraceabilityReports));
        Assert.Equal("alice@example.org", model.Users[0].Mail);
        Assert.False(service.ShouldReceiveReport("carl"));
        Assert.Equal(["A", "B"], model.TraceabilitySources.Select(source => source.Name));
        Assert.Equal(2, model.TraceabilitySources[0].RecordsCount);
        // The 1500-character preview comes back as its first 1200 characters, then a newline and
        // "...", while the short one is left whole.
        Assert.Equal(new string('x', 1200) + Environment.NewLine + "...", model.TraceabilitySources[0].CurrentDataPreview);
        Assert.Equal("short", model.TraceabilitySources[1].CurrentDataPreview);

        // A user removed from the store loses the choice once refreshed.
        users.RemoveUser("alice");
        model.Refresh();
        // A fresh service reading the same file shows that the dropped choice was written to disk.
        Assert.False(new TraceabilityReportSettingsService(file).ShouldReceiveReport("alice"));
    }

    [Fact]
    public void Refresh_keeps_the_shown_lists_when_a_source_fails()
    {
        var service = new TraceabilityReportSettingsService(Path.Combine(folder, "receivers.json"));
        var users = Users();
        var fail = false;
        ITraceabilitySource[] sources = [Source("A", 1)];
        var model = new TraceabilityReportSettingsViewModel(service, () => users,
            () => fail ? throw new IOException("offline") : sources, (_, _) => "preview", _ => { });
        model.Refresh();

        fail = true;
        Assert.Throws<IOException>(model.Refresh);

        Assert.Equal(2, model.Users.Count);
        Assert.Equal("A", Assert.Single(model.TraceabilitySources).Name);
    }
}
