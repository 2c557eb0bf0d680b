using System.Security.Cryptography;
using CoreToolKit.UsersManagement;
using Valrolor.Core.TraceabilityReports;

namespace Program.Tests.ValrolorTests;

public sealed class TraceabilityReportSettingsServiceTests : IDisposable
{
    private readonly string dir = Directory.CreateTempSubdirectory("valrolor-report").FullName;

    public void Dispose() => Directory.Delete(dir, true);

    private static ManageUsers Users(params (string Id, string Mail)[] users)
    {
        var manager = new ManageUsers(_ => { }, Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)),
            Convert.ToBase64String(RandomNumberGenerator.GetBytes(16)), UserDataSerializationFormat.DataContract);
        manager.SetRulesPassword(new ManageUsers.PasswordRules(false, 4, 0, 0, TimeSpan.FromDays(365)));
        foreach (var (id, mail) in users)
            manager.AddUser(id, new ManageUsers.UserInfos { Password = "Kx9-mPq4w", Mail = mail });
        return manager;
    }

    [Fact]
    public void ChoicesFollowTheUsers_AndAreKeptInTheFile()
    {
        var file = Path.Combine(dir, "report.json");
        var users = Users(("bob", "bob@example.org"), ("alice", "alice@example.org"), ("carl", ""));
        var service = new TraceabilityReportSettingsService(file);
        service.SynchronizeUsers(users);

        Assert.Equal(["alice", "bob"], service.GetUsersWithMail(users).Select(user => user.Id));
        Assert.False(service.ShouldReceiveReport("alice"));
        service.SetReceiveReport("alice", true);
        service.SetReceiveReport("bob", true);

        // A user removed from the store loses the choice once synchronized.
        var reloaded = new TraceabilityReportSettingsService(file);
        Assert.True(reloaded.ShouldReceiveReport("alice"));
        reloaded.SynchronizeUsers(Users(("alice", "alice@example.org")));
        Assert.False(new TraceabilityReportSettingsService(file).ShouldReceiveReport("bob"));
        Assert.True(new TraceabilityReportSettingsService(file).ShouldReceiveReport("alice"));
    }
}
