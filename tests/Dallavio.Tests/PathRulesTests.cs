/*
 * Table-driven tests for WindowsPath parsing and PathPreflight checks. TryParseAbsolute yields a
 * root key, segments and a display form, and TryNormalizeRelative yields a backslash-joined
 * relative path. ValidatePair checks one source and destination pair, and ValidateCrossTask checks
 * a candidate task against other tasks, all through the issue codes and severities in the report.
 */
using Dallavio.Core.Domain;
using Dallavio.Core.Paths;
using Dallavio.Core.Preflight;

namespace Dallavio.Tests;

public class PathRulesTests
{
    /// <summary>
    /// From the cases: "d:/Docs\" gives key "D:", segment Docs and display "d:\Docs". UNC roots key
    /// as "unc:" plus the lower-cased server and share, and a bare root such as "D:\" displays as
    /// "D:".
    /// </summary>
    [Theory]
    [InlineData(@"D:\Docs", "D:", "Docs", @"D:\Docs")]
    [InlineData(@"d:/Docs\", "D:", "Docs", @"d:\Docs")]
    [InlineData(@"D:\", "D:", "", "D:")]
    [InlineData(@"\\Server\Share\Docs\Sub", "unc:server:share", @"Docs\Sub", @"\\Server\Share\Docs\Sub")]
    [InlineData(@"//server/SHARE", "unc:server:share", "", "//server/SHARE")]
    public void TryParseAbsolute_AcceptsDriveAndUncPaths(string raw, string rootKey, string segments, string display)
    {
        Assert.True(WindowsPath.TryParseAbsolute(raw, out var path, out var error), error);
        Assert.Equal(rootKey, path.RootKey);
        Assert.Equal(segments, string.Join('\\', path.Segments));
        Assert.Equal(display, path.Display);
    }

    [Fact]
    public void TryParseAbsolute_AcceptsSlashRootOnlyOffWindows()
    {
        // "/tmp/x" parses only off Windows, with root key "/" and segments tmp and x.
        var parsed = WindowsPath.TryParseAbsolute("/tmp/x", out var path, out _);

        Assert.Equal(!OperatingSystem.IsWindows(), parsed);
        if (parsed)
        {
            Assert.Equal("/", path!.RootKey);
            Assert.Equal(new[] { "tmp", "x" }, path.Segments);
        }
    }

    /// <summary>
    /// Rejected inputs: empty, relative, drive-relative "D:Docs", dot segments, invalid characters,
    /// UNC without a share and a bad server name. Each rejection gives a null path and a non-empty
    /// error.
    /// </summary>
    [Theory]
    [InlineData("")]
    [InlineData(@"Docs\a")]
    [InlineData("D:Docs")]
    [InlineData(@"D:\Docs\..\Other")]
    [InlineData(@"D:\Do<cs")]
    [InlineData(@"\\Server")]
    [InlineData(@"\\Ser*ver\Share")]
    public void TryParseAbsolute_RejectsWithReason(string raw)
    {
        Assert.False(WindowsPath.TryParseAbsolute(raw, out var path, out var error));
        Assert.Null(path);
        Assert.False(string.IsNullOrWhiteSpace(error));
    }

    /// <summary>
    /// Forward slashes become backslashes and a trailing separator is dropped.
    /// </summary>
    [Theory]
    [InlineData(@"a/b\c\", @"a\b\c")]
    [InlineData("file.txt", "file.txt")]
    public void TryNormalizeRelative_GivesBackslashForm(string raw, string expected)
    {
        Assert.True(WindowsPath.TryNormalizeRelative(raw, out var normalized, out var error), error);
        Assert.Equal(expected, normalized);
    }

    /// <summary>
    /// Rooted, drive-qualified, empty, dot-segment and invalid-character inputs are all rejected
    /// with a null result and an error.
    /// </summary>
    [Theory]
    [InlineData("")]
    [InlineData(@"\a")]
    [InlineData(@"C:\a")]
    [InlineData(@"a\..\b")]
    [InlineData("a|b")]
    public void TryNormalizeRelative_RejectsRootedEmptyAndDotSegments(string raw)
    {
        Assert.False(WindowsPath.TryNormalizeRelative(raw, out var normalized, out var error));
        Assert.Null(normalized);
        Assert.False(string.IsNullOrWhiteSpace(error));
    }

    /// <summary>
    /// Reserved device names, with or without an extension, a trailing space, ".." and a colon are
    /// flagged as unsafe. Longer names such as CONSOLE and names starting with a dot are allowed.
    /// </summary>
    [Theory]
    [InlineData("con", true)]
    [InlineData("CON.txt", true)]
    [InlineData("name ", true)]
    [InlineData("..", true)]
    [InlineData("a:b", true)]
    [InlineData("CONSOLE", false)]
    [InlineData(".gitignore", false)]
    public void IsUnsafeSegment_FlagsNamesWindowsCannotHold(string segment, bool unsafeName)
    {
        Assert.Equal(unsafeName, WindowsPath.IsUnsafeSegment(segment));
    }

    /// <summary>
    /// Case and separator differences still count as the same folder. Drive roots and UNC
    /// destinations are blocked, and empty or drive-relative paths give EmptyPath or InvalidPath.
    /// </summary>
    [Theory]
    [InlineData(@"D:\Docs", @"d:/docs\", PreflightCode.SourceEqualsDestination)]
    [InlineData(@"D:\Docs", @"D:\Docs\Backup", PreflightCode.DestinationUnderSource)]
    [InlineData(@"D:\Backup\Docs", @"D:\Backup", PreflightCode.SourceUnderDestination)]
    [InlineData(@"D:\Docs", @"E:\", PreflightCode.DriveRootNotAllowed)]
    [InlineData(@"D:\Docs", @"\\Nas\Share\Backup", PreflightCode.UncNotAllowed)]
    [InlineData("", @"E:\Backup", PreflightCode.EmptyPath)]
    [InlineData(@"D:\Docs", "E:Backup", PreflightCode.InvalidPath)]
    public void ValidatePair_Blocks(string source, string destination, PreflightCode code)
    {
        var report = PathPreflight.ValidatePair(new BackupSourceConfig { LocalPath = source }, new BackupDestinationConfig { LocalPath = destination });

        Assert.True(report.IsBlocked);
        Assert.True(report.Has(code), string.Join("; ", report.Issues));
    }

    /// <summary>
    /// Siblings that share a name prefix, Docs and Docs2, are not nested, so no issue is raised in
    /// either direction.
    /// </summary>
    [Theory]
    [InlineData(@"D:\Docs", @"D:\Docs2")]
    [InlineData(@"D:\Docs2", @"D:\Docs")]
    public void ValidatePair_AllowsSeparateFolders(string source, string destination)
    {
        var report = PathPreflight.ValidatePair(new BackupSourceConfig { LocalPath = source }, new BackupDestinationConfig { LocalPath = destination });

        Assert.Empty(report.Issues);
    }

    /// <summary>
    /// The candidate is D:\A to E:\Backup\A. The other task's destination may lie below or above
    /// the candidate's destination, may lie under the candidate's source (D:\A\Sub), or may have a
    /// source under the candidate's destination (E:\Backup\A\Live). Each case gives exactly one
    /// Block issue.
    /// </summary>
    [Theory]
    [InlineData(@"D:\B", @"E:\Backup\A\B", PreflightCode.CrossTaskDestinationOverlap)]
    [InlineData(@"D:\B", @"E:\Backup", PreflightCode.CrossTaskDestinationOverlap)]
    [InlineData(@"D:\Work", @"D:\A\Sub", PreflightCode.CrossTaskSourceOverlapsOtherDestination)]
    [InlineData(@"E:\Backup\A\Live", @"F:\B", PreflightCode.CrossTaskDestinationOverlapsOtherSource)]
    public void ValidateCrossTask_BlocksOverlapWithOtherTask(string otherSource, string otherDestination, PreflightCode code)
    {
        var candidate = MakeTask(@"D:\A", @"E:\Backup\A");

        var report = PathPreflight.ValidateCrossTask(candidate, [MakeTask(otherSource, otherDestination)]);

        var issue = Assert.Single(report.Issues);
        Assert.Equal(code, issue.Code);
        Assert.Equal(PreflightSeverity.Block, issue.Severity);
    }

    [Fact]
    public void ValidateCrossTask_IgnoresSelfDisabledAndIgnoredDestinationOverlaps()
    {
        var candidate = MakeTask(@"D:\A", @"E:\Backup\A");
        var savedSelf = new BackupTaskConfig { Id = candidate.Id, Source = { LocalPath = @"D:\A" }, Destination = { LocalPath = @"E:\Backup\A" } };
        var disabled = MakeTask(@"D:\B", @"E:\Backup\A");
        disabled.Enabled = false;
        var ignored = MakeTask(@"D:\C", @"E:\Backup");

        // A task with the candidate's own Id counts as itself, a disabled task is skipped, and a
        // task whose id is in the ignore set is skipped even though its destination contains the
        // candidate's.
        var report = PathPreflight.ValidateCrossTask(candidate, [savedSelf, disabled, ignored], new HashSet<Guid> { ignored.Id });

        Assert.Empty(report.Issues);
    }

    /// <summary>
    /// Each task is named after its source path.
    /// </summary>
    private static BackupTaskConfig MakeTask(string source, string destination)
        => new() { Name = source, Source = { LocalPath = source }, Destination = { LocalPath = destination } };
}
