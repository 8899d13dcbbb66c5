/*
 * Tests ModSyncService end to end, using the real FileChecker and FileDownloadService over a fake
 * repository. The tests cover falling back to a second URL, retrying a failing download, and
 * throwing when no URL answers.
 */
namespace DorsaTec.Tests;

using Microsoft.Extensions.Logging.Abstractions;
using static DorsaTec.Tests.RepositoryHandler;

public sealed class ModSyncServiceTests
{
    private static ModSyncService Service(RepositoryHandler handler)
    {
        var httpClient = new HttpClient(handler);
        return new ModSyncService(
            new FileChecker(httpClient, NullLogger<FileChecker>.Instance),
            new FileDownloadService(httpClient, NullLogger<FileDownloadService>.Instance),
            NullLogger<ModSyncService>.Instance);
    }

    private static RepositoryHandler Repository(string tfarListing) => new()
    {
        Pages =
        {
            ["http://repo.test/"] = NginxRow("%40TFAR/", "13-Dec-2026 10:00", "-"),
            ["http://repo.test/@TFAR/"] = tfarListing,
            ["http://repo.test/@TFAR/new.pbo"] = "abcd",
        }
    };

    [Fact]
    public async Task SyncAsync_FallsBackToNextRepositoryAndDownloadsWhatIsMissing()
    {
        using var folder = new TempFolder();
        folder.Write("@TFAR/current.pbo", "123456");
        // current.pbo is 6 bytes both locally and on the server, so only new.pbo, 4 bytes, needs
        // downloading.
        var handler = Repository(NginxRow("new.pbo", "01-Jan-2026 10:00", "4") + NginxRow("current.pbo", "01-Jan-2026 10:00", "6"));
        var stages = new List<SyncStage>();
        var progress = new List<SyncProgress>();

        var result = await Service(handler).SyncAsync(
            new SyncRequest(folder.Path, false, false, ["http://down.test/", "http://repo.test/"]),
            new SynchronousProgress<SyncStatus>(s => stages.Add(s.Stage)),
            new SynchronousProgress<SyncProgress>(progress.Add));

        // 2 server files, 1 download of 4 bytes, no failures and nothing left after verification.
        Assert.Equal((2, 1, 4L, 0, 0),
            (result.ServerFileCount, result.InitialDownloadCount, result.InitialDownloadSize, result.FailedFiles.Count, result.RemainingFiles.Count));
        Assert.Equal("abcd", File.ReadAllText(Path.Combine(folder.Path, "@TFAR", "new.pbo")));
        // Every stage is reported, in the enum's order.
        Assert.Equal(Enum.GetValues<SyncStage>(), stages.Distinct());
        // down.test answers 404, so the list is fetched twice.
        Assert.Equal(2, stages.Count(s => s == SyncStage.FetchingFileList));
        Assert.Equal((100, "1/1"), (progress[^1].Percentage, progress[^1].Files));
    }

    [Fact]
    public async Task SyncAsync_RetriesFailingDownloadThenReportsItFailedAndRemaining()
    {
        using var folder = new TempFolder();
        var handler = Repository(NginxRow("new.pbo", "01-Jan-2026 10:00", "4") + NginxRow("broken.pbo", "01-Jan-2026 10:00", "3"));

        var result = await Service(handler).SyncAsync(
            new SyncRequest(folder.Path, false, false, ["http://repo.test/"], MaxRetries: 2));

        // With MaxRetries 2 the missing broken.pbo is requested twice, then reported both as
        // failed and as still out of sync.
        Assert.Equal(2, handler.Requests["http://repo.test/@TFAR/broken.pbo"]);
        Assert.Equal(["@TFAR/broken.pbo"], result.FailedFiles);
        Assert.Equal("@TFAR/broken.pbo", Assert.Single(result.RemainingFiles).RelativePath);
    }

    [Fact]
    public async Task SyncAsync_ThrowsWhenNoRepositoryAnswers()
    {
        using var folder = new TempFolder();

        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => Service(new RepositoryHandler()).SyncAsync(
            new SyncRequest(folder.Path, false, false, ["http://down.test/", "http://gone.test/"])));

        // The inner exception is the last repository's error.
        Assert.Contains("gone.test", error.InnerException!.Message);
    }
}
