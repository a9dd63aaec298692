/*
 * Checks when the updater relocates, what its run folder receives and how the written request
 * reads back. It then checks how settings are merged from the .env files and which texts the
 * window shows for each mode.
 */
using System.Text.Json;

namespace NeoMate.Updater.Tests;

public class UpdaterBootstrapTests
{
    [Fact]
    public void RelocatesOnlyFromInstallRootPlacesAndNeverWithRelocatedFlag()
    {
        // Only paths are compared here, so the install root does not need to exist on disk.
        var root = Path.Combine(Path.GetTempPath(), "NeoMate");
        var request = new InstallRequest { InstallRoot = root };
        var bundled = Path.Combine(root, "resources", "neomate", "updater", "NeoMateUpdater.exe");

        // The install root itself and resources/neomate/updater under it relocate, with or without
        // --request. --relocated stops relocation, and other subfolders such as bin never
        // relocate.
        Assert.True(UpdaterBootstrap.ShouldRelocate(Path.Combine(root, "NeoMateUpdater.exe"), request, Array.Empty<string>()));
        Assert.True(UpdaterBootstrap.ShouldRelocate(bundled, request, new[] { "--request", "r.json" }));
        Assert.False(UpdaterBootstrap.ShouldRelocate(bundled, request, new[] { "--request", "r.json", "--relocated" }));
        Assert.False(UpdaterBootstrap.ShouldRelocate(Path.Combine(root, "bin", "NeoMateUpdater.exe"), request, Array.Empty<string>()));
    }

    [Fact]
    public void RunDirectoryGetsOnlyUpdaterFilesAndRequestReadsBackEqual()
    {
        using var files = new TestFiles();
        var updater = files.Write("root/NeoMateUpdater.exe", "exe");
        files.Write("root/NeoMateUpdater.pdb", "pdb");
        files.Write("root/NeoMate.exe", "app");
        files.Write("root/other.dll", "other");
        // Next to the updater sit the app, another dll and an updater log, none of which the run
        // folder may receive.
        files.Write("root/NeoMateUpdater.log", "log");
        var request = new InstallRequest
        {
            Mode = "update", InstallRoot = files.Root, UpdatesDir = files.UpdatesDir, PackageId = "pkg-110",
            PackagePath = "p.zip", PackageSupersedes = new[] { "pkg-100" }, OldPid = 42, RestartAfterUpdate = true,
        };

        var copy = UpdaterBootstrap.CopyToRunDirectory(updater, files.UpdatesDir);
        var requestPath = UpdaterBootstrap.WriteRequest(request, files.UpdatesDir);

        Assert.Equal(new[] { "NeoMateUpdater.exe", "NeoMateUpdater.pdb" }, Directory.GetFiles(Path.GetDirectoryName(copy)!).Select(Path.GetFileName).OrderBy(name => name));
        var read = JsonSerializer.Deserialize<InstallRequest>(File.ReadAllText(requestPath), JsonDefaults.Options)!;
        // The request is written with snake_case names and indented, hence the space after the
        // colon.
        Assert.Contains("\"old_pid\": 42", File.ReadAllText(requestPath));
        // Record equality compares arrays by reference, so PackageSupersedes is blanked in both
        // copies here and its elements are compared on the next line.
        Assert.Equal(request with { PackageSupersedes = null }, read with { PackageSupersedes = null });
        Assert.Equal(request.PackageSupersedes, read.PackageSupersedes);
    }

    [Fact]
    public void SettingsInEnvLocalWinAndMalformedCredentialGivesNoIds()
    {
        using var files = new TestFiles();
        // The UPDATE_SERVERS in .env.local replaces the one in .env, while UPDATE_CHANNEL, set
        // only in .env, survives. The comment and blank line are skipped. The credential a.b.c has
        // three parts, but its payload b cannot be decoded, so no id is read.
        files.Write("root/resources/neomate/.env", "UPDATE_CHANNEL=beta\nUPDATE_SERVERS=http://a.test\nLICENSE_CREDENTIAL=a.b.c\n");
        files.Write("root/resources/neomate/.env.local", "# local\n\nUPDATE_SERVERS=http://b.test\n");

        Assert.Equal(new[] { "http://b.test" }, RepairRequestFactory.ReadUpdateServers(files.NeomateDir));
        Assert.Equal("beta", RepairRequestFactory.ReadChannel(files.NeomateDir));
        Assert.Null(RepairRequestFactory.ReadLicenseId(RepairRequestFactory.ReadLicenseCredential(files.NeomateDir)));
        Assert.Null(RepairRequestFactory.ReadActivationId("not-a-token"));
    }

    [Fact]
    public void WindowTextsFollowModeAndVersion()
    {
        var repair = UpdaterWindowViewState.Initial(true, "1.1.0");
        var update = UpdaterWindowViewState.Initial(false, "1.1.0");
        var running = UpdaterWindowViewState.Running();

        // true selects the repair texts. The update texts include the version, and a blank version
        // falls back to a generic text.
        Assert.Equal(("更新修复", "准备就绪。点击下方按钮开始诊断并修复 NeoMate 组件。"), (repair.PrimaryButtonText, repair.Description));
        Assert.Equal(("下一步", "准备就绪。点击下方按钮开始安装 NeoMate 1.1.0。"), (update.PrimaryButtonText, update.Description));
        Assert.Equal("准备就绪。点击下方按钮开始安装 NeoMate 更新。", UpdaterWindowViewState.Initial(false, " ").Description);
        Assert.False(running.PrimaryButtonEnabled);
        Assert.True(running.CancelButtonEnabled);
    }
}
