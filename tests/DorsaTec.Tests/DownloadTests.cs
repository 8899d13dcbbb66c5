/*
 * Tests FileDownloadService and DownloadProgressTracker. A download lands in a folder created for
 * it, with its bytes reported, and a failed one leaves no file behind. The tracker turns bytes
 * into a percentage, or into placeholders when the total is unknown.
 */
namespace DorsaTec.Tests;

using Microsoft.Extensions.Logging.Abstractions;

public sealed class DownloadTests
{
    [Fact]
    public async Task DownloadFileAsync_WritesFileAndReportsBytes_OrLeavesNothingOnFailure()
    {
        using var folder = new TempFolder();
        var handler = new RepositoryHandler { Pages = { ["http://repo.test/tfar.pbo"] = "hello world" } };
        var service = new FileDownloadService(new HttpClient(handler), NullLogger<FileDownloadService>.Instance);
        var reported = 0L;
        var target = Path.Combine(folder.Path, "@TFAR", "tfar.pbo");

        await service.DownloadFileAsync("http://repo.test/tfar.pbo", target, new SynchronousProgress<long>(b => reported += b));

        Assert.Equal("hello world", File.ReadAllText(target));
        // 11 is the length of "hello world"; the parent @TFAR folder did not exist before the
        // call.
        Assert.Equal(11, reported);

        var failed = Path.Combine(folder.Path, "@TFAR", "gone.pbo");
        await Assert.ThrowsAsync<HttpRequestException>(() => service.DownloadFileAsync("http://repo.test/gone.pbo", failed));
        // A 404 throws and must leave neither the target nor a .download file behind.
        Assert.False(File.Exists(failed) || File.Exists(failed + ".download"));
    }

    [Fact]
    public void DownloadProgressTracker_ReportsPercentage_AndPlaceholdersForUnknownTotal()
    {
        (int Percentage, long, long, string, string, string Remaining) last = default;
        var progress = new SynchronousProgress<(int, long, long, string, string, string)>(r => last = r);

        // 750 of 1000 bytes gives 75 percent.
        new DownloadProgressTracker(1000, 1, progress).UpdateProgress(750);
        Assert.Equal(75, last.Percentage);

        var unknownTotal = new DownloadProgressTracker(0, 1, progress);
        Thread.Sleep(150); // past the first 0.1 s, where any tracker shows a zero speed
        unknownTotal.UpdateProgress(750);
        // A total of zero gives 0 percent and a placeholder remaining time.
        Assert.Equal((0, "--:--:--"), (last.Percentage, last.Remaining));
    }
}
