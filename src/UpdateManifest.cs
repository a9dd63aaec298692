/*
 * Records for an update package manifest: product and platform fields, preserve and delete path
 * lists, and each file's hash and size.
 */
namespace NeoMate.Updater;

public sealed record UpdateManifest(
    string Product,
    string Version,
    string PackageMode,
    string Platform,
    string Arch,
    string[] Preserve,
    string[] Delete,
    UpdateManifestFile[] Files);

public sealed record UpdateManifestFile(
    string Path,
    string Sha256,
    long SizeBytes);
