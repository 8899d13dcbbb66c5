/*
 * Tests FileChecker against fake repositories served by RepositoryHandler. The tests cover reading
 * nginx and Apache directory listings into FileMetadata, failing on pages it cannot read, choosing
 * which local files need downloading, and deleting local files the server no longer lists. Each
 * test builds its own handler and, where files are needed, its own TempFolder.
 */
namespace DorsaTec.Tests;

using Microsoft.Extensions.Logging.Abstractions;
using static DorsaTec.Tests.RepositoryHandler;

public sealed class FileCheckerTests
{
    /// <summary>
    /// Root page of an nginx listing with a parent link, two mod folders, a dot folder, a file and
    /// a .zsync file.
    /// </summary>
    private static RepositoryHandler NginxRepository() => new()
    {
        Pages =
        {
            ["http://repo.test/"] = NginxRow("../", "", "") +
                                    NginxRow("%40TFAR/", "13-Dec-2026 10:00", "-") +
                                    NginxRow("%40RHSAFRF/", "13-Dec-2026 10:00", "-") +
                                    NginxRow(".a3s/", "13-Dec-2026 10:00", "-") +
                                    NginxRow("mod.cpp", "13-Dec-2026 10:00", "1234") +
                                    NginxRow("mod.cpp.zsync", "13-Dec-2026 10:00", "12"),
            ["http://repo.test/@TFAR/"] = NginxRow("../", "", "") + NginxRow("tfar.pbo", "12-Dec-2026 09:30", "5"),
            ["http://repo.test/@RHSAFRF/"] = NginxRow("rhs.pbo", "12-Dec-2026 09:30", "7"),
        }
    };

    /// <summary>
    /// The third constructor argument makes the checker leave RHS folders out of the list.
    /// </summary>
    private static FileChecker Checker(RepositoryHandler handler, bool skipRhsFiles = false) =>
        new(new HttpClient(handler), NullLogger<FileChecker>.Instance, skipRhsFiles);

    [Fact]
    public async Task GetFilesFromRepoAsync_ReadsNginxListingWithSubFolders()
    {
        var files = await Checker(NginxRepository()).GetFilesFromRepoAsync("http://repo.test");

        // Root files come before subfolder files, and ../, .a3s/ and mod.cpp.zsync are left out; a
        // root URL without a trailing slash reads the same page.
        Assert.Equal(["mod.cpp", "@TFAR/tfar.pbo", "@RHSAFRF/rhs.pbo"], files.Select(f => f.RelativePath));
        var tfar = files[1];
        // Path keeps the href as written, %40 included, while RelativePath holds the decoded @
        // name; an nginx row gives an exact size, zero tolerance and date checking switched on.
        Assert.Equal("http://repo.test/%40TFAR/tfar.pbo", tfar.Path);
        Assert.Equal((5, 0, new DateTime(2026, 12, 12, 9, 30, 0), true),
            (tfar.Size, tfar.SizeTolerance, tfar.LastModified, tfar.CheckLastModified));

        var withoutRhs = await Checker(NginxRepository(), skipRhsFiles: true).GetFilesFromRepoAsync("http://repo.test/");
        Assert.Equal(["mod.cpp", "@TFAR/tfar.pbo"], withoutRhs.Select(f => f.RelativePath));
    }

    [Fact]
    public async Task GetFilesFromRepoAsync_ReadsApacheRowWithRoundedSizeFromMirror()
    {
        var handler = new RepositoryHandler
        {
            Pages =
            {
                ["https://mirror.example/"] =
                    "<tr><td valign=\"top\"><img src=\"/icons/unknown.gif\" alt=\"[   ]\"></td>" +
                    "<td><a href=\"big.pbo\">big.pbo</a></td><td align=\"right\">2026-12-13 10:00  </td>" +
                    "<td align=\"right\">1.5M</td><td>&nbsp;</td></tr>"
            }
        };

        var file = Assert.Single(await Checker(handler).GetFilesFromRepoAsync("https://mirror.example/"));

        // The Apache size 1.5M becomes 1.5 × 1048576 = 1572864 bytes with a tolerance of 104858
        // bytes, and date checking is off for this listing.
        Assert.Equal(("big.pbo", 1572864, 104858, new DateTime(2026, 12, 13, 10, 0, 0), false),
            (file.RelativePath, file.Size, file.SizeTolerance, file.LastModified, file.CheckLastModified));
    }

    [Fact]
    public async Task GetFilesFromRepoAsync_ThrowsOnMissingOrUnreadablePage()
    {
        var handler = new RepositoryHandler { Pages = { ["http://repo.test/"] = "<html><body>maintenance</body></html>" } };

        // A page with no rows and a 404 page both give InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => Checker(handler).GetFilesFromRepoAsync("http://repo.test/"));
        await Assert.ThrowsAsync<InvalidOperationException>(() => Checker(handler).GetFilesFromRepoAsync("http://gone.test/"));
    }

    [Fact]
    public async Task CompareFilesAsync_FindsMissingWrongSizedAndNewerFiles()
    {
        using var folder = new TempFolder();
        var now = DateTime.UtcNow;
        foreach (var name in new[] { "wrong.pbo", "newer.pbo", "current.pbo" })
            File.SetLastWriteTimeUtc(folder.Write("@TFAR/" + name, "12345"), now.AddDays(-1));
        folder.Write("@TFAR/rounded.pbo", new string('x', 900));
        FileMetadata Server(string path, long size, DateTime date, long tolerance = 0) =>
            new("http://repo.test/" + path, path, size, date, tolerance, true);

        var (toDownload, totalSize) = await Checker(new RepositoryHandler()).CompareFilesAsync(
        [
            Server("@TFAR/missing.pbo", 10, now),
            Server("@TFAR/wrong.pbo", 100, now.AddDays(-2)),
            Server("@TFAR/newer.pbo", 5, now),
            Server("@TFAR/current.pbo", 5, now.AddDays(-2)),
            Server("@TFAR/rounded.pbo", 1024, now.AddDays(-2), tolerance: 205),
            Server("@RHSAFRF/rhs.pbo", 1000, now),
            Server("@CUP_Terrains_Core/cup.pbo", 1000, now),
        ], folder.Path, skipRHSFiles: true, skipCUPFiles: true);

        // missing.pbo is absent, wrong.pbo is 5 bytes against 100, and newer.pbo has the right
        // size but a server date after its local one. current.pbo is older on the server,
        // rounded.pbo is 124 bytes off but within its tolerance of 205, and the flags skip the RHS
        // and CUP entries.
        Assert.Equal(["@TFAR/missing.pbo", "@TFAR/newer.pbo", "@TFAR/wrong.pbo"],
            toDownload.Select(f => f.RelativePath).Order());
        // 10 + 100 + 5 = 115, the server sizes of the three files to download.
        Assert.Equal(115, totalSize);
    }

    [Fact]
    public async Task DeleteOrphanedFilesAsync_DeletesOnlyUnlistedFilesInManagedFolders()
    {
        using var folder = new TempFolder();
        var listed = folder.Write("@TFAR/addons/tfar.pbo", "1");
        var orphan = folder.Write("@TFAR/addons/old.pbo", "2");
        var unmanaged = folder.Write("@Other/addons/x.pbo", "3");
        var rootFile = folder.Write("notes.txt", "4");
        var checker = Checker(new RepositoryHandler());

        await checker.DeleteOrphanedFilesAsync(
            [new("http://repo.test/@TFAR/addons/tfar.pbo", "@TFAR/addons/tfar.pbo", 1, DateTime.MinValue, 0, true)],
            folder.Path);

        // Only old.pbo goes: it sits in @TFAR, a folder the list names, while @Other and the root
        // file are left alone.
        Assert.Equal([true, false, true, true], new[] { listed, orphan, unmanaged, rootFile }.Select(File.Exists));
        // An empty server list throws, and the listed file is still there afterwards.
        await Assert.ThrowsAsync<InvalidOperationException>(() => checker.DeleteOrphanedFilesAsync([], folder.Path));
        Assert.True(File.Exists(listed));
    }
}
