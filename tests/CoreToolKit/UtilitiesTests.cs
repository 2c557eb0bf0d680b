/*
 * Checks the CoreToolKit utilities by round trips and known answers: config file encryption, AES
 * with DSA signatures, RSA content signatures, deep cloning, snapshot undo and redo, three-way
 * values, Timer restart and abort, input checks, phone number normalisation and barcode check
 * digits. Being in TimingCollection keeps its timer tests from running in parallel with the other
 * timing-sensitive tests in that collection.
 */
using System.Security.Cryptography;
using System.Text;
using CoreToolKit.Utilities;
using CoreToolKit.Validation;
using Timer = CoreToolKit.Utilities.Timer;

namespace Program.Tests.CoreToolKit;

[Collection(TimingCollection.Name)]
public class UtilitiesTests
{
    [Fact] // config files (AES + DSA), on disk and in memory
    public void Security_ConfigFilesDecryptBackToTheirValues()
    {
        using var dir = new TempDir();
        string path = dir.Path + Path.DirectorySeparatorChar;
        var built = Security.BuildEncryptedConfigFiles(path);
        var read = Security.DecryptConfigFiles(path);
        Assert.Equal(built.Password_Clear, read.Password_Clear);
        // The decrypted config gives back the AES key and IV in its DataSource and DB_Name fields,
        // so the test compares them in that pairing.
        Assert.Equal((built.AesKey, built.AesIV), (read.DataSource, read.DB_Name));
        var bytes = Security.BuildEncryptedConfigBytes();
        Assert.Equal(bytes.Password_Clear, Security.DecryptConfigBytes(bytes.ConfigFileBytes, bytes.DBConfigFileBytes).Password_Clear);
        // An empty DB config blob must raise InvalidDataException instead of producing a partial
        // result.
        Assert.Throws<InvalidDataException>(() => Security.DecryptConfigBytes(bytes.ConfigFileBytes, Array.Empty<byte>()));
    }

    [Fact] // AES + DSA signature, ciphertexts of 100 bytes and more included
    public void Encryption_SignedAesRoundTripsAndRejectsOtherKey()
    {
        var (privateKey, publicKey) = Encryption.GenerateNewDSAKeys();
        var (key, iv) = Encryption.GenerateAESKeyAndIV();
        // Both the short text and the 150-character one must decrypt back when the right public
        // key is given.
        foreach (var text in new[] { "court", new string('x', 150) })
            Assert.Equal(text, Encryption.Decrypt(Encryption.EncryptInAes(text, key, iv, privateKey), publicKey, key, iv));
        // With another pair's public key the signature check fails, and Decrypt returns an empty
        // string instead of throwing.
        Assert.Equal("", Encryption.Decrypt(Encryption.EncryptInAes("court", key, iv, privateKey), Encryption.GenerateNewDSAKeys().publicXMLKey, key, iv));
        // The accented text checks that the password-based round trip keeps non-ASCII characters.
        Assert.Equal("données", Encryption.DecryptWithPassword(Encryption.EncryptWithPassword("données", "pw"), "pw"));
        Assert.Equal("p@ss", Encryption.DecryptString(Encryption.CryptString("p@ss", key, iv), key, iv));
    }

    [Fact] // RSA signature
    public void RsaContentSignature_VerifiesSignedContentOnly()
    {
        using var rsa = RSA.Create(3072);
        var content = Encoding.UTF8.GetBytes("rapport");
        var signature = RsaContentSignature.Sign(content, rsa);
        Assert.True(RsaContentSignature.Verify(content, signature, rsa));
        Assert.False(RsaContentSignature.Verify(Encoding.UTF8.GetBytes("rapporT"), signature, rsa));
        Assert.Equal(64, RsaContentSignature.GetKeyId(rsa).Length);
        using var weak = RSA.Create(2048);
        // Sign accepts the 3072-bit key above but refuses a 2048-bit one with ArgumentException.
        Assert.Throws<ArgumentException>(() => RsaContentSignature.Sign(content, weak));
    }

    /// <summary>
    /// Test graph type: Parent makes a cycle back to the root, and Counts is get-only with a
    /// case-insensitive comparer, the two cases the cloner has to handle.
    /// </summary>
    public sealed class Node { public string Name { get; set; } = ""; public List<Node> Children { get; set; } = new(); public Node? Parent { get; set; } public Dictionary<string, int> Counts { get; } = new(StringComparer.OrdinalIgnoreCase); }

    [Fact] // deep clone and snapshot history
    public void DeepCloneAndSnapshotHistory()
    {
        var root = new Node { Name = "root" };
        root.Children.Add(new Node { Name = "child", Parent = root });
        var copy = ObjectDeepCloner.DeepClone(root);
        Assert.NotSame(root.Children[0], copy.Children[0]);
        Assert.Same(copy, copy.Children[0].Parent); // cycle kept inside the copy
        root.Counts["Vis"] = 3;
        Assert.Equal(3, ObjectDeepCloner.DeepClone(root).Counts["vis"]); // read-only member copied, with its comparer

        // Starts at "a" with capacity 2; recording b and then c leaves only b and c held, with c
        // current.
        var history = new SnapshotHistory<string>("a", 2);
        history.Record("b");
        history.Record("c");
        // Undo steps from c back to b, and b is now the oldest state held.
        Assert.Equal("b", history.Undo());
        Assert.False(history.CanUndo); // capacity 2 dropped "a"
        Assert.Equal("c", history.Redo());
        // After Redo returns c, nothing is left to redo, and a further Redo throws.
        Assert.Throws<InvalidOperationException>(() => history.Redo());
        // Base b, left l, right b: only the left side changed, so l is proposed; on the next line
        // both sides differ from each other, so there is no value to propose and reading it
        // throws.
        Assert.Equal("l", new ThreeWayValue<string>("b", "l", "b").ProposedValue);
        Assert.Throws<InvalidOperationException>(() => new ThreeWayValue<string>("b", "l", "r").ProposedValue);
    }

    [Fact] // timer: a reused timer waits a full interval again; Abort cancels the tick
    public void Timer_RestartsOnEveryStartAndAbortCancels()
    {
        var timer = new Timer { Interval = TimeSpan.FromMilliseconds(300) };
        using var ticks = new SemaphoreSlim(0);
        timer.Tick += () => ticks.Release();
        timer.Start();
        Assert.True(ticks.Wait(5000));
        // Waits for the run to finish after its tick; the sleep below covers the rest of the
        // loop's exit.
        SpinWait.SpinUntil(() => !timer.IsRunning, 2000);
        Thread.Sleep(50); // lets the finished run loop end before the restart
        var clock = System.Diagnostics.Stopwatch.StartNew();
        timer.Start();
        Assert.True(ticks.Wait(5000));
        // 250 ms against a 300 ms interval leaves room for clock granularity; a timer that kept
        // its first start time would tick almost at once.
        Assert.True(clock.ElapsedMilliseconds >= 250, "a reused timer waits a full interval again");
        SpinWait.SpinUntil(() => !timer.IsRunning, 2000);
        Thread.Sleep(50);
        timer.Start();
        timer.Abort();
        // No tick within 600 ms, twice the interval, after Abort follows Start at once.
        Assert.False(ticks.Wait(600));
    }

    [Fact] // timer: Start right after Abort runs again, also while the aborted run is still in its Tick
    public void Timer_StartsAgainRightAfterAbort()
    {
        // With a 1000 ms interval, the first run can't tick before the Abort 50 ms later.
        var timer = new Timer { Interval = TimeSpan.FromMilliseconds(1000) };
        using var ticks = new SemaphoreSlim(0);
        int count = 0;
        // The first tick aborts its own run and then stays in Tick for 300 ms, so the Start below
        // comes while that aborted run is still inside its handler.
        timer.Tick += () => { if (++count == 1) { timer.Abort(); } ticks.Release(); Thread.Sleep(300); };
        timer.Start();
        Thread.Sleep(50);
        timer.Abort();
        // Start right after Abort must begin a run that the Abort just issued does not cancel.
        timer.Start();
        Assert.True(ticks.Wait(5000), "Start right after Abort runs again");
        // Called as soon as the first tick is released, while that tick is still sleeping.
        timer.Start();
        Thread.Sleep(500); // the first run ends while the new one waits
        timer.Abort();
        // 1500 ms is longer than the interval, so any run still alive would have ticked.
        Assert.False(ticks.Wait(1500), "Abort still stops the new run");
    }

    [Fact] // checks
    public void Check_NumbersEmailsAndDirectories()
    {
        Assert.True(Check.IsNumeric("42"));
        // The decimal point makes the string non-numeric.
        Assert.False(Check.IsNumeric("4.2"));
        Assert.True(Check.IsValidEmail("jean@exemple.fr"));
        // A domain with non-ASCII letters is accepted; on the next lines a domain without a dot is
        // refused.
        Assert.True(Check.IsValidEmail("jean@société.fr"));
        Assert.False(Check.IsValidEmail("jean@exemple"));
        Assert.True(Check.IsValidDirectoryPath(Path.GetTempPath()));
        // An empty string is not a valid directory path.
        Assert.False(Check.IsValidDirectoryPath(""));
    }

    [Fact]
    public void PhoneNumbersAndBarcodes()
    {
        // A national-format number with default region FR is normalised to E.164, and the region
        // is reported back.
        Assert.True(PhoneNumberService.TryNormalize("01 42 68 53 00", "FR", out var e164, out var region));
        Assert.Equal(("+33142685300", "FR"), (e164, region));
        // With an international prefix no default region is needed; the region comes from the
        // number itself.
        Assert.True(PhoneNumberService.TryNormalize("+1 650-253-0000", "", out e164, out region));
        Assert.Equal("US", region);
        // Too few digits fails, and so does the unknown region ZZ on the next line.
        Assert.False(PhoneNumberService.TryNormalize("01 42", "FR", out _, out _));
        Assert.False(PhoneNumberService.TryNormalize("0142685300", "ZZ", out _, out _));
        Assert.Equal(33, PhoneNumberService.GetCallingCode("FR"));
        Assert.True(BarcodeIdentifier.IsValid("4006381333931", "EAN13"));
        // Only the last digit differs from the valid code above, so the check digit no longer
        // matches.
        Assert.False(BarcodeIdentifier.IsValid("4006381333932", "EAN13"));
        Assert.True(BarcodeIdentifier.IsValid("00012345600012", "GTIN14"));
        // A control character is not accepted as Code128 content.
        Assert.False(BarcodeIdentifier.IsValid("ABC\u0001", "Code128"));
    }
}
