/*
 * Package metadata from an update check, consumed by DownloadAndVerifyAsync.
 */
namespace NeoMate.Updater;

public sealed record UpdatePackageInfo(
    string PackageId,
    string FileName,
    string DownloadUrl,
    long SizeBytes,
    string Sha256,
    string Version,
    string[] Supersedes);
