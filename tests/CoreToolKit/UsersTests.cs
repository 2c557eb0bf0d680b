/*
 * Exercises ManageUsers end to end, each test with its own temporary directory and a fresh AES key
 * and IV. It covers adding users under password rules, groups, login and lockout, auto-disconnect,
 * export and import of the store, and host-held persistence through events. Most tests build a
 * store, then open another ManageUsers on the same directory and key to show that the data was
 * read back from storage, and that a wrong key or a bad archive leaves the existing store
 * readable. The last two tests cover the standalone PasswordHash and ResourceAccessPolicy helpers.
 * The class joins TimingCollection, so xUnit does not run it in parallel with the other
 * timing-sensitive tests in that collection.
 */
using System.Runtime.Serialization;
using CoreToolKit.IO;
using CoreToolKit.UsersManagement;
using CoreToolKit.Utilities;
using static CoreToolKit.UsersManagement.ManageUsers;

namespace Program.Tests.CoreToolKit;

[Collection(TimingCollection.Name)]
public class UsersTests
{
    /// <summary>
    /// The valid password used throughout; it must pass the default rules, because alice is added
    /// with it before any rules are set.
    /// </summary>
    const string Password = "Vert!Soleil9";

    /// <summary>
    /// Each call gives a new key and IV; the wrong-key tests rely on two calls giving stores that
    /// can't read each other.
    /// </summary>
    static (string Key, string IV) Keys() => Encryption.GenerateAESKeyAndIV();

    [Fact] // file mode: users, groups, login, persistence (BinaryFormatter + AES)
    public void FileMode_UsersAndGroupsPersistAndLogIn()
    {
        using var dir = new TempDir();
        var (key, iv) = Keys();
        // The constructor creates or loads the store under dir.Path, which is where the
        // Bin/AppData_U.bin file checked below is written.
        var users = new ManageUsers(dir.Path, key, iv);
        users.AddUser("alice", new UserInfos { Password = Password, Group = new List<string> { "ops" } }); // default rules on a new store
        Assert.Equal(Status.IsAdded, users.UserStatus);
        // "short" fails the default rules, so bob is not added; UserStatus reports the refusal and
        // ResultCheckPassword gives the reason.
        users.AddUser("bob", new UserInfos { Password = "short" });
        Assert.Equal(Status.PasswordDenied, users.UserStatus);
        Assert.Equal(EnumPasswordCheck.TooShort, users.ResultCheckPassword);
        users.AddUser("carol", new UserInfos { Password = Password }, null); // null rules: those applied before
        Assert.Equal(Status.IsAdded, users.UserStatus);
        users.AddGroup("ops", new GroupSettings { Privileges = new List<string> { "write" } });
        Assert.True(File.Exists(Path.Combine(dir.Path, "Bin", "AppData_U.bin")));

        // A second instance with the same key reads what the first one wrote, so the asserts below
        // check stored data, not in-memory state.
        var reloaded = new ManageUsers(dir.Path, key, iv);
        // Given a group name, get_UsersList returns only members of that group; only alice was put
        // in ops, carol was not.
        Assert.Equal("alice", Assert.Single(reloaded.get_UsersList("ops")).Id);
        Assert.Single(reloaded.GroupsList);
        // A wrong password is refused first, then the right one succeeds on the same instance.
        Assert.False(reloaded.Connect("alice", "Wrong!Pass9"));
        Assert.True(reloaded.Connect("alice", Password));
        Assert.Equal("alice", reloaded.CurrentUser.Id);
        // The new password is stored at once: a third instance opened from disk accepts it.
        reloaded.ChangePassword("alice", "Neuf#Mot2passe");
        Assert.Equal(Status.Completed, reloaded.UserStatus);
        Assert.True(new ManageUsers(dir.Path, key, iv).Connect("alice", "Neuf#Mot2passe"));
    }

    [Fact] // lockout
    public void Login_LocksAfterTooManyAttemptsUntilUnlocked()
    {
        using var dir = new TempDir();
        var (key, iv) = Keys();
        // Lockout checking is on only because EnableCheckLoginAttemps is set; with
        // MaxLoginAttempts at 1, the three bad guesses go past the limit.
        var users = new ManageUsers(dir.Path, key, iv) { EnableCheckLoginAttemps = true, MaxLoginAttempts = 1 };
        users.AddUser("alice", new UserInfos { Password = Password });
        for (int i = 0; i < 3; i++) Assert.False(users.Connect("alice", "Bad!Guess42"));
        // Once the account is locked, even the right password is refused, and the flag is kept on
        // the user's Infos.
        Assert.False(users.Connect("alice", Password));
        Assert.True(users.get_UsersList().Single().Infos.AccountLocked);
        // UnlockUser clears the flag, so the same instance accepts the password again.
        users.UnlockUser("alice");
        Assert.True(users.Connect("alice", Password));
    }

    [Fact] // auto-disconnect, also after a second login (timer restarts from zero)
    public void AutoDisconnect_FiresAfterDelayOnEveryLogin()
    {
        using var dir = new TempDir();
        var (key, iv) = Keys();
        var users = new ManageUsers(dir.Path, key, iv);
        // TimeBeforeDisconnect is set per user; 400 ms keeps the test short but leaves time to see
        // the connected state.
        users.AddUser("alice", new UserInfos { Password = Password, TimeBeforeDisconnect = TimeSpan.FromMilliseconds(400) });
        // Released by each disconnect event, which comes from the timer thread, so the test can
        // wait with a timeout instead of sleeping a fixed time.
        using var disconnected = new SemaphoreSlim(0);
        users.UserDisconnected += (_, _) => disconnected.Release();
        Assert.True(users.Connect("alice", Password));
        Assert.True(disconnected.Wait(5000));
        // UserDisconnected is raised on the timer's thread just before the user is cleared and the
        // tick returns: the next login waits for both.
        Assert.True(SpinWait.SpinUntil(() => users.CurrentUser.Id == "", 5000));
        // The extra 50 ms lets the timer loop that cleared the user finish before Connect starts
        // it again.
        Thread.Sleep(50);
        Assert.True(users.Connect("alice", Password));
        // 150 ms after the second login is well under 400 ms: if the timer kept its old start or
        // fired at once, this wait would succeed and the assert would fail.
        Assert.False(disconnected.Wait(150));
        Assert.Equal("alice", users.CurrentUser.Id);
        // The second login still ends after its own full delay.
        Assert.True(disconnected.Wait(5000));
        Assert.True(SpinWait.SpinUntil(() => users.CurrentUser.Id == "", 5000));
    }

    [Fact] // export / import
    public void ExportImport_RestoresUserData()
    {
        using var dir = new TempDir();
        var (key, iv) = Keys();
        string store = dir.Sub("store"), export = dir.Sub("export");
        var users = new ManageUsers(store, key, iv);
        users.AddUser("alice", new UserInfos { Password = Password });
        Assert.Equal(ResultImportExportData.Success, users.ExportUserData(dir.Sub("early"), "zip!pw")); // no rules nor groups saved yet
        // Rules are set after the first export, so only the second archive carries MinSize 10,
        // which the import must bring back.
        users.SetRulesPassword(new PasswordRules { MinSize = 10 });
        Assert.Equal(ResultImportExportData.Success, users.ExportUserData(export, "zip!pw"));
        string archive = Path.Combine(export, "Export_UserData.zip");
        Assert.True(new FileInfo(archive).Length > 0);
        // The store is now empty, so alice can only reappear through the import.
        users.RemoveUser("alice");
        Assert.Empty(users.get_UsersList());
        // An empty password can't open the archive; ImportUserData reports BadPassword instead of
        // throwing.
        Assert.Equal(ResultImportExportData.BadPassword, users.ImportUserData(archive, ""));
        Assert.Equal(ResultImportExportData.Success, users.ImportUserData(archive, "zip!pw"));
        Assert.Equal("alice", users.get_UsersList().Single().Id);
        Assert.Equal(10, users.GlobalPasswordRules.MinSize);
        // Subscribed after the import, so one added user must give exactly one call even though
        // the store was set up a second time.
        int changes = 0;
        users.UserChanged += (_, _) => changes++;
        users.AddUser("bob", new UserInfos { Password = Password });
        Assert.Equal(1, changes); // forwarded once, although the import initialised the store again
    }

    [Fact] // a store that can't be read stops the start instead of being overwritten
    public void FileMode_UnreadableStoreIsNotOverwritten()
    {
        using var dir = new TempDir();
        var (key, iv) = Keys();
        var (otherKey, otherIv) = Keys();
        // Creates a store under key and iv with one user, so there is a file that otherKey can't
        // decrypt.
        new ManageUsers(dir.Path, key, iv).AddUser("alice", new UserInfos { Password = Password });
        // Opening with the other key must throw; the next line reopens with the right key to show
        // the file was left as it was.
        Assert.ThrowsAny<Exception>(() => new ManageUsers(dir.Path, otherKey, otherIv));
        Assert.True(new ManageUsers(dir.Path, key, iv).Connect("alice", Password));
    }

    [Fact] // import keeps the store when the archive lacks a file or was made with another key
    public void Import_IncompleteOrForeignArchiveKeepsTheStore()
    {
        using var dir = new TempDir();
        var (key, iv) = Keys();
        var (otherKey, otherIv) = Keys();
        string store = dir.Sub("store"), partial = dir.Sub("partial"), foreign = dir.Sub("foreign");
        var users = new ManageUsers(store, key, iv);
        users.AddUser("alice", new UserInfos { Password = Password });
        // The partial folder holds only a copy of the users file, under the name File1, so the
        // archive lacks the other files an import needs.
        File.Copy(Path.Combine(store, "Bin", "AppData_U.bin"), Path.Combine(partial, "File1"));
        // Zipped with the same password as the import below, so the failure comes from the
        // content, not from the password.
        Zip.ZipFolderWithPassword(partial, Path.Combine(dir.Path, "partial.zip"), "zip!pw");
        Assert.Equal(ResultImportExportData.Fail, users.ImportUserData(Path.Combine(dir.Path, "partial.zip"), "zip!pw"));
        // A complete export, but made from a store that uses otherKey, so its data can't be read
        // with key.
        new ManageUsers(dir.Sub("other"), otherKey, otherIv).ExportUserData(foreign, "zip!pw");
        Assert.Equal(ResultImportExportData.Fail, users.ImportUserData(Path.Combine(foreign, "Export_UserData.zip"), "zip!pw"));
        // Reopening from disk shows that neither failed import touched the store.
        Assert.True(new ManageUsers(store, key, iv).Connect("alice", Password));
    }

    [Fact] // access lists: restored objects take items, the owner's dereference event removes them
    public void AccessLists_RestoredObjectsAndDereferenceEvent()
    {
        using var dir = new TempDir();
        var (key, iv) = Keys();
        // The group is saved and then loaded by a second instance, so the Infos used below belong
        // to an object restored from storage.
        new ManageUsers(dir.Path, key, iv).AddGroup("ops", new GroupSettings());
        var group = Assert.Single(new ManageUsers(dir.Path, key, iv).GroupsList).Infos;
        // The user goes through DataContractSerializer, which builds objects without running their
        // constructors; its access lists must still work after that.
        var dcs = new DataContractSerializer(typeof(UserInfos));
        using var ms = new MemoryStream();
        dcs.WriteObject(ms, new UserInfos());
        ms.Position = 0;
        var user = (UserInfos)dcs.ReadObject(ms)!;
        // One event field shared by all three calls: each Add takes it by ref and leaves it
        // non-null, so raising it once reaches every list.
        EventHandler? gone = null;
        group.AddAccessDenied("screen", ref gone);
        user.AddAccessDenied("screen", ref gone);
        user.AddAccessAuthorized("report", ref gone);
        Assert.Single(user.AccessAuthorized);
        // Raising the owner's event is the only step here that can empty the three lists.
        gone!(null, EventArgs.Empty);
        Assert.Empty(group.AccessDenied);
        Assert.Empty(user.AccessDenied);
        Assert.Empty(user.AccessAuthorized);
    }

    [Fact] // DataContract mode with host-held data
    public void DataContractMode_HostStoresDataAndResetsPassword()
    {
        var (key, iv) = Keys();
        var host = new Dictionary<TypeOfData, string>();
        // Open builds a ManageUsers with no directory: DataToRestore and DataToSave keep all data
        // in the host dictionary, and a type not yet saved restores as an empty string.
        ManageUsers Open() => new ManageUsers(m =>
        {
            m.DataToRestore += (TypeOfData type, out string data) => data = host.GetValueOrDefault(type, "");
            m.DataToSave += (type, data) => host[type] = data;
        }, key, iv, UserDataSerializationFormat.DataContract);
        var users = Open();
        users.AddUser("alice", new UserInfos { Password = Password });
        users.AddUser("bob", new UserInfos { Password = Password });
        // The saved user table is a single string that begins with this prefix; each later Open
        // reads it back from the dictionary.
        Assert.StartsWith("CTKDC1|users|", host[TypeOfData.User]);
        var again = Open(); // the host holds the whole table: every change hands it whole
        Assert.True(again.Connect("alice", Password));
        // Saving only bob from another instance must still write the whole table; the next Open
        // checks that alice survived.
        again.SaveUser(again.get_UsersList().Single(u => u.Id == "bob"));
        Assert.True(Open().Connect("alice", Password));
        // ResetExternalPassword sets a new password without the old one and saves it to the host,
        // as the fresh Open below shows.
        Assert.True(again.ResetExternalPassword("alice", "Autre#Secret7"));
        Assert.True(Open().Connect("alice", "Autre#Secret7"));
        // bob is not changed by alice's reset.
        Assert.True(Open().Connect("bob", Password));
        using var dir = new TempDir();
        Assert.Throws<InvalidOperationException>(() => new ManageUsers(dir.Path, key, iv).ResetExternalPassword("alice", "x")); // file mode refuses it
    }

    [Fact] // password hash
    public void PasswordHash_VerifiesOnlyTheRightPassword()
    {
        // Create returns one text record; Verify needs only the password and that record.
        string record = PasswordHash.Create("s3cret!");
        Assert.True(PasswordHash.Verify("s3cret!", record));
        // Case matters: changing one letter makes verification fail.
        Assert.False(PasswordHash.Verify("S3cret!", record));
        // The record contains the segment "$600000$"; after it is replaced with "$1000$", the
        // right password must no longer verify.
        Assert.False(PasswordHash.Verify("s3cret!", record.Replace("$600000$", "$1000$")));
        // An empty password is refused when the record is created.
        Assert.Throws<ArgumentException>(() => PasswordHash.Create(""));
    }

    [Fact] // resource access policy
    public void ResourceAccessPolicy_ResolvesMostSpecificGrantBySegment()
    {
        var grants = new Dictionary<string, ResourceAccessLevel> { ["plant"] = ResourceAccessLevel.Read, ["plant/line1"] = ResourceAccessLevel.Write };
        // Both plant and plant/line1 are prefixes of plant/line1/press; the longer one,
        // plant/line1, gives Write.
        Assert.Equal(ResourceAccessLevel.Write, ResourceAccessPolicy.Resolve(grants, "plant/line1/press"));
        // Matching is by whole segment: line10 is not the segment line1, so only plant applies and
        // the result is Read.
        Assert.Equal(ResourceAccessLevel.Read, ResourceAccessPolicy.Resolve(grants, "plant/line10"));
        Assert.Equal(ResourceAccessLevel.None, ResourceAccessPolicy.Resolve(grants, "office"));
        // The result is not the highest level: Write on plant loses to Read on the narrower
        // plant/line1.
        Assert.Equal(ResourceAccessLevel.Read, ResourceAccessPolicy.Resolve(new Dictionary<string, ResourceAccessLevel> { ["plant"] = ResourceAccessLevel.Write, ["plant/line1"] = ResourceAccessLevel.Read }, "plant/line1/press")); // the narrower grant decides
        // A leading slash makes the resource path invalid, and Resolve throws ArgumentException.
        Assert.Throws<ArgumentException>(() => ResourceAccessPolicy.Resolve(grants, "/plant"));
        // 42 is not a defined level and sits under the unrelated key x, yet resolving plant
        // throws, so grants other than the matching ones are checked too.
        grants["x"] = (ResourceAccessLevel)42;
        Assert.Throws<ArgumentOutOfRangeException>(() => ResourceAccessPolicy.Resolve(grants, "plant"));
    }
}
