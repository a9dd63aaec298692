/*
 * Checks the network side of updating through FakeHttpHandler. UpdateEventReporter must post to
 * the first server in UPDATE_SERVERS that accepts, and send nothing without a credential or
 * package id. UpdateDownloadService must treat incomplete check answers as failed servers and
 * refuse a download whose hash differs. Cancellation must stop both at the first server. Settings
 * come from .env files written under the temp install root.
 */
using System.Net;
using System.Text;
using System.Text.Json;

namespace NeoMate.Updater.Tests;

public class UpdateServiceTests
{
    /// <summary>
    /// Shaped like the header.payload.signature token that RepairRequestFactory reads. The payload
    /// carries the two ids the event must echo, and the signature is a plain word because claims
    /// are read without checking it. Base64Url drops the = padding, so the reader must pad again; a
    /// 10-character payload, for example, gets two.
    /// </summary>
    private static readonly string Credential = string.Join(".",
        Base64Url("""{"alg":"HS256"}"""), Base64Url("""{"license_id":"lic-42","activation_id":"act-7"}"""), "signature");

    [Fact]
    public async Task EventIsPostedOnceToFirstAcceptingServerWithCredentialAndItsIds()
    {
        using var files = new TestFiles();
        files.Write("root/resources/neomate/.env", $"UPDATE_SERVERS=http://a.test,http://b.test,http://c.test\nLICENSE_CREDENTIAL={Credential}\n");
        // a.test answers 500 and b.test accepts, so c.test should never be asked.
        var handler = new FakeHttpHandler((message, _) => message.RequestUri!.Host == "a.test"
            ? new HttpResponseMessage(HttpStatusCode.InternalServerError)
            : FakeHttpHandler.Json("{}"));
        var request = new InstallRequest { InstallRoot = files.Root, PackageId = "pkg-110", TargetVersion = "1.1.0" };

        await new UpdateEventReporter(request, new UpdaterLogger(Path.Combine(files.Dir, "installer.log")), new HttpClient(handler))
            .ReportAsync("install_started", "started");

        Assert.Equal(new[] { "a.test", "b.test" }, handler.Requests.Select(r => r.Request.RequestUri!.Host));
        // Index 1 is the b.test request, the one that was accepted.
        var (sent, body) = handler.Requests[1];
        Assert.Equal("http://b.test/api/client/updates/events", sent.RequestUri!.ToString());
        Assert.Equal("Bearer " + Credential, sent.Headers.Authorization!.ToString());
        using var payload = JsonDocument.Parse(body);
        Assert.Equal("install_started", payload.RootElement.GetProperty("event_type").GetString());
        Assert.Equal("lic-42", payload.RootElement.GetProperty("license_id").GetString());
        Assert.Equal("act-7", payload.RootElement.GetProperty("activation_id").GetString());
    }

    [Fact]
    public async Task EventIsNotSentWithoutCredentialOrPackageId()
    {
        using var files = new TestFiles();
        files.Write("root/resources/neomate/.env", "UPDATE_SERVERS=http://a.test\n");
        var handler = new FakeHttpHandler((_, _) => FakeHttpHandler.Json("{}"));
        var logger = new UpdaterLogger(Path.Combine(files.Dir, "installer.log"));

        await new UpdateEventReporter(new InstallRequest { InstallRoot = files.Root, PackageId = "pkg-110" }, logger, new HttpClient(handler))
            .ReportAsync("install_started", "started");
        // The first reporter has a package id but no credential. The credential is then added
        // through .env.local, but the second request lacks a package id, so neither call may reach
        // the handler.
        files.Write("root/resources/neomate/.env.local", $"LICENSE_CREDENTIAL={Credential}\n");
        await new UpdateEventReporter(new InstallRequest { InstallRoot = files.Root }, logger, new HttpClient(handler))
            .ReportAsync("install_started", "started");

        Assert.Empty(handler.Requests);
    }

    [Fact]
    public async Task AnswerWithoutUpdateAvailableOrWithMissingFieldCountsAsFailedServer()
    {
        using var files = new TestFiles();
        // a.test leaves out update_available and b.test leaves out sha256. Both must count as
        // failed, and the thrown error carries the last server's failure as its inner exception.
        var handler = new FakeHttpHandler((message, _) => FakeHttpHandler.Json(message.RequestUri!.Host == "a.test"
            ? """{"package":{"package_id":"pkg-110"}}"""
            : """{"update_available":true,"package":{"package_id":"pkg-110","file_name":"p.zip","download_url":"http://b.test/p.zip","version":"1.1.0"}}"""));
        var request = new InstallRequest { Mode = "update", InstallRoot = files.Root };
        var service = new UpdateDownloadService(request, new UpdaterLogger(Path.Combine(files.Dir, "installer.log")), new HttpClient(handler));

        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => service.FindLatestUpdatePackageAsync(new[] { "http://a.test", "http://b.test" }));

        Assert.Equal(2, handler.Requests.Count);
        Assert.Contains("sha256", error.InnerException!.Message);
    }

    [Fact]
    public async Task CancelledCheckAndEventStopAtFirstServerAsCancelled()
    {
        using var files = new TestFiles();
        files.Write("root/resources/neomate/.env", $"UPDATE_SERVERS=http://a.test,http://b.test\nLICENSE_CREDENTIAL={Credential}\n");
        using var cancellation = new CancellationTokenSource();
        // The first call into the handler cancels the shared token. The download check and then
        // the event reporter must each stop after one request, leaving two in total instead of
        // four.
        var handler = new FakeHttpHandler((_, _) =>
        {
            cancellation.Cancel();
            throw new TaskCanceledException();
        });
        var request = new InstallRequest { Mode = "update", InstallRoot = files.Root, PackageId = "pkg-110" };
        var logger = new UpdaterLogger(Path.Combine(files.Dir, "installer.log"));

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
            new UpdateDownloadService(request, logger, new HttpClient(handler)).FindLatestUpdatePackageAsync(new[] { "http://a.test", "http://b.test" }, cancellation.Token));
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
            new UpdateEventReporter(request, logger, new HttpClient(handler)).ReportAsync("install_started", "started", cancellationToken: cancellation.Token));

        Assert.Equal(2, handler.Requests.Count);
    }

    [Fact]
    public async Task DownloadWithWrongHashIsRefusedAndTempFileRemoved()
    {
        using var files = new TestFiles();
        var handler = new FakeHttpHandler((_, _) => new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(new byte[] { 1, 2, 3 }) });
        var request = new InstallRequest { Mode = "repair", InstallRoot = files.Root, UpdatesDir = files.UpdatesDir };
        var service = new UpdateDownloadService(request, new UpdaterLogger(Path.Combine(files.Dir, "installer.log")), new HttpClient(handler));
        // The size of 3 matches the three bytes served, so only the hash check can refuse this
        // download.
        var package = new UpdatePackageInfo("pkg-110", "p.zip", "http://a.test/p.zip", 3, new string('0', 64), "1.1.0", Array.Empty<string>());

        await Assert.ThrowsAsync<InvalidOperationException>(() => service.DownloadAndVerifyAsync(package, files.UpdatesDir, (_, _) => { }));

        // The downloads folder is expected to exist yet hold nothing once the refused temp file is
        // removed.
        Assert.Empty(Directory.GetFiles(Path.Combine(files.UpdatesDir, "downloads")));
    }

    /// <summary>
    /// Turns standard base64 into base64url: padding is dropped, and + and / become - and _.
    /// </summary>
    private static string Base64Url(string text) =>
        Convert.ToBase64String(Encoding.UTF8.GetBytes(text)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
