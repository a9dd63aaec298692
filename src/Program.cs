using System.Text.Json;

namespace NeoMate.Updater;

internal static class Program
{
    /// <summary>
    /// Reads the request from --request FILE, or builds the repair request from the updater's own
    /// path. An updater inside the install root first relocates: it writes the request, copies
    /// itself to a run folder, starts the copy and exits.
    /// </summary>
    [STAThread]
    private static void Main(string[] args)
    {
        var updaterExePath = Application.ExecutablePath;
        var request = ReadRequest(args);
        var effectiveRequest = request ?? RepairRequestFactory.CreateFromUpdaterPath(updaterExePath);
        if (UpdaterBootstrap.ShouldRelocate(updaterExePath, effectiveRequest, args))
        {
            var requestPath = UpdaterBootstrap.WriteRequest(effectiveRequest, effectiveRequest.UpdatesDir);
            var relocatedExePath = UpdaterBootstrap.CopyToRunDirectory(updaterExePath, effectiveRequest.UpdatesDir);
            UpdaterBootstrap.StartRelocated(relocatedExePath, requestPath);
            return;
        }

        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new UpdaterWindow(request));
    }

    private static InstallRequest? ReadRequest(string[] args)
    {
        var index = Array.FindIndex(args, arg => string.Equals(arg, "--request", StringComparison.OrdinalIgnoreCase));
        if (index < 0 || index + 1 >= args.Length) return null;
        return JsonSerializer.Deserialize<InstallRequest>(File.ReadAllText(args[index + 1]), JsonDefaults.Options);
    }
}
