/*
 * Asks update servers for the newest package matching this install, then downloads that package to
 * a temporary file, checks its SHA-256 and moves it into a downloads cache.
 * FindLatestUpdatePackageAsync returns an UpdatePackageInfo built by ParseUpdatePackage from the
 * server's JSON. DownloadAndVerifyAsync takes that object, so the check has to run first. Both
 * methods share one HttpClient, which is created with a 30-second timeout unless the caller
 * supplies one.
 */
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace NeoMate.Updater;

public sealed class UpdateDownloadService : IUpdateDownloadService
{
    private readonly InstallRequest _request;
    private readonly UpdaterLogger _logger;
    private readonly HttpClient _httpClient;

    public UpdateDownloadService(InstallRequest request, UpdaterLogger logger, HttpClient? httpClient = null)
    {
        _request = request;
        _logger = logger;
        // An injected client is used as it is, with its own timeout; the 30-second limit applies
        // only to the client built here.
        _httpClient = httpClient ?? new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
    }

    public async Task<UpdatePackageInfo> FindLatestUpdatePackageAsync(string[] serverUrls, CancellationToken cancellationToken = default)
    {
        // The license credential, version, channel, package mode and installed package ids are all
        // read from resources/neomate under the install root.
        var neomateDir = Path.Combine(_request.InstallRoot, "resources", "neomate");
        var credential = RepairRequestFactory.ReadLicenseCredential(neomateDir);
        // In repair mode (matched case-insensitively) the request reports version 0.0.0, an empty
        // installed_package_ids list and repair_mode true, so no state of the current install is
        // sent beyond the identity fields.
        var payload = new Dictionary<string, object?>
        {
            ["product"] = "NeoMate",
            ["current_version"] = CurrentVersionForUpdateCheck(neomateDir),
            ["channel"] = RepairRequestFactory.ReadChannel(neomateDir),
            ["package_mode"] = RepairRequestFactory.ReadPackageMode(neomateDir),
            ["platform"] = "windows",
            ["arch"] = "x64",
            ["machine_id"] = RepairRequestFactory.MachineId(),
            ["activation_id"] = RepairRequestFactory.ReadActivationId(credential),
            ["license_id"] = RepairRequestFactory.ReadLicenseId(credential),
            ["installed_package_ids"] = string.Equals(_request.Mode, "repair", StringComparison.OrdinalIgnoreCase)
                ? Array.Empty<string>()
                : RepairRequestFactory.ReadInstalledPackageIds(neomateDir),
            ["repair_mode"] = string.Equals(_request.Mode, "repair", StringComparison.OrdinalIgnoreCase),
            ["client_time"] = DateTimeOffset.UtcNow.ToString("O"),
        };
        // The body is serialized once, so the same body, client_time included, is resent to every
        // server that is tried.
        var body = JsonSerializer.Serialize(payload);
        Exception? lastError = null;

        // Servers are tried in the given order and the first response that parses wins. An empty
        // array goes straight to the throw below with a null inner exception.
        foreach (var serverUrl in serverUrls)
        {
            var endpoint = serverUrl.TrimEnd('/') + "/api/client/updates/check";
            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Post, endpoint)
                {
                    Content = new StringContent(body, Encoding.UTF8, "application/json"),
                };
                // The Bearer header is added only when a non-blank credential exists; otherwise
                // the check is sent without authorization.
                if (!string.IsNullOrWhiteSpace(credential))
                {
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", credential);
                }
                using var response = await _httpClient.SendAsync(request, cancellationToken);
                response.EnsureSuccessStatusCode();
                using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
                using var document = await JsonDocument.ParseAsync(stream, cancellationToken: cancellationToken);
                // ParseUpdatePackage throws InvalidOperationException when no update is offered,
                // and the filter below catches that type, so a server reporting no update leads to
                // the next server being asked.
                return ParseUpdatePackage(document.RootElement);
            }
            catch (Exception exception) when (!cancellationToken.IsCancellationRequested && exception is HttpRequestException or TaskCanceledException or JsonException or InvalidOperationException)
            {
                // Only the last failure is kept as the inner exception; earlier ones appear only
                // in the log. A timeout surfaces as TaskCanceledException and is retried, but once
                // the caller's token is cancelled the filter is false and the exception
                // propagates.
                lastError = exception;
                _logger.Error($"Update check failed endpoint={endpoint} error={exception.Message}");
            }
        }

        throw new InvalidOperationException("无法连接更新服务器，请稍后重试。", lastError);
    }

    private string CurrentVersionForUpdateCheck(string neomateDir)
    {
        if (string.Equals(_request.Mode, "repair", StringComparison.OrdinalIgnoreCase))
        {
            return "0.0.0";
        }
        return RepairRequestFactory.ReadVersion(neomateDir);
    }

    public async Task<string> DownloadAndVerifyAsync(
        UpdatePackageInfo package,
        string updatesDir,
        Action<string, int> report,
        CancellationToken cancellationToken = default)
    {
        var downloadsDir = Path.Combine(updatesDir, "downloads");
        Directory.CreateDirectory(downloadsDir);
        // Path.GetFileName keeps only the last segment of the server-supplied name, so the file
        // lands directly in downloads.
        var targetPath = Path.Combine(downloadsDir, Path.GetFileName(package.FileName));
        // The process id plus a millisecond UTC timestamp keep temporary names apart, and
        // CreateNew below throws rather than overwrite a file that exists anyway.
        var tempPath = Path.Combine(downloadsDir, $"{Path.GetFileName(package.FileName)}.{Environment.ProcessId}.{DateTimeOffset.UtcNow:yyyyMMddHHmmssfff}.download");

        // ResponseHeadersRead streams the body instead of buffering it whole. A failure here
        // happens before any temporary file exists, so there is nothing to clean up.
        using var response = await _httpClient.GetAsync(package.DownloadUrl, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        response.EnsureSuccessStatusCode();
        // Falls back to the size from the update check when Content-Length is absent; if both are
        // 0, no progress is reported.
        var totalBytes = response.Content.Headers.ContentLength ?? package.SizeBytes;
        using var input = await response.Content.ReadAsStreamAsync(cancellationToken);
        try
        {
            using (var output = new FileStream(tempPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                var buffer = new byte[128 * 1024];
                long received = 0;
                while (true)
                {
                    var read = await input.ReadAsync(buffer, cancellationToken);
                    if (read <= 0)
                    {
                        break;
                    }
                    await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                    received += read;
                    if (totalBytes > 0)
                    {
                        // Maps download progress onto 25 to 49. With totalBytes 1000 and received
                        // 500, round(0.5 * 24) = 12 gives 37. Min holds the result at 49 if more
                        // bytes arrive than expected.
                        var progress = 25 + (int)Math.Min(24, Math.Round((double)received / totalBytes * 24));
                        report("正在下载修复包", progress);
                    }
                }
                // The stream is flushed and closed before hashing so the hash covers every byte
                // written.
                await output.FlushAsync(cancellationToken);
            }

            var actual = Sha256File(tempPath);
            // The comparison ignores case because Sha256File emits lowercase hex. A mismatch
            // throws into the outer catch, which deletes the temporary file.
            if (!string.Equals(actual, package.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("更新包校验失败，请重新下载。");
            }
            try
            {
                // Any earlier cached copy is deleted first because File.Move without overwrite
                // fails if the target exists.
                if (File.Exists(targetPath))
                {
                    File.Delete(targetPath);
                }
                File.Move(tempPath, targetPath);
                return targetPath;
            }
            catch (IOException ex)
            {
                // On an IOException the verified download is still returned under its temporary
                // name. Other exception types reach the outer catch, which deletes the file.
                _logger.Error($"Could not replace cached update package target={targetPath} error={ex.Message}");
                return tempPath;
            }
        }
        catch
        {
            // Cleanup failures are swallowed so that the original exception, rethrown below, is
            // the one the caller sees.
            try
            {
                if (File.Exists(tempPath))
                {
                    File.Delete(tempPath);
                }
            }
            catch
            {
                // Best effort cleanup for temporary package downloads.
            }
            throw;
        }
    }

    private static UpdatePackageInfo ParseUpdatePackage(JsonElement root)
    {
        // GetBoolean throws InvalidOperationException when update_available is not a JSON boolean,
        // the same type as the explicit checks.
        if (!root.TryGetProperty("update_available", out var available) || !available.GetBoolean())
        {
            throw new InvalidOperationException("更新服务器没有返回可用更新包。");
        }
        if (!root.TryGetProperty("package", out var package) || package.ValueKind != JsonValueKind.Object)
        {
            throw new InvalidOperationException("更新服务器没有返回可用更新包。");
        }
        // size_bytes is optional and becomes 0 when it is missing or not an integer. supersedes
        // defaults to an empty array, and every other field must be a non-blank string.
        return new UpdatePackageInfo(
            RequiredString(package, "package_id"),
            RequiredString(package, "file_name"),
            RequiredString(package, "download_url"),
            package.TryGetProperty("size_bytes", out var sizeElement) && sizeElement.TryGetInt64(out var size) ? size : 0,
            RequiredString(package, "sha256"),
            RequiredString(package, "version"),
            ReadStringArray(package, "supersedes"));
    }

    private static string[] ReadStringArray(JsonElement element, string name)
    {
        if (!element.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.Array)
        {
            return Array.Empty<string>();
        }
        // Null and blank entries are dropped. A non-string item such as a number makes GetString
        // throw InvalidOperationException.
        return value.EnumerateArray()
            .Select(item => item.GetString())
            .Where(item => !string.IsNullOrWhiteSpace(item))
            .Select(item => item!)
            .ToArray();
    }

    private static string RequiredString(JsonElement element, string name)
    {
        if (!element.TryGetProperty(name, out var value))
        {
            throw new InvalidOperationException($"更新包缺少 {name}。");
        }
        // GetString returns null for a JSON null, which the blank check catches; other non-string
        // kinds throw InvalidOperationException.
        var text = value.GetString();
        if (string.IsNullOrWhiteSpace(text))
        {
            throw new InvalidOperationException($"更新包缺少 {name}。");
        }
        return text;
    }

    private static string Sha256File(string path)
    {
        using var stream = File.OpenRead(path);
        // Produces 64 lowercase hex characters for comparison with the package's sha256 value.
        return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
    }
}
