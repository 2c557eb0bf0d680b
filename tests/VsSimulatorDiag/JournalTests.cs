/*
 * Tests the diagnostic journal: a new SQLite file created with its tables, resource texts present
 * in both the neutral and English sets, program profiles saved with their tool choices, and the
 * ToolSpec rules that refuse bad profiles. It also covers importing an older-schema journal, first
 * whole and then only its new passes, and deleting trials in one transaction whose ids are not
 * reused. Each test uses a fresh DiagFolder; the Legacy helper writes the older database directly
 * with SQL.
 */
using System.IO;
using System.Threading;
using Microsoft.Data.Sqlite;
using VsSimulatorDiag.Domain;
using VsSimulatorDiag.Resources;
using VsSimulatorDiag.Services;

namespace Program.Tests.VsSimulatorDiag;

// Journal and texts, program profiles, legacy journal import, deleting trials.
public class JournalTests
{
    [Fact]
    public void JournalIsCreatedWithItsTablesAndTextsExistInBothLanguages()
    {
        using var d = new DiagFolder();
        // Opens the journal file at the path DiagFolder gives its Journal. Creating the Journal is
        // enough for the file and its tables to exist.
        using (var db = new SqliteConnection("Data Source=" + Path.Combine(d.Root, "journal", "diagnostic.sqlite")))
        {
            db.Open();
            using var command = db.CreateCommand();
            command.CommandText = "SELECT count(*) FROM sqlite_master WHERE type='table'";
            // SQLite's count(*) comes back from ExecuteScalar as a long, hence 11L.
            Assert.Equal(11L, command.ExecuteScalar());
        }
        Assert.Empty(d.Journal.Trials());
        // Every text the designer names is in the French (neutral) and English resources.
        var english = System.Globalization.CultureInfo.GetCultureInfo("en");
        // The base name is ResDiagnostic's full type name, the same resources the generated
        // properties read.
        var texts = new System.Resources.ResourceManager(typeof(ResDiagnostic).FullName!, typeof(ResDiagnostic).Assembly);
        var french = texts.GetResourceSet(System.Globalization.CultureInfo.InvariantCulture, true, false)!;
        // tryParents is false, so an entry missing from the English set is not filled in from the
        // neutral one and the check below fails.
        var translated = texts.GetResourceSet(english, true, false)!;
        foreach (var property in typeof(ResDiagnostic).GetProperties())
        {
            Assert.NotNull(french.GetString(property.Name));
            Assert.NotNull(translated.GetString(property.Name));
        }
        Assert.Equal("Annuler", ResDiagnostic.Get("Cancel", System.Globalization.CultureInfo.GetCultureInfo("fr")));
        Assert.Equal("Cancel", ResDiagnostic.Get("Cancel", english));
    }

    [Fact]
    public void ProfilesAreSavedWithTheirToolChoices()
    {
        using var d = new DiagFolder();
        // Validate pads each part of "1/2" to four digits, giving "0001/0002", and trims the
        // criterion.
        var tools = ToolSpec.Validate([new ToolSpec { Number = "1/2", Criterion = " Niveau ", ScoreField = "Level" }]);
        // The alias is stored trimmed, as "N".
        var choice = new ToolChoice("Tool[0001][0002]", "0001/0002", "Level") { Alias = " N ", Verdict = "General.Pass", Score = "Level" };
        d.Journal.SaveProfile("1 · P", tools, [choice]);
        d.Journal.SaveProfile("2 · Q", []);

        var profiles = d.Journal.Profiles();
        Assert.Equal(new[] { "1 · P", "2 · Q" }, profiles.Keys);
        var saved = Assert.Single(profiles["1 · P"]);
        Assert.Equal(("0001/0002", "Niveau", "General.Pass", "Level"), (saved.Number, saved.Criterion, saved.VerdictField, saved.ScoreField));
        // AdditionalScores is set to null on the loaded record before comparing, so only the other
        // fields are compared.
        Assert.Equal(new SavedToolChoice("Level", "Level", "N", "General.Pass", "Level"), d.Journal.ToolChoices("1 · P")["0001/0002"] with { AdditionalScores = null });
        // Saving the grid alone keeps the stored choices.
        d.Journal.SaveProfile("1 · P", []);
        Assert.Empty(d.Journal.Profiles()["1 · P"]);
        Assert.Single(d.Journal.ToolChoices("1 · P"));
    }

    [Fact]
    public void InvalidProfilesAreRefused()
    {
        // Refused: a trailing slash, a five-digit number, and a verdict field that is only blank.
        Assert.Throws<InvalidDataException>(() => ToolSpec.Validate([new ToolSpec { Number = "12/" }]));
        Assert.Throws<InvalidDataException>(() => ToolSpec.Validate([new ToolSpec { Number = "10000" }]));
        Assert.Throws<InvalidDataException>(() => ToolSpec.Validate([new ToolSpec { Number = "1", VerdictField = " " }]));
        // "1" and "0001" are the same tool once padded, so the pair counts as a duplicate.
        Assert.Throws<InvalidDataException>(() => ToolSpec.Validate([new ToolSpec { Number = "1" }, new ToolSpec { Number = "0001" }]));
        // The list is split on commas and trimmed, and blanks and repeats are dropped: the first
        // entry becomes the score field and the rest become additional scores.
        var measures = new ToolSpec { Number = "3", MeasureList = " a, b ,a," };
        Assert.Equal("a", measures.ScoreField);
        Assert.Equal(new[] { "b" }, measures.AdditionalScores);
    }

    static void Legacy(string path, params string[] statements)
    {
        // Pooling is off, so disposing the connection releases the file before the journal opens
        // it for import.
        using var db = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path, Pooling = false }.ToString());
        db.Open();
        foreach (var sql in statements)
        {
            using var command = db.CreateCommand();
            command.CommandText = sql;
            command.ExecuteNonQuery();
        }
    }

    [Fact]
    public void LegacyJournalIsImportedOnceAndThenOnlyItsNewPasses()
    {
        using var d = new DiagFolder();
        var legacy = Path.Combine(d.Root, "vm.sqlite");
        // Builds an older journal: one trial with two images and two passes. The first pass holds
        // a tool verdict in its outils JSON and a score; the second has no path and one missed
        // cycle.
        Legacy(legacy,
            "CREATE TABLE essais(id INTEGER, titre TEXT, date TEXT, dossier TEXT, prog TEXT)",
            "CREATE TABLE images(essai INTEGER, chemin TEXT, empreinte TEXT, reference TEXT)",
            "CREATE TABLE passages(essai INTEGER, compteur INTEGER, revision INTEGER, chemin TEXT, verdict TEXT, score REAL, outils TEXT, manques INTEGER, heure TEXT, id INTEGER)",
            "INSERT INTO essais VALUES(4,'ancien','2024-01-02','C:/lot','7 · Bouchons')",
            "INSERT INTO images VALUES(4,'b.png','HB','NG'),(4,'a.png','HA',NULL)",
            "INSERT INTO passages VALUES(4,10,100,'a.png','OK',0.5,'{\"0001\":\"OK\"}',0,'10:00',1),(4,11,101,NULL,'NG',NULL,NULL,1,'10:01',2)");

        // The first import returns 1; importing again with nothing new returns 0.
        Assert.Equal(1, d.Journal.Import(legacy, CancellationToken.None));
        var trial = Assert.Single(d.Journal.Trials());
        Assert.Equal(("ancien", "C:/lot", "7 · Bouchons"), (trial.Name, trial.Folder, trial.Program));
        var data = d.Journal.Load(trial);
        // The images were inserted as b then a, and they load ordered by path.
        Assert.Equal(new[] { "a.png", "b.png" }, data.Images.Select(i => i.Path));
        Assert.Equal("NG", data.Images[1].Reference);
        Assert.Equal(new Measure("OK", null), data.Results[0].Tools["0001"] with { Outputs = null });
        // The pass's separate score column comes back as the Score of tool 0022, which the
        // imported profile lists second with field Level.
        Assert.Equal(0.5, data.Results[0].Tools["0022"].Score);
        Assert.Equal(new[] { "0001", "0022" }, data.Tools.Select(t => t.Number));
        Assert.Equal("Level", d.Journal.Profiles()["7 · Bouchons"][1].ScoreField);

        Assert.Equal(0, d.Journal.Import(legacy, CancellationToken.None));
        Legacy(legacy, "INSERT INTO passages VALUES(4,12,102,'b.png','NG',NULL,'{\"0005\":\"NG\"}',0,'10:02',3)");
        // After a third pass is added to the old file, only that pass is imported. It joins the
        // same trial, and its new tool 0005 is appended after the existing ones.
        Assert.Equal(1, d.Journal.Import(legacy, CancellationToken.None));
        data = d.Journal.Load(Assert.Single(d.Journal.Trials()));
        Assert.Equal(new long[] { 10, 11, 12 }, data.Results.Select(p => p.Count));
        Assert.Equal(new[] { "0001", "0022", "0005" }, data.Tools.Select(t => t.Number));
    }

    [Fact]
    public void DeletedTrialsGoWithTheirPassesAndTheirIdsAreNotReused()
    {
        using var d = new DiagFolder();
        var first = d.Journal.Start("a", "f", "p", [], []);
        var second = d.Journal.Start("b", "f", "p", [], []);
        d.Journal.Append(second.Id, new Passage(1, 1, null, "OK", [], 0, "t"));

        // A trial that no longer matches the list rolls the whole batch back.
        Assert.Throws<InvalidOperationException>(() => d.Journal.DeleteTrials([first, second with { Name = "renamed" }], CancellationToken.None));
        Assert.Equal(2, d.Journal.Trials().Count);

        d.Journal.DeleteTrials([second], CancellationToken.None);
        d.Journal.Compact();
        Assert.Equal(new[] { first.Id }, d.Journal.Trials().Select(t => t.Id));
        // After deleting and compacting, the next trial takes the id after the deleted one rather
        // than reusing it.
        Assert.Equal(second.Id + 1, d.Journal.Start("c", "f", "p", [], []).Id);
    }
}
