/*
 * Runs the updater from a copy outside the install root, so the files it replaces are not the ones
 * it is running from. ShouldRelocate checks whether the running executable is one of the two
 * updater copies inside the install root. WriteRequest saves the install request as JSON under the
 * updates directory. CopyToRunDirectory copies the updater's runtime files into a new per-run
 * folder. StartRelocated then launches that copy with the request path and the relocation flag.
 * The request file and the copy must exist before StartRelocated is called, and the flag stops the
 * relaunched copy from relocating again.
 */
using System.Diagnostics;
using System.Text.Json;

namespace NeoMate.Updater;

public static class UpdaterBootstrap
{
    public const string RelocatedFlag = "--relocated";

    /// <summary>
    /// Any argument matches, compared without case, so "--RELOCATED" also counts.
    /// </summary>
    public static bool HasRelocatedFlag(string[] args) => args.Any(arg => string.Equals(arg, RelocatedFlag, StringComparison.OrdinalIgnoreCase));

    public static bool ShouldRelocate(string updaterExePath, InstallRequest request, string[] args)
    {
        // Once the flag is present, the process is already a relocated copy and must not relocate
        // a second time.
        if (HasRelocatedFlag(args)) return false;
        // Both sides go through GetFullPath, so relative paths still compare as equal to their
        // absolute form.
        var current = Path.GetFullPath(updaterExePath);
        return new[]
        {
            Path.Combine(request.InstallRoot, "NeoMateUpdater.exe"),
            Path.Combine(request.InstallRoot, "resources", "neomate", "updater", "NeoMateUpdater.exe")
        }.Any(path => string.Equals(current, Path.GetFullPath(path), StringComparison.OrdinalIgnoreCase));
    }

    public static string WriteRequest(InstallRequest request, string updatesDir, string fileName = "install-request.json")
    {
        var installerDir = Path.Combine(updatesDir, "installer");
        Directory.CreateDirectory(installerDir);
        var requestPath = Path.Combine(installerDir, fileName);
        File.WriteAllText(requestPath, JsonSerializer.Serialize(request, JsonDefaults.Options));
        return requestPath;
    }

    public static string CopyToRunDirectory(string updaterExePath, string updatesDir)
    {
        var sourceDir = Path.GetDirectoryName(Path.GetFullPath(updaterExePath));
        if (sourceDir == null) throw new InvalidOperationException("更新程序目录无效。");
        // The process id and a millisecond UTC timestamp give each run its own folder.
        var runDir = Path.Combine(updatesDir, "installer", $"run-{Environment.ProcessId}-{DateTimeOffset.UtcNow:yyyyMMddHHmmssfff}");
        Directory.CreateDirectory(runDir);
        CopyUpdaterRuntimeFiles(sourceDir, runDir);
        // The returned path exists only if the executable's name passes IsUpdaterRuntimeFile,
        // because only such files were copied.
        return Path.Combine(runDir, Path.GetFileName(updaterExePath));
    }

    public static void StartRelocated(string updaterExePath, string requestPath)
    {
        // The request path is quoted so that spaces survive, and the relocation flag is placed
        // last.
        Process.Start(new ProcessStartInfo
        {
            FileName = updaterExePath,
            Arguments = "--request " + QuoteArg(requestPath) + " " + RelocatedFlag,
            WorkingDirectory = Path.GetDirectoryName(updaterExePath),
            UseShellExecute = true
        });
    }

    /// <summary>
    /// Wraps the value in double quotes and escapes each embedded quote with a backslash.
    /// </summary>
    private static string QuoteArg(string value) => "\"" + value.Replace("\"", "\\\"") + "\"";

    private static void CopyUpdaterRuntimeFiles(string sourceDir, string targetDir)
    {
        foreach (var source in Directory.EnumerateFiles(sourceDir))
        {
            var fileName = Path.GetFileName(source);
            if (!IsUpdaterRuntimeFile(fileName)) continue;
            var target = Path.Combine(targetDir, fileName);
            File.Copy(source, target, true);
        }
    }

    private static bool IsUpdaterRuntimeFile(string fileName)
    {
        // Only names starting with NeoMateUpdater that end in .exe, .dll, .json or .pdb are
        // copied. For example, NeoMateUpdater.deps.json is copied, while Other.dll and
        // NeoMateUpdater.txt are not.
        if (!fileName.StartsWith("NeoMateUpdater", StringComparison.OrdinalIgnoreCase)) return false;
        var extension = Path.GetExtension(fileName);
        return extension.Equals(".exe", StringComparison.OrdinalIgnoreCase)
            || extension.Equals(".dll", StringComparison.OrdinalIgnoreCase)
            || extension.Equals(".json", StringComparison.OrdinalIgnoreCase)
            || extension.Equals(".pdb", StringComparison.OrdinalIgnoreCase);
    }
}
