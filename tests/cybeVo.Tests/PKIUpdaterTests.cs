/*
 * Tests the updater against an XML feed written into a fresh temporary folder. Served files sit in
 * a files folder and are referenced by file URIs, and the updater installs into a separate app
 * folder. Each feed entry carries the uppercase hex SHA-1 of its UTF-8 content, a cpu tag and a
 * sub folder. Entries under calrorianid target an NId folder that counts only when it exists.
 */
using System.Security.Cryptography;
using System.Text;
using cybeVo.Services;

namespace cybeVo.Tests;

public sealed class PKIUpdaterTests : IDisposable
{
    /// <summary>
    /// A GUID per test instance keeps each test's files apart, and Dispose deletes the whole tree.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "PKIUpdaterTests", Guid.NewGuid().ToString("N"));
    private readonly string _application;
    private readonly string _files;

    public PKIUpdaterTests()
    {
        _application = Directory.CreateDirectory(Path.Combine(_root, "app")).FullName;
        _files = Directory.CreateDirectory(Path.Combine(_root, "files")).FullName;
    }

    private sealed class ListProgress : IProgress<PKIUpdateProgress>
    {
        /// <summary>
        /// Reports are stored in call order on the reporting thread, so the stage sequence can be
        /// compared directly.
        /// </summary>
        public List<PKIUpdateProgress> Reports { get; } = new();
        public void Report(PKIUpdateProgress value) => Reports.Add(value);
    }

    /// <summary>
    /// Writes a served file and returns its feed entry.
    /// </summary>
    private string ServedFile(string name, string content, string cpu = "any", string sub = "", string? hash = null)
    {
        var path = Path.Combine(_files, name);
        File.WriteAllText(path, content);
        // A given hash replaces the computed one, so an entry can be made whose content never
        // matches.
        hash ??= Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(content)));
        return $"<path hash=\"{hash}\" cpu=\"{cpu}\" sub=\"{sub}\">{new Uri(path)}</path>";
    }

    private PKIUpdater LoadFeed(string calroria, string nid = "")
    {
        var feed = Path.Combine(_root, "appinfo.xml");
        // Load is asked only for /dalnobex/calroria, yet calrorianid entries still appear among
        // the pending files.
        File.WriteAllText(feed, $"<dalnobex><calroria>{calroria}</calroria><calrorianid>{nid}</calrorianid></dalnobex>");
        var updater = new PKIUpdater(_application);
        Assert.True(updater.Load("/dalnobex/calroria", feed));
        return updater;
    }

    [Fact]
    public void PendingFilesAreInstalledWithTheOldFileKept()
    {
        File.WriteAllText(Path.Combine(_application, "a.dll"), "old");
        var updater = LoadFeed("<version>2.0.0.0</version>" + ServedFile("a.dll", "new a") + ServedFile("b.dll", "new b"));
        var progress = new ListProgress();

        var files = updater.GetPendingFiles();
        // a.dll differs from the installed copy and b.dll is missing, so both are pending, in feed
        // order.
        Assert.Equal(new[] { "a.dll", "b.dll" }, files.Select(f => f.RelativePath));
        Assert.True(updater.UpdateFiles(files, progress));

        Assert.Equal("new a", File.ReadAllText(Path.Combine(_application, "a.dll")));
        Assert.Equal("old", File.ReadAllText(Path.Combine(_application, "a.dll.old")));
        Assert.Equal("new b", File.ReadAllText(Path.Combine(_application, "b.dll")));
        Assert.Empty(updater.GetPendingFiles());
        // Every file is downloaded and validated before any is installed, and one Completed report
        // ends the run.
        Assert.Equal(
            new[]
            {
                PKIUpdateStage.Downloading, PKIUpdateStage.Validating, PKIUpdateStage.Downloading, PKIUpdateStage.Validating,
                PKIUpdateStage.Installing, PKIUpdateStage.Installing, PKIUpdateStage.Completed,
            },
            progress.Reports.Select(p => p.Stage));
    }

    [Fact]
    public void PendingFilesSkipMatchingHashesOtherCpusAndNIdFilesWithoutTheirFolder()
    {
        File.WriteAllText(Path.Combine(_application, "same.dll"), "same");
        var updater = LoadFeed(
            ServedFile("same.dll", "same") + ServedFile("other.dll", "other", cpu: "sparc") + ServedFile("new.dll", "new"),
            ServedFile("reader.dll", "reader", sub: "Reader"));

        // same.dll matches its hash and other.dll targets the sparc cpu, so both are skipped.
        // reader.dll is ignored until the NId folder exists and is then pending as
        // NId/Reader/reader.dll, from its sub.
        Assert.Equal(new[] { "new.dll" }, updater.GetPendingFiles().Select(f => f.RelativePath));

        Directory.CreateDirectory(Path.Combine(_application, "NId"));
        Assert.Equal(
            new[] { "new.dll", Path.Combine("NId", "Reader", "reader.dll") },
            updater.GetPendingFiles().Select(f => f.RelativePath));
    }

    [Fact]
    public void DescriptionKeepsOnlyEntriesNewerThanTheGivenVersion()
    {
        var updater = LoadFeed(
            "<version>3.0.0.0</version><description v=\"1.0.0.0\">one</description>" +
            "<description v=\"2.0.0.0\">two</description><description v=\"3.0.0.0\">three</description>");

        Assert.Equal("two" + Environment.NewLine + "three", updater.GetDescription("1.5.0.0"));
    }

    [Fact]
    public void BadHashOrFailedCopyLeavesTheOldFiles()
    {
        var updater = LoadFeed(ServedFile("good.dll", "good") + ServedFile("bad.dll", "bad", hash: "0000000000000000000000000000000000000000"));

        // The zero hash cannot match, so validation fails with InvalidDataException and not even
        // good.dll is installed.
        Assert.False(updater.UpdateFiles(updater.GetPendingFiles()));

        Assert.IsType<InvalidDataException>(updater.LastError);
        Assert.Empty(Directory.GetFiles(_application));

        File.WriteAllText(Path.Combine(_application, "a.dll"), "old");
        // A folder named b.dll makes installing b.dll fail. a.dll must then hold its old content
        // again, with no a.dll.old left behind.
        Directory.CreateDirectory(Path.Combine(_application, "b.dll"));
        updater = LoadFeed(ServedFile("a.dll", "new a") + ServedFile("b.dll", "new b"));

        Assert.False(updater.UpdateFiles(updater.GetPendingFiles()));

        Assert.Equal("old", File.ReadAllText(Path.Combine(_application, "a.dll")));
        Assert.False(File.Exists(Path.Combine(_application, "a.dll.old")));
    }

    [Fact]
    public void InvalidUrlOrParentSubFolderIsRejected()
    {
        // A body that is not an absolute URL still loads, and fails only when pending files are
        // computed.
        Assert.Throws<InvalidDataException>(() => LoadFeed("<path cpu=\"any\">not a url</path>").GetPendingFiles());

        Directory.CreateDirectory(Path.Combine(_application, "NId"));
        // A sub of ../.. would lead out of the application folder through NId, so it is rejected.
        var updater = LoadFeed("", ServedFile("escape.dll", "escape", sub: "../.."));
        Assert.Throws<InvalidDataException>(() => updater.GetPendingFiles());
    }

    public void Dispose() => Directory.Delete(_root, true);
}
