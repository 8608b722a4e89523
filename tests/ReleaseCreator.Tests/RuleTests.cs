/*
 * Unit tests for the commit parsing, version parsing and bumping, release type mapping, result bag
 * and changelog rules, each run directly on the classes without the program or git.
 */
using dorrenex.changelog.builders;
using dorrenex.nuke.releasecreator.Helpers;
using dorrenex.nuke.releasecreator.Mappers;
using dorrenex.nuke.releasecreator.Models;
using dorrenex.nuke.releasecreator.Parsers;
using dorrenex.nuke.releasecreator.Repository;

namespace ReleaseCreator.Tests;

/// <summary>The rules the targets rest on.</summary>
public class RuleTests
{
    [Theory]
    [InlineData("feat: add export", "feat")]
    [InlineData("fix(names)!: trim names\n\nbody", "fix")]
    [InlineData("docs: explain settings", null)]
    [InlineData("Merge branch 'feature'", null)]
    [InlineData("feat add export", null)]
    public void CommitParserReadsOnlyAllowedConventionalTypes(string message, string? expectedType)
    {
        // Only feat and fix are allowed. The second case shows that a scope, a "!" and a body are
        // ignored. docs is refused as not allowed, and the last two lack the colon the pattern
        // needs.
        Assert.Equal(expectedType, new CommitParser().ParseConventionalCommit(message, ["feat", "fix"]).CommitType);
    }

    [Fact]
    public void ReleaseNumberParserNamesAMalformedVersion()
    {
        // A two-part version fails the anchored pattern, and the message quotes the input.
        var error = Assert.Throws<FormatException>(() => new ReleaseNumberParser().Parse("1.4"));
        Assert.Contains("'1.4'", error.Message);
    }

    [Theory]
    [InlineData(ReleaseType.Major, "2.0.0")]
    [InlineData(ReleaseType.Minor, "1.5.0")]
    [InlineData(ReleaseType.Patch, "1.4.3")]
    public void NextReleaseNumberHelperBumpsOnePartAndResetsTheLowerOnes(ReleaseType releaseType, string expected)
    {
        // From 1.4.2: Major gives 2.0.0, Minor 1.5.0 and Patch 1.4.3, and only the lower parts are
        // reset.
        Assert.Equal(expected, new NextReleaseNumberHelper().Calculate(releaseType, new ReleaseNumber(1, 4, 2)).ToString());
    }

    [Fact]
    public void ReleaseTypeMapperTakesTheLargestConfiguredType()
    {
        var allowed = new[]
        {
            new ConventionalCommitAllowed { CommitType = "fix", ReleaseType = ReleaseType.Patch },
            new ConventionalCommitAllowed { CommitType = "feat", ReleaseType = ReleaseType.Minor },
            new ConventionalCommitAllowed { CommitType = "docs", ReleaseType = ReleaseType.None }
        };
        var mapper = new ReleaseTypeMapper();

        // fix maps to Patch and feat to Minor, so the largest is Minor. The null type, as given
        // for a message that is not a conventional commit, matches no entry.
        Assert.Equal(ReleaseType.Minor, mapper.MapReleaseType(["fix", null!, "feat"], allowed));
        // docs maps to None and chore to nothing, so the result is None.
        Assert.Equal(ReleaseType.None, mapper.MapReleaseType(["docs", "chore"], allowed));
    }

    [Fact]
    public void ResultBagNamesAMissingKey()
    {
        string path = Path.Combine(Path.GetTempPath(), $"{Guid.NewGuid()}.resultbag.json");
        new ResultBagRepository(path).AddOrReplaceResult("ListCommits", new[] { "feat: add export" });

        // A second instance on the same file sees the entry written by the first, and asking for a
        // key never stored throws with that key in the message.
        var error = Assert.Throws<KeyNotFoundException>(() => new ResultBagRepository(path).GetResult("SetNextReleaseNumber"));
        Assert.Contains("SetNextReleaseNumber", error.Message);
        File.Delete(path);
    }

    [Fact]
    public void ChangelogBuilderPutsTheNewSectionAboveTheExistingOnes()
    {
        string path = Path.GetTempFileName();
        File.WriteAllText(path, "## 1.4.2 (2026-01-01)\n- fix: older\n");

        new ChangelogBuilder().Build("1.5.0", ["feat: add export"], path);

        // The new section and a blank line go before the existing text, which stays unchanged.
        Assert.Equal($"## 1.5.0 ({DateTime.Today:yyyy-MM-dd})\n- feat: add export\n\n## 1.4.2 (2026-01-01)\n- fix: older\n", File.ReadAllText(path));
        File.Delete(path);
    }
}
