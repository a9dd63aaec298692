using System.Text.Json;

namespace NeoMate.Updater;

/// <summary>
/// What the app asks the updater to do. The app writes it as JSON and starts the updater with
/// --request FILE; repair mode builds it from the updater's own path instead.
/// </summary>
public sealed record InstallRequest
{
    public string Mode { get; init; } = "";
    public string InstallRoot { get; init; } = "";
    public string UpdatesDir { get; init; } = "";
    public string? LogPath { get; init; }
    public string? PackageId { get; init; }
    public string? TargetVersion { get; init; }
    public string PackagePath { get; init; } = "";
    public string? PackageSha256 { get; init; }
    public string[]? PackageSupersedes { get; init; }
    public int OldPid { get; init; }
    public bool RestartAfterUpdate { get; init; }
    public string AppExePath { get; init; } = "";
}

/// <summary>
/// Every file the updater reads or writes uses snake_case names, read regardless of case.
/// </summary>
public static class JsonDefaults
{
    public static JsonSerializerOptions Options { get; } = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        PropertyNameCaseInsensitive = true,
        WriteIndented = true,
    };
}
