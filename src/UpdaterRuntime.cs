/*
 * Installs an update package into an install root. ApplyAsync sets the order of work: in repair
 * mode it first downloads the latest package and rewrites the request. Next, validation checks the
 * digest, extracts the archive and loads the manifest. Then the old app and the service processes
 * under the root are stopped, manifest deletes run, package files are copied, package ids are
 * recorded in state.json, and the app is restarted if the request asks for it. The extracted root
 * and the manifest are held in engine fields, so file application needs validation to have run
 * first. Copying, extraction, process start and termination go through interfaces, and the logger
 * appends timestamped lines under a lock.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;

namespace NeoMate.Updater;

public sealed class PhysicalFileApplier : IFileApplier
{
    public void CopyFile(string source, string target)
    {
        // CreateDirectory makes any missing parent folders, and the copy then overwrites an
        // existing target.
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        File.Copy(source, target, overwrite: true);
    }
}

public sealed class SevenZipArchiveExtractor : IArchiveExtractor
{
    private readonly string _extractorPath;

    public SevenZipArchiveExtractor(string extractorPath)
    {
        _extractorPath = extractorPath;
    }

    public void Extract(string archivePath, string outputDirectory)
    {
        // The tool is checked on each call, so a missing executable fails at extraction time
        // rather than at construction.
        if (!File.Exists(_extractorPath)) throw new FileNotFoundException("更新解压工具缺失。", _extractorPath);
        Directory.CreateDirectory(outputDirectory);
        // ArgumentList passes each argument separately, so paths with spaces need no quoting. The
        // 7-Zip switch x keeps folder paths, -aoa overwrites existing files without prompting, and
        // -y answers yes to any prompt.
        using var process = Process.Start(new ProcessStartInfo
        {
            FileName = _extractorPath,
            WorkingDirectory = Path.GetDirectoryName(_extractorPath) ?? outputDirectory,
            UseShellExecute = false,
            CreateNoWindow = true
        }.WithArguments(new[]
        {
            "x", "-aoa", "-y", "-o" + outputDirectory, archivePath
        }));
        if (process == null) throw new InvalidOperationException("无法启动更新解压工具。");
        process.WaitForExit();
        // The call blocks until the extractor exits, and any nonzero exit code counts as failure.
        if (process.ExitCode != 0) throw new InvalidOperationException($"更新包解压失败，退出码 {process.ExitCode}。");
    }
}

public sealed class ZipFileArchiveExtractor : IArchiveExtractor
{
    public void Extract(string archivePath, string outputDirectory)
    {
        Directory.CreateDirectory(outputDirectory);
        // The path is normalized to end in exactly one separator, so the prefix check below cannot
        // match a sibling folder. For example, "out2" does not pass for "out".
        var fullOutput = Path.GetFullPath(outputDirectory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        using var zip = ZipFile.OpenRead(archivePath);
        foreach (var entry in zip.Entries)
        {
            // GetFullPath resolves ".." segments, so an entry named "../x.dll" lands beside the
            // output folder and aborts the extraction. Entries written before it stay on disk.
            var destination = Path.GetFullPath(Path.Combine(outputDirectory, entry.FullName.Replace('/', Path.DirectorySeparatorChar)));
            if (!destination.StartsWith(fullOutput, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("更新包包含非法路径。");
            // An entry with an empty Name is a folder entry whose path ends in a slash.
            if (string.IsNullOrEmpty(entry.Name))
            {
                Directory.CreateDirectory(destination);
                continue;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            entry.ExtractToFile(destination, overwrite: true);
        }
    }
}

public sealed class WindowsProcessStarter : IProcessStarter
{
    public void StartNeoMate(string exePath, string workingDirectory)
    {
        // A missing executable is skipped without an error, so the update still reports
        // completion.
        if (!File.Exists(exePath)) return;
        Process.Start(new ProcessStartInfo { FileName = exePath, WorkingDirectory = workingDirectory, UseShellExecute = true });
    }
}

public sealed class WindowsProcessTerminator : IProcessTerminator
{
    public async Task WaitForExitOrKillAsync(int pid, TimeSpan timeout)
    {
        // A pid of zero or less means there is no old process to wait for.
        if (pid <= 0) return;
        try
        {
            using var process = Process.GetProcessById(pid);
            // The timeout is enforced through the token. When it fires, the whole process tree is
            // killed and then awaited with no time limit.
            using var cancellation = new CancellationTokenSource(timeout);
            try
            {
                await process.WaitForExitAsync(cancellation.Token);
            }
            catch (OperationCanceledException)
            {
                process.Kill(entireProcessTree: true);
                await process.WaitForExitAsync();
            }
        }
        catch (ArgumentException)
        {
        }
    }

    public Task KillProcessesUnderRootAsync(string installRoot, int currentPid)
    {
        var fullRoot = Path.GetFullPath(installRoot).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        // A process is killed only if its name is in this set and its executable lies under the
        // install root. The updater's own pid is always skipped.
        var serviceNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "NeoMate", "python", "pythonw", "node", "ffmpeg", "ffprobe"
        };
        foreach (var process in Process.GetProcesses())
        {
            if (process.Id == currentPid || !serviceNames.Contains(process.ProcessName)) continue;
            try
            {
                // MainModule can throw, for example when access is denied or the process has
                // exited. The empty catch then skips that process.
                var path = process.MainModule?.FileName ?? "";
                if (path.StartsWith(fullRoot, StringComparison.OrdinalIgnoreCase)) process.Kill(entireProcessTree: true);
            }
            catch
            {
            }
        }
        return Task.CompletedTask;
    }
}

public sealed class UpdaterEngine
{
    /// <summary>
    /// This field is not readonly because repair mode replaces the request with the downloaded
    /// package's details.
    /// </summary>
    private InstallRequest _request;
    private readonly UpdaterLogger _logger;
    private readonly IProcessTerminator _terminator;
    private readonly IProcessStarter _starter;
    private readonly IUpdateDownloadService _downloadService;
    private readonly IFileApplier _fileApplier;
    private readonly IArchiveExtractor _archiveExtractor;
    /// <summary>
    /// Both this field and the next are set during validation and read by ApplyFiles.
    /// </summary>
    private UpdateManifest? _manifest;
    private string? _releaseRoot;

    /// <summary>
    /// The default wiring uses the built-in zip extractor, not the 7-Zip one.
    /// </summary>
    public UpdaterEngine(InstallRequest request, UpdaterLogger logger)
        : this(request, logger, new WindowsProcessTerminator(), new WindowsProcessStarter(), new UpdateDownloadService(request, logger), new PhysicalFileApplier(), new ZipFileArchiveExtractor())
    {
    }

    public UpdaterEngine(
        InstallRequest request,
        UpdaterLogger logger,
        IProcessTerminator terminator,
        IProcessStarter starter,
        IUpdateDownloadService downloadService,
        IFileApplier fileApplier,
        IArchiveExtractor? archiveExtractor = null)
    {
        _request = request;
        _logger = logger;
        _terminator = terminator;
        _starter = starter;
        _downloadService = downloadService;
        _fileApplier = fileApplier;
        _archiveExtractor = archiveExtractor ?? new ZipFileArchiveExtractor();
    }

    /// <summary>
    /// Lets callers see which extractor was chosen, including the zip fallback used when null is
    /// passed.
    /// </summary>
    public IArchiveExtractor ArchiveExtractorForTests => _archiveExtractor;

    /// <summary>
    /// Cancellation is checked only between the early stages. Once process termination starts,
    /// deletes, copies, state writing and restart run to the end. Progress moves through 5, then 15
    /// and 25 in repair mode, then 30, 40, 70, 95 and 100.
    /// </summary>
    public async Task ApplyAsync(Action<string, int> report, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        report("正在准备更新环境", 5);
        await EnsurePackageForRepairAsync(report, cancellationToken);
        cancellationToken.ThrowIfCancellationRequested();
        report("正在校验更新包", 30);
        await ValidatePackageAsync();
        cancellationToken.ThrowIfCancellationRequested();
        report("正在关闭旧版本", 40);
        // Waits up to 20 seconds for the old app to exit, then sweeps the service processes still
        // running from the install root.
        await _terminator.WaitForExitOrKillAsync(_request.OldPid, TimeSpan.FromSeconds(20));
        await _terminator.KillProcessesUnderRootAsync(_request.InstallRoot, Environment.ProcessId);
        // Deletes run before copies, so a path that is both deleted and shipped ends up with the
        // new copy.
        ApplyFiles(report);
        // The state is written only after every file has been copied. An exception during copying
        // leaves state.json unchanged.
        MarkPackageInstalled();
        report("更新完成，正在启动 NeoMate", 95);
        if (_request.RestartAfterUpdate) _starter.StartNeoMate(_request.AppExePath, _request.InstallRoot);
        report("更新完成", 100);
    }

    public async Task ValidatePackageAsync()
    {
        if (!File.Exists(_request.PackagePath)) throw new FileNotFoundException("更新包不存在。", _request.PackagePath);
        // The digest is checked before extraction, so a corrupted or substituted archive is never
        // unpacked.
        VerifyPackageDigestIfPresent();
        var releaseRoot = await PrepareReleaseRootAsync();
        var manifestPath = FindManifestPath(releaseRoot);
        if (manifestPath == null) throw new InvalidOperationException("更新包缺少 manifest。");
        using var stream = File.OpenRead(manifestPath);
        // A manifest file containing the JSON literal null deserializes to null and is rejected
        // below.
        _manifest = await JsonSerializer.DeserializeAsync<UpdateManifest>(stream, JsonDefaults.Options);
        if (_manifest == null) throw new InvalidOperationException("更新包 manifest 无法解析。");
        // Product, platform and package mode must all match, compared without case. For example, a
        // package mode of "full" is rejected.
        if (!string.Equals(_manifest.Product, "NeoMate", StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Invalid product in update manifest.");
        if (!string.Equals(_manifest.Platform, "windows", StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Invalid platform in update manifest.");
        if (!string.Equals(_manifest.PackageMode, "update", StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Only update packages can be installed by updater.");
    }

    /// <summary>
    /// True when the path equals a preserve entry or lies beneath one, after normalizing both. For
    /// example, "resources\neomate\data\db.sqlite" matches "resources/neomate/data", but
    /// "resources/neomate/database" does not, because the prefix test appends "/".
    /// </summary>
    public static bool IsPreservedPath(string relativePath, IReadOnlyCollection<string> preserve)
    {
        var normalized = NormalizeRelativePath(relativePath);
        foreach (var item in preserve)
        {
            var normalizedPreserve = NormalizeRelativePath(item);
            if (string.Equals(normalized, normalizedPreserve, StringComparison.OrdinalIgnoreCase)
                || normalized.StartsWith(normalizedPreserve + "/", StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }

    private async Task EnsurePackageForRepairAsync(Action<string, int> report, CancellationToken cancellationToken)
    {
        // Any mode other than "repair" uses the package already named in the request.
        if (!string.Equals(_request.Mode, "repair", StringComparison.OrdinalIgnoreCase)) return;
        report("正在请求最新修复包", 15);
        var servers = RepairRequestFactory.ReadUpdateServers(Path.Combine(_request.InstallRoot, "resources", "neomate"));
        var package = await _downloadService.FindLatestUpdatePackageAsync(servers, cancellationToken);
        report("正在下载修复包", 25);
        var packagePath = await _downloadService.DownloadAndVerifyAsync(package, _request.UpdatesDir, report, cancellationToken);
        // The with expression copies the record and swaps in the downloaded package. Validation
        // then checks that file against the digest the server reported.
        _request = _request with
        {
            TargetVersion = package.Version,
            PackagePath = packagePath,
            PackageSha256 = package.Sha256,
            PackageId = package.PackageId,
            PackageSupersedes = package.Supersedes
        };
    }

    private void MarkPackageInstalled()
    {
        // With no package id there is nothing to record, and the state file is left untouched.
        if (string.IsNullOrWhiteSpace(_request.PackageId)) return;
        var statePath = Path.Combine(_request.UpdatesDir, "state.json");
        var installed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            if (File.Exists(statePath))
            {
                // Only the strings in installed_package_ids are kept. Any other properties of the
                // existing file are dropped when it is rewritten.
                using var document = JsonDocument.Parse(File.ReadAllText(statePath));
                if (document.RootElement.TryGetProperty("installed_package_ids", out var values) && values.ValueKind == JsonValueKind.Array)
                {
                    foreach (var value in values.EnumerateArray())
                    {
                        var id = value.GetString();
                        if (!string.IsNullOrWhiteSpace(id)) installed.Add(id);
                    }
                }
            }
        }
        catch
        {
            // A malformed state file restarts the set from empty. Earlier ids are lost, but this
            // install is still recorded.
            installed.Clear();
        }
        installed.Add(_request.PackageId);
        // Ids that this package supersedes are marked installed too, so they are not offered
        // again.
        foreach (var item in _request.PackageSupersedes ?? Array.Empty<string>())
        {
            if (!string.IsNullOrWhiteSpace(item)) installed.Add(item);
        }
        Directory.CreateDirectory(Path.GetDirectoryName(statePath)!);
        var payload = new
        {
            installed_package_ids = installed.OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToArray(),
            last_install_at = DateTimeOffset.UtcNow.ToString("O")
        };
        File.WriteAllText(statePath, JsonSerializer.Serialize(payload, JsonDefaults.Options));
    }

    private void ApplyFiles(Action<string, int> report)
    {
        // Throws unless validation has already filled in both the release root and the manifest.
        var releaseRoot = _releaseRoot ?? throw new InvalidOperationException("更新包尚未准备完成。");
        var manifest = _manifest ?? throw new InvalidOperationException("Manifest not loaded.");
        ApplyDeletes(manifest);
        report("正在安装更新", 70);
        foreach (var source in Directory.GetFiles(releaseRoot, "*", SearchOption.AllDirectories))
        {
            // Relative paths use the OS separator. IsPreservedPath turns backslashes into slashes,
            // so they still match preserve entries written with "/".
            var relative = Path.GetRelativePath(releaseRoot, source);
            // Preserved paths shipped in the package are never copied over the user's existing
            // files.
            if (IsPreservedPath(relative, EffectivePreserve(manifest))) continue;
            var target = Path.Combine(_request.InstallRoot, relative);
            _logger.Info("Copy " + relative);
            // Existing files are overwritten. Installed files not in the package remain unless the
            // manifest deletes them.
            _fileApplier.CopyFile(source, target);
        }
    }

    private Task<string> PrepareReleaseRootAsync()
    {
        // The extraction is cached for the engine's lifetime, so calling validation again does not
        // unpack the archive a second time.
        if (_releaseRoot != null) return Task.FromResult(_releaseRoot);
        var extracted = Path.Combine(_request.UpdatesDir, "extracted");
        // The previous extraction folder is removed, so stale files from an earlier package cannot
        // be copied.
        if (Directory.Exists(extracted)) Directory.Delete(extracted, recursive: true);
        Directory.CreateDirectory(extracted);
        _archiveExtractor.Extract(_request.PackagePath, extracted);
        // When the archive holds only one top-level folder, that folder becomes the release root.
        // Otherwise the extraction folder itself is used.
        var topFolders = Directory.GetDirectories(extracted);
        // For example, an archive holding only "NeoMate/..." gives extracted/NeoMate as the root.
        // One loose top-level file keeps extracted itself as the root.
        _releaseRoot = topFolders.Length == 1 && Directory.GetFiles(extracted).Length == 0 ? topFolders[0] : extracted;
        return Task.FromResult(_releaseRoot);
    }

    private static string? FindManifestPath(string releaseRoot)
    {
        // The fixed locations are tried in order. At each level, release-manifest.json is
        // preferred over update-manifest.json.
        foreach (var candidate in new[]
        {
            Path.Combine(releaseRoot, "release-manifest.json"),
            Path.Combine(releaseRoot, "update-manifest.json"),
            Path.Combine(releaseRoot, "resources", "neomate", "release-manifest.json"),
            Path.Combine(releaseRoot, "resources", "neomate", "update-manifest.json")
        })
        {
            if (File.Exists(candidate)) return candidate;
        }
        // As a fallback, the first nested match is used. Enumeration order depends on the file
        // system, so with several matches the one chosen is not fixed.
        var nestedRelease = Directory.EnumerateFiles(releaseRoot, "release-manifest.json", SearchOption.AllDirectories).FirstOrDefault();
        if (nestedRelease != null) return nestedRelease;
        return Directory.EnumerateFiles(releaseRoot, "update-manifest.json", SearchOption.AllDirectories).FirstOrDefault();
    }

    private void ApplyDeletes(UpdateManifest manifest)
    {
        var preserve = EffectivePreserve(manifest);
        foreach (var item in manifest.Delete ?? Array.Empty<string>())
        {
            // Blank entries, preserved paths and folders holding a preserved path are skipped, so a
            // manifest cannot delete user data.
            if (string.IsNullOrWhiteSpace(item) || IsPreservedPath(item, preserve) || preserve.Any(path => IsPreservedPath(path, new[] { item }))) continue;
            // The item is resolved against the install root. Items whose ".." segments escape the
            // root are skipped by the next check.
            var target = Path.GetFullPath(Path.Combine(_request.InstallRoot, item.Replace('/', Path.DirectorySeparatorChar)));
            if (!IsUnderInstallRoot(target, _request.InstallRoot)) continue;
            _logger.Info("Delete " + item);
            // Targets that do not exist are ignored, and folders are removed with their contents.
            if (File.Exists(target)) File.Delete(target);
            else if (Directory.Exists(target)) Directory.Delete(target, recursive: true);
        }
    }

    private static string[] EffectivePreserve(UpdateManifest manifest)
    {
        var defaults = new[]
        {
            "resources/neomate/data",
            "resources/neomate/.env.local",
            "resources/neomate/runtime/models",
            "resources/neomate/runtime/tools/python310",
            "resources/neomate/runtime/tools/duix/runtime/archives",
            "resources/neomate/runtime/tools/duix/runtime/installers"
        };
        // Manifest entries can only add to the defaults, never remove them.
        if (manifest.Preserve == null || manifest.Preserve.Length == 0) return defaults;
        // Entries that differ only in case collapse into one.
        return defaults.Concat(manifest.Preserve).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
    }

    /// <summary>
    /// For example, "\resources\neomate\data\ " becomes "resources/neomate/data", so both separator
    /// styles, with or without a trailing separator, compare equal.
    /// </summary>
    private static string NormalizeRelativePath(string path) => path.Replace('\\', '/').Trim().Trim('/');

    private static bool IsUnderInstallRoot(string path, string installRoot)
    {
        // The root itself does not count as under the root. A delete item of "." resolves to the
        // bare root path, fails the prefix test and is skipped.
        var fullRoot = Path.GetFullPath(installRoot).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        return path.StartsWith(fullRoot, StringComparison.OrdinalIgnoreCase);
    }

    private void VerifyPackageDigestIfPresent()
    {
        // The digest is optional, and a blank value skips the check.
        if (string.IsNullOrWhiteSpace(_request.PackageSha256)) return;
        using var stream = File.OpenRead(_request.PackagePath);
        var actual = Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
        // The expected value is trimmed and compared without case, so uppercase hex also matches.
        if (!string.Equals(actual, _request.PackageSha256.Trim(), StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("更新包校验失败，请重新下载。");
    }
}

internal static class ProcessStartInfoExtensions
{
    public static ProcessStartInfo WithArguments(this ProcessStartInfo startInfo, IEnumerable<string> arguments)
    {
        // Each string is added as a separate argument, which the runtime quotes when it starts the
        // process.
        foreach (var argument in arguments) startInfo.ArgumentList.Add(argument);
        return startInfo;
    }
}

public sealed class UpdaterLogger
{
    private readonly string _path;
    /// <summary>
    /// The lock serializes writes only within this process, not across processes.
    /// </summary>
    private readonly object _lock = new();

    public UpdaterLogger(string path)
    {
        _path = path;
        var dir = Path.GetDirectoryName(_path);
        // A bare file name has no folder to create, so it is written in the current directory.
        if (!string.IsNullOrWhiteSpace(dir)) Directory.CreateDirectory(dir);
    }

    public void Info(string message) => Write("INFO", message);
    public void Error(string message) => Write("ERROR", message);

    private void Write(string level, string message)
    {
        lock (_lock)
        {
            // Each write opens and closes the file and stamps the line with local time and its
            // offset in round-trip format.
            File.AppendAllText(_path, $"[{DateTimeOffset.Now:O}] {level} {message}{Environment.NewLine}");
        }
    }
}
