namespace NeoMate.Updater;

public interface IProcessTerminator
{
    /// <summary>
    /// Waits up to the timeout for the process with the given id to exit, and kills it if it is
    /// still running after that.
    /// </summary>
    Task WaitForExitOrKillAsync(int pid, TimeSpan timeout);
    /// <summary>
    /// currentPid is passed so the caller's own process can be told apart from the other processes
    /// under installRoot.
    /// </summary>
    Task KillProcessesUnderRootAsync(string installRoot, int currentPid);
}

public interface IFileApplier
{
    void CopyFile(string source, string target);
}

public interface IArchiveExtractor
{
    void Extract(string archivePath, string outputDirectory);
}

public interface IProcessStarter
{
    void StartNeoMate(string exePath, string workingDirectory);
}

public interface IUpdateDownloadService
{
    Task<UpdatePackageInfo> FindLatestUpdatePackageAsync(string[] serverUrls, CancellationToken cancellationToken = default);
    /// <summary>
    /// The report callback takes a status message and a progress percentage, matching
    /// ReportProgress.
    /// </summary>
    Task<string> DownloadAndVerifyAsync(UpdatePackageInfo package, string updatesDir, Action<string, int> report, CancellationToken cancellationToken = default);
}
