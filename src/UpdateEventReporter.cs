/*
 * Sends a report of an update event to the update servers and only logs network failures.
 * ReportAsync returns without sending anything when the request has no package id or no license
 * credential is stored. Otherwise it posts one JSON body to each server listed in
 * resources/neomate, stopping at the first success status. If every server fails it still returns
 * normally. Cancelling the caller's token lets the exception escape.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace NeoMate.Updater;

public sealed class UpdateEventReporter
{
    private readonly InstallRequest _request;
    private readonly UpdaterLogger _logger;
    private readonly HttpClient _httpClient;

    public UpdateEventReporter(InstallRequest request, UpdaterLogger logger, HttpClient? httpClient = null)
    {
        _request = request;
        _logger = logger;
        // The default timeout is 10 seconds; an injected client keeps its own timeout.
        _httpClient = httpClient ?? new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
    }

    public async Task ReportAsync(
        string eventType,
        string status,
        string? errorMessage = null,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(_request.PackageId))
        {
            return;
        }
        var neomateDir = Path.Combine(_request.InstallRoot, "resources", "neomate");
        var credential = RepairRequestFactory.ReadLicenseCredential(neomateDir);
        if (string.IsNullOrWhiteSpace(credential))
        {
            return;
        }
        // package_mode is fixed to update and metadata is always an empty object. error_message is
        // null when blank and is otherwise cut to 500 characters.
        var payload = new Dictionary<string, object?>
        {
            ["event_type"] = eventType,
            ["package_id"] = _request.PackageId,
            ["current_version"] = RepairRequestFactory.ReadVersion(neomateDir),
            ["target_version"] = _request.TargetVersion,
            ["package_mode"] = "update",
            ["platform"] = "windows",
            ["arch"] = "x64",
            ["machine_id"] = RepairRequestFactory.MachineId(),
            ["license_id"] = RepairRequestFactory.ReadLicenseId(credential),
            ["activation_id"] = RepairRequestFactory.ReadActivationId(credential),
            ["status"] = status,
            ["error_message"] = string.IsNullOrWhiteSpace(errorMessage) ? null : Shorten(errorMessage, 500),
            ["client_time"] = DateTimeOffset.UtcNow.ToString("O"),
            ["metadata"] = new Dictionary<string, object?>(),
        };
        var body = JsonSerializer.Serialize(payload);
        foreach (var serverUrl in RepairRequestFactory.ReadUpdateServers(neomateDir))
        {
            var endpoint = serverUrl.TrimEnd('/') + "/api/client/updates/events";
            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Post, endpoint)
                {
                    Content = new StringContent(body, Encoding.UTF8, "application/json"),
                };
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", credential);
                using var response = await _httpClient.SendAsync(request, cancellationToken);
                // The first 2xx response ends reporting. A non-success status is logged and the
                // next server is tried.
                if (response.IsSuccessStatusCode)
                {
                    return;
                }
                _logger.Error($"Update event report failed endpoint={endpoint} status={(int)response.StatusCode}");
            }
            catch (Exception exception) when (!cancellationToken.IsCancellationRequested && exception is HttpRequestException or TaskCanceledException or JsonException)
            {
                _logger.Error($"Update event report failed endpoint={endpoint} error={exception.Message}");
            }
        }
    }

    /// <summary>
    /// Cuts by UTF-16 char count, so a 600-character message keeps its first 500 characters.
    /// </summary>
    private static string Shorten(string value, int maxLength) => value.Length <= maxLength ? value : value[..maxLength];
}
