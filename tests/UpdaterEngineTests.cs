/*
 * Checks installs end to end on temp folders. An update must replace files, delete listed ones and
 * record package ids in state.json. A repair must find its install root from the updater path, ask
 * the servers for any package and install the download. Bad packages must be refused before any
 * process is touched. The remaining tests check preserved-path matching and the zip and 7z
 * extractors.
 */
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;

namespace NeoMate.Updater.Tests;

public class UpdaterEngineTests
{
    [Fact]
    public async Task UpdateInstallsPackageKeepsPreservedPathsAndRecordsState()
    {
        using var files = new TestFiles();
        // One file for each outcome: app.txt to be replaced, old/gone.txt to be deleted, user data
        // and a model that must survive, and a file outside the install root.
        files.Write("root/app.txt", "v1");
        files.Write("root/old/gone.txt", "old");
        files.Write("root/resources/neomate/data/user.db", "user");
        files.Write("root/resources/neomate/runtime/models/m.bin", "model");
        files.Write("outside.txt", "outside");
        var package = files.Package(
            TestFiles.Manifest(delete: "\"old/gone.txt\",\"resources/neomate/data/user.db\",\"../outside.txt\",\"resources/neomate/runtime/\""),
            ("app.txt", "v2"), ("bin/new.dll", "new"), ("resources/neomate/data/user.db", "replaced"));
        var request = new InstallRequest
        {
            Mode = "update",
            InstallRoot = files.Root,
            UpdatesDir = files.UpdatesDir,
            PackageId = "pkg-110",
            PackagePath = package,
            PackageSha256 = BitConverter.ToString(SHA256.Create().ComputeHash(File.ReadAllBytes(package))).Replace("-", ""),
            PackageSupersedes = new[] { "pkg-100" },
        };
        var progress = new List<int>();

        await new UpdaterEngine(request, new UpdaterLogger(Path.Combine(files.UpdatesDir, "installer.log")))
            .ApplyAsync((_, percent) => progress.Add(percent));

        Assert.Equal("v2", File.ReadAllText(Path.Combine(files.Root, "app.txt")));
        Assert.Equal("new", File.ReadAllText(Path.Combine(files.Root, "bin", "new.dll")));
        Assert.False(File.Exists(Path.Combine(files.Root, "old", "gone.txt")));
        Assert.Equal("user", File.ReadAllText(Path.Combine(files.NeomateDir, "data", "user.db")));
        Assert.True(File.Exists(Path.Combine(files.Dir, "outside.txt")));
        Assert.Equal("model", File.ReadAllText(Path.Combine(files.NeomateDir, "runtime", "models", "m.bin")));
        // The superseded id is recorded before the installed one.
        Assert.Equal(new[] { "pkg-100", "pkg-110" }, RepairRequestFactory.ReadInstalledPackageIds(files.NeomateDir));
        // Progress percentages must end at 100.
        Assert.Equal(100, progress.Last());
    }

    [Fact]
    public async Task PackageWithSeveralEntriesAtArchiveTopIsItsOwnReleaseRoot()
    {
        using var files = new TestFiles();
        // The manifest and files sit at the zip's top level with no enclosing folder, so the
        // archive itself must be taken as the release root.
        files.Write("flat/release-manifest.json", TestFiles.Manifest());
        files.Write("flat/app.txt", "v2");
        files.Write("flat/bin/new.dll", "new");
        files.Write("flat/resources/neomate/app.js", "js");
        var package = Path.Combine(files.Dir, "flat.zip");
        ZipFile.CreateFromDirectory(Path.Combine(files.Dir, "flat"), package);
        var request = new InstallRequest { Mode = "update", InstallRoot = files.Root, UpdatesDir = files.UpdatesDir, PackagePath = package };

        await new UpdaterEngine(request, new UpdaterLogger(Path.Combine(files.UpdatesDir, "installer.log"))).ApplyAsync((_, _) => { });

        Assert.Equal("v2", File.ReadAllText(Path.Combine(files.Root, "app.txt")));
        Assert.Equal("new", File.ReadAllText(Path.Combine(files.Root, "bin", "new.dll")));
        Assert.Equal("js", File.ReadAllText(Path.Combine(files.NeomateDir, "app.js")));
    }

    [Fact]
    public async Task RepairAsksForAnyPackageSkipsFailingServerAndInstallsDownload()
    {
        using var files = new TestFiles();
        // down.test comes first and fails. The space after the comma is trimmed when the servers
        // are read.
        files.Write("root/resources/neomate/.env", "UPDATE_SERVERS=http://down.test, http://up.test\n");
        // The installed manifest says 1.0.0 and state.json lists pkg-100. The check below still
        // expects 0.0.0 and no ids, because repair asks for any package.
        files.Write("root/resources/neomate/release-manifest.json", """{"version":"1.0.0","package_mode":"full"}""");
        files.Write("root/resources/neomate/data/updates/state.json", """{"installed_package_ids":["pkg-100"]}""");
        var bytes = File.ReadAllBytes(files.Package(TestFiles.Manifest(), ("app.txt", "repaired")));
        var sha256 = BitConverter.ToString(SHA256.Create().ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
        // down.test throws for every request. At up.test a POST is the update check, and any other
        // request is the download, answered with the package bytes whose size and hash the check
        // reported.
        var handler = new FakeHttpHandler((message, _) =>
            message.RequestUri!.Host == "down.test" ? throw new HttpRequestException("connection refused")
            : message.Method == HttpMethod.Post ? FakeHttpHandler.Json($$$"""
                {"update_available":true,"package":{"package_id":"pkg-110","file_name":"NeoMate-1.1.0.zip",
                "download_url":"http://up.test/downloads/NeoMate-1.1.0.zip","size_bytes":{{{bytes.Length}}},
                "sha256":"{{{sha256}}}","version":"1.1.0","supersedes":["pkg-100"]}}
                """)
            : new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(bytes) });
        // The updater path lies under resources/neomate/updater, so the install root is found
        // three levels up, as the first assertion confirms.
        var request = RepairRequestFactory.CreateFromUpdaterPath(Path.Combine(files.NeomateDir, "updater", "NeoMateUpdater.exe"));
        var logger = new UpdaterLogger(Path.Combine(files.UpdatesDir, "installer.log"));
        var engine = new UpdaterEngine(request, logger, new WindowsProcessTerminator(), new WindowsProcessStarter(),
            new UpdateDownloadService(request, logger, new HttpClient(handler)), new PhysicalFileApplier());

        await engine.ApplyAsync((_, _) => { });

        Assert.Equal(files.Root, request.InstallRoot);
        using var check = JsonDocument.Parse(handler.Requests.Single(r => r.Request.RequestUri!.Host == "up.test" && r.Request.Method == HttpMethod.Post).Body);
        Assert.Equal("0.0.0", check.RootElement.GetProperty("current_version").GetString());
        Assert.True(check.RootElement.GetProperty("repair_mode").GetBoolean());
        Assert.Equal(0, check.RootElement.GetProperty("installed_package_ids").GetArrayLength());
        Assert.Equal("repaired", File.ReadAllText(Path.Combine(files.Root, "app.txt")));
        Assert.Contains("pkg-110", RepairRequestFactory.ReadInstalledPackageIds(files.NeomateDir));
    }

    /// <summary>
    /// Each row has one defect: a hash that differs from the package's, another product, another
    /// platform, or a full package given as an update.
    /// </summary>
    [Theory]
    [InlineData("0000", "NeoMate", "windows", "update")]
    [InlineData(null, "Other", "windows", "update")]
    [InlineData(null, "NeoMate", "linux", "update")]
    [InlineData(null, "NeoMate", "windows", "full")]
    public async Task BadPackageIsRefusedBeforeAnythingIsClosed(string? sha256, string product, string platform, string packageMode)
    {
        using var files = new TestFiles();
        var request = new InstallRequest
        {
            Mode = "update",
            InstallRoot = files.Root,
            UpdatesDir = files.UpdatesDir,
            PackagePath = files.Package(TestFiles.Manifest(product, platform, packageMode), ("app.txt", "v2")),
            PackageSha256 = sha256,
        };
        var logger = new UpdaterLogger(Path.Combine(files.UpdatesDir, "installer.log"));
        var terminator = new RecordingTerminator();
        var engine = new UpdaterEngine(request, logger, terminator, new WindowsProcessStarter(), new UpdateDownloadService(request, logger), new PhysicalFileApplier());

        await Assert.ThrowsAsync<InvalidOperationException>(() => engine.ApplyAsync((_, _) => { }));

        // No terminator call and no app.txt mean the package was refused before anything was
        // closed or written.
        Assert.Equal(0, terminator.Calls);
        Assert.False(File.Exists(Path.Combine(files.Root, "app.txt")));
    }

    [Theory]
    [InlineData("resources/neomate/data", true)]
    [InlineData("\\resources\\neomate\\data\\a.db", true)]
    [InlineData("resources/neomate/data2/a.db", false)]
    public void PreservedPathMatchesItselfAndWhatIsUnderIt(string path, bool preserved)
    {
        // Matching is by whole path segments. Backslashes and a leading separator are accepted,
        // but data2 does not fall under data.
        Assert.Equal(preserved, UpdaterEngine.IsPreservedPath(path, new[] { "resources/neomate/data" }));
    }

    [Fact]
    public void ZipEntryLeavingOutputFolderIsRefused()
    {
        using var files = new TestFiles();
        var zipPath = Path.Combine(files.Dir, "evil.zip");
        // ZipFile.Open creates only the file, and the temp folder does not exist until something
        // is written to it.
        Directory.CreateDirectory(files.Dir);
        using (var zip = ZipFile.Open(zipPath, ZipArchiveMode.Create))
        using (var writer = new StreamWriter(zip.CreateEntry("../evil.txt").Open()))
            writer.Write("evil");

        // The entry ../evil.txt would land next to out, so extraction must throw and leave no
        // evil.txt there.
        Assert.Throws<InvalidOperationException>(() => new ZipFileArchiveExtractor().Extract(zipPath, Path.Combine(files.Dir, "out")));
        Assert.False(File.Exists(Path.Combine(files.Dir, "evil.txt")));
    }

    [Fact]
    public void SevenZipExtractorUnpacksArchiveAndNeedsItsTool()
    {
        using var files = new TestFiles();
        files.Write("source/app.txt", "v2");
        var archive = Path.Combine(files.Dir, "package.7z");
        // Needs a 7z tool at /usr/bin/7z. Adding the source folder stores it as a top-level
        // folder, hence out/source/app.txt below.
        using (var sevenZip = System.Diagnostics.Process.Start("/usr/bin/7z", $"a \"{archive}\" \"{Path.Combine(files.Dir, "source")}\""))
            sevenZip.WaitForExit();

        new SevenZipArchiveExtractor("/usr/bin/7z").Extract(archive, Path.Combine(files.Dir, "out"));

        Assert.Equal("v2", File.ReadAllText(Path.Combine(files.Dir, "out", "source", "app.txt")));
        // A tool path with no file behind it gives FileNotFoundException.
        Assert.Throws<FileNotFoundException>(() => new SevenZipArchiveExtractor(Path.Combine(files.Dir, "7z")).Extract(archive, files.Dir));
    }

    /// <summary>
    /// Counts calls to either method and does nothing else, so a test can check that no process was
    /// waited on or killed.
    /// </summary>
    private sealed class RecordingTerminator : IProcessTerminator
    {
        public int Calls { get; private set; }

        public Task WaitForExitOrKillAsync(int pid, TimeSpan timeout)
        {
            Calls++;
            return Task.CompletedTask;
        }

        public Task KillProcessesUnderRootAsync(string installRoot, int currentPid)
        {
            Calls++;
            return Task.CompletedTask;
        }
    }
}
