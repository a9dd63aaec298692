using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace NeoMate.Updater;

/// <summary>
/// Builds the repair request and reads the install's settings, manifest and update state.
/// </summary>
public static class RepairRequestFactory
{
    /// <summary>
    /// The updater ships at the install root or in resources/neomate/updater under it; the install
    /// root is found from whichever of the two it runs from.
    /// </summary>
    public static InstallRequest CreateFromUpdaterPath(string updaterExePath)
    {
        var updaterDir = Path.GetDirectoryName(Path.GetFullPath(updaterExePath))!;
        var installRoot = IsBundledUpdaterDir(updaterDir)
            ? Path.GetFullPath(Path.Combine(updaterDir, "..", "..", ".."))
            : updaterDir;
        return new InstallRequest
        {
            Mode = "repair",
            InstallRoot = installRoot,
            UpdatesDir = Path.Combine(installRoot, "resources", "neomate", "data", "updates"),
            AppExePath = Path.Combine(installRoot, "NeoMate.exe"),
            RestartAfterUpdate = true,
        };
    }

    public static string[] ReadUpdateServers(string neomateDir) =>
        (ReadSetting(neomateDir, "UPDATE_SERVERS") ?? "")
            .Split(',')
            .Select(server => server.Trim())
            .Where(server => server.Length > 0)
            .ToArray();

    public static string ReadChannel(string neomateDir) => ReadSetting(neomateDir, "UPDATE_CHANNEL") ?? "stable";

    public static string? ReadLicenseCredential(string neomateDir) => ReadSetting(neomateDir, "LICENSE_CREDENTIAL");

    public static string? ReadLicenseId(string? credential) => ReadCredentialClaim(credential, "license_id");

    public static string? ReadActivationId(string? credential) => ReadCredentialClaim(credential, "activation_id");

    public static string ReadVersion(string neomateDir) => ReadInstalledManifest(neomateDir)?.Version ?? "0.0.0";

    public static string ReadPackageMode(string neomateDir) => ReadInstalledManifest(neomateDir)?.PackageMode ?? "full";

    /// <summary>
    /// Reads the ids that UpdaterEngine records in state.json after each install.
    /// </summary>
    public static string[] ReadInstalledPackageIds(string neomateDir)
    {
        var statePath = Path.Combine(neomateDir, "data", "updates", "state.json");
        if (!File.Exists(statePath)) return Array.Empty<string>();
        using var document = JsonDocument.Parse(File.ReadAllText(statePath));
        if (!document.RootElement.TryGetProperty("installed_package_ids", out var values) || values.ValueKind != JsonValueKind.Array)
            return Array.Empty<string>();
        return values.EnumerateArray().Select(value => value.GetString()).Where(id => !string.IsNullOrWhiteSpace(id)).Select(id => id!).ToArray();
    }

    public static string MachineId() =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Environment.MachineName))).ToLowerInvariant();

    private static bool IsBundledUpdaterDir(string updaterDir)
    {
        var parts = updaterDir.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
            .Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        return parts.Length > 3
            && string.Equals(string.Join("/", parts.Skip(parts.Length - 3)), "resources/neomate/updater", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// KEY=VALUE lines from .env, then .env.local, where a key wins over the same key in .env.
    /// Blank values count as missing.
    /// </summary>
    private static string? ReadSetting(string neomateDir, string key)
    {
        string? result = null;
        foreach (var fileName in new[] { ".env", ".env.local" })
        {
            var path = Path.Combine(neomateDir, fileName);
            if (!File.Exists(path)) continue;
            foreach (var rawLine in File.ReadAllLines(path))
            {
                var line = rawLine.Trim();
                var separator = line.IndexOf('=');
                if (line.Length == 0 || line.StartsWith("#") || separator <= 0) continue;
                if (string.Equals(line[..separator].Trim(), key, StringComparison.Ordinal)) result = line[(separator + 1)..].Trim();
            }
        }
        return string.IsNullOrWhiteSpace(result) ? null : result;
    }

    /// <summary>
    /// The credential is a token of header.payload.signature in base64url; the claim is read from
    /// the payload. The signature is not checked here: the server checks its own tokens.
    /// </summary>
    private static string? ReadCredentialClaim(string? credential, string name)
    {
        var parts = (credential ?? "").Trim().Split('.');
        if (parts.Length != 3) return null;
        try
        {
            var payload = parts[1].Replace('-', '+').Replace('_', '/');
            payload = payload.PadRight(payload.Length + (4 - payload.Length % 4) % 4, '=');
            using var document = JsonDocument.Parse(Convert.FromBase64String(payload));
            return document.RootElement.ValueKind == JsonValueKind.Object
                && document.RootElement.TryGetProperty(name, out var value)
                && value.ValueKind == JsonValueKind.String
                ? value.GetString()
                : null;
        }
        catch (Exception exception) when (exception is FormatException or JsonException)
        {
            return null;
        }
    }

    private static UpdateManifest? ReadInstalledManifest(string neomateDir)
    {
        var path = Path.Combine(neomateDir, "release-manifest.json");
        return File.Exists(path) ? JsonSerializer.Deserialize<UpdateManifest>(File.ReadAllText(path), JsonDefaults.Options) : null;
    }
}
