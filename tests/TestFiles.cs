/*
 * Test helpers for the updater tests. TestFiles gives each test its own temp folder with an
 * install-root layout and builds package zips. FakeHttpHandler stands in for the network: it
 * answers every request from a test's function and records it. Disposing TestFiles deletes the
 * whole folder.
 */
using System.IO.Compression;
using System.Text;

namespace NeoMate.Updater.Tests;

/// <summary>
/// A temp install root with the layout the updater expects, and package zips laid out as
/// releases ship them: one top-level folder holding the files and a release manifest.
/// </summary>
internal sealed class TestFiles : IDisposable
{
    /// <summary>
    /// A new GUID per instance keeps parallel tests from sharing files. The folder itself is only
    /// created by the first Write or Package.
    /// </summary>
    public string Dir { get; } = Path.Combine(Path.GetTempPath(), "neomate-tests-" + Guid.NewGuid().ToString("N"));
    public string Root => Path.Combine(Dir, "root");
    public string NeomateDir => Path.Combine(Root, "resources", "neomate");
    public string UpdatesDir => Path.Combine(NeomateDir, "data", "updates");

    public string Write(string relativePath, string content)
    {
        var path = Path.Combine(Dir, relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, content);
        return path;
    }

    /// <summary>
    /// With $$, single braces stay literal JSON and {{...}} interpolates. The delete value is
    /// pasted in raw, so callers pass already quoted items joined by commas.
    /// </summary>
    public static string Manifest(string product = "NeoMate", string platform = "windows", string packageMode = "update", string delete = "") =>
        $$"""{"product":"{{product}}","version":"1.1.0","package_mode":"{{packageMode}}","platform":"{{platform}}","arch":"x64","preserve":[],"delete":[{{delete}}],"files":[]}""";

    public string Package(string manifest, params (string Path, string Content)[] files)
    {
        // A fresh source folder per call keeps the files of two packages from mixing.
        // CreateFromDirectory leaves the folder itself out, so NeoMate-1.1.0 is the zip's single
        // top-level entry.
        var source = Path.Combine(Dir, "package-source-" + Guid.NewGuid().ToString("N"));
        Write(Path.Combine(source, "NeoMate-1.1.0", "release-manifest.json"), manifest);
        foreach (var file in files) Write(Path.Combine(source, "NeoMate-1.1.0", file.Path), file.Content);
        var zipPath = Path.Combine(Dir, Guid.NewGuid().ToString("N") + ".zip");
        ZipFile.CreateFromDirectory(source, zipPath);
        return zipPath;
    }

    public void Dispose()
    {
        if (Directory.Exists(Dir)) Directory.Delete(Dir, recursive: true);
    }
}

/// <summary>
/// Answers each request from the given function and records the request and its body.
/// </summary>
internal sealed class FakeHttpHandler : HttpMessageHandler
{
    private readonly Func<HttpRequestMessage, string, HttpResponseMessage> _answer;
    public List<(HttpRequestMessage Request, string Body)> Requests { get; } = new();

    public FakeHttpHandler(Func<HttpRequestMessage, string, HttpResponseMessage> answer) => _answer = answer;

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var body = request.Content == null ? "" : await request.Content.ReadAsStringAsync();
        // The request is recorded before the answer runs, so requests whose answer throws are
        // still counted.
        Requests.Add((request, body));
        return _answer(request, body);
    }

    public static HttpResponseMessage Json(string json) =>
        new(System.Net.HttpStatusCode.OK) { Content = new StringContent(json, Encoding.UTF8, "application/json") };
}
