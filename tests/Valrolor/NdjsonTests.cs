using Newtonsoft.Json;
using Valrolor.Data;

namespace Program.Tests.ValrolorTests;

public sealed class NdjsonTests : IDisposable
{
    private readonly string dir = Directory.CreateTempSubdirectory("valrolor-ndjson").FullName;

    public void Dispose() => Directory.Delete(dir, true);

    private sealed class Loop
    {
        public Loop Self { get; set; }
    }

    private static string[] ReadShared(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd().Split('\n', StringSplitOptions.RemoveEmptyEntries);
    }

    [Fact]
    public void Session_HoldsLinesUntilBufferSize_AppendsOneLinePerValue_AndDisposeWritesTheRest()
    {
        var path = Path.Combine(dir, "s.ndjson");
        File.WriteAllText(path, "{\"Value\":0}\n");
        var session = new NdjsonWriter().Prepare(path, new NdjsonWriteOptions { BufferSize = 2 });
        session.Append(new { Value = 1 });
        Assert.Single(ReadShared(path));
        session.Append(new { Value = 2 });
        session.Append(new { Value = "a\nb" });
        Assert.Equal(["{\"Value\":0}", "{\"Value\":1}", "{\"Value\":2}"], ReadShared(path));
        session.Dispose();
        Assert.Equal("{\"Value\":\"a\\nb\"}", ReadShared(path)[3]);
        Assert.Throws<ObjectDisposedException>(() => session.Append(1));
    }

    [Fact]
    public void Prepare_OnAPathThatCantBeWritten_FailsOnlyAtTheFirstWrite()
    {
        var session = new NdjsonWriter().Prepare(Path.Combine(dir, "missing", "x.ndjson"), new NdjsonWriteOptions { BufferSize = 1 });
        Assert.Throws<DirectoryNotFoundException>(() => session.Append(1));
    }

    [Fact]
    public void WriteAll_SkipsAValueThatCantBeSerializedOnlyUnderContinueOnError()
    {
        var loop = new Loop();
        loop.Self = loop;
        var path = Path.Combine(dir, "all.ndjson");
        Assert.Throws<JsonSerializationException>(() => NdjsonWriter.DefaultWriteAll(new object[] { 1, loop }, path, new NdjsonWriteOptions()));
        NdjsonWriter.DefaultWriteAll(new object[] { 1, loop, 2 }, path, new NdjsonWriteOptions { ContinueOnError = true });
        Assert.Equal(["1", "2"], File.ReadAllLines(path));
    }

    [Fact]
    public void Reader_ReadsIndentedValuesAndSkipsBlankLines_AndThrowsOnAMalformedLine()
    {
        var path = Path.Combine(dir, "r.ndjson");
        NdjsonWriter.DefaultWriteAll(new[] { new { Value = 1 }, new { Value = 2 } }, path, new NdjsonWriteOptions { Indented = true });
        File.AppendAllText(path, "\n\n{\"Value\":3}\n");
        using (var session = new NdjsonReader().Prepare(path))
            Assert.Equal([1, 2, 3], session.ReadAll<Dictionary<string, int>>().Select(item => item["Value"]));

        File.AppendAllText(path, "{\"Value\":\n");
        using (var session = new NdjsonReader().Prepare(path))
            Assert.ThrowsAny<JsonException>(() => session.ReadAll<Dictionary<string, int>>().ToList());
    }
}
