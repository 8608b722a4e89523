/*
 * End-to-end tests that run the built program's targets as a separate process on a fresh
 * ScratchRepository and check its exit code, log, result bag and files. Most tests put commits
 * straight into the result bag with StoreCommits and pass --skip ListCommits, so the targets work
 * from those commits. Every repository starts at 1.4.2, with feat as Minor, fix as Patch and
 * breaking as Major. The last test runs a whole release against a bare origin and a local process
 * that serves the GitHub API calls.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace ReleaseCreator.Tests;

/// <summary>Each target run by the built program on a scratch repository.</summary>
public class JobTests
{
    [Fact]
    public void CalculateNextReleaseNumberLogsTheVersionAndStoresNothing()
    {
        using var repository = new ScratchRepository();
        repository.StoreCommits("feat: add export", "fix: trim names");

        // Skipping ListCommits leaves the commits stored above as the input of this run.
        var (exitCode, output) = repository.Run("--target CalculateNextReleaseNumber --skip ListCommits");

        Assert.Equal(0, exitCode);
        // feat (Minor) and fix (Patch) give Minor, so 1.4.2 becomes 1.5.0.
        Assert.Contains("Next release Number:1.5.0 - Release Type: Minor", output);
        Assert.False(repository.ResultBag().ContainsKey("SetNextReleaseNumber"));

        // StoreCommits replaces the whole result bag. docs is not configured and the second
        // message has no type, so the release type is None.
        repository.StoreCommits("docs: explain settings", "not a conventional commit");
        (exitCode, output) = repository.Run("--target CalculateNextReleaseNumber --skip ListCommits");

        Assert.Equal(0, exitCode);
        Assert.Contains("no release required", output);
    }

    [Fact]
    public void SetNextReleaseNumberStoresTheVersionOrFailsWithoutReleasingCommits()
    {
        using var repository = new ScratchRepository();
        // "breaking(api)!: drop v1" parses as type breaking, which is configured as Major and
        // outranks fix, so 1.4.2 becomes 2.0.0.
        repository.StoreCommits("fix: trim names", "breaking(api)!: drop v1");

        Assert.Equal(0, repository.Run("--target SetNextReleaseNumber --skip ListCommits").ExitCode);
        Assert.Equal("2.0.0", repository.ResultBag()["SetNextReleaseNumber"]!.GetValue<string>());

        repository.StoreCommits("chore: tidy");
        // chore is not configured, so the release type is None and the target is expected to fail
        // instead of storing a version.
        var (exitCode, output) = repository.Run("--target SetNextReleaseNumber --skip ListCommits");

        Assert.NotEqual(0, exitCode);
        Assert.Contains("no release is required", output);
    }

    [Fact]
    public void UpdateVersionTrackerFileWritesTheNextVersion()
    {
        using var repository = new ScratchRepository();
        // fix gives Patch, so the tracker file moves from 1.4.2 to 1.4.3 and is listed under
        // releasefilesToPush.
        repository.StoreCommits("fix: trim names");

        Assert.Equal(0, repository.Run("--target UpdateVersionTrackerFile --skip ListCommits").ExitCode);

        Assert.Contains("\"CurrentVersion\": \"1.4.3\"", repository.Read("version.json"));
        Assert.Equal("version.json", repository.ResultBag()["releasefilesToPush"]![0]!.GetValue<string>());
    }

    [Theory]
    [InlineData(null, "<Version>1.5.0</Version>")]
    [InlineData("beta", "<Version>1.5.0-beta</Version>")]
    public void UpdateVersionInCSProjWritesTheVersionWithTheSuffix(string? suffix, string expectedElement)
    {
        using var repository = new ScratchRepository();
        repository.StoreCommits("feat: add export");
        // A null suffix writes a JSON null into releaseSettings.json, and the first case expects a
        // version with no dash part.
        repository.Settings["updateVersionInCSProjSettings"]!["preReleaseVersionSuffix"] = suffix;

        Assert.Equal(0, repository.Run("--target UpdateVersionInCSProj --skip ListCommits").ExitCode);

        Assert.Contains(expectedElement, repository.Read("app/App.csproj"));
    }

    [Fact]
    public void UpdateChangelogPutsASectionForTheVersion()
    {
        using var repository = new ScratchRepository();
        // Only each message's first line reaches the changelog, so the body of the fix commit must
        // not appear.
        repository.StoreCommits("feat: add export", "fix: trim names\n\nlonger body");

        Assert.Equal(0, repository.Run("--target UpdateChangelog --skip ListCommits").ExitCode);

        // CHANGELOG.md does not exist yet, so the section is prepended to empty text and keeps its
        // trailing blank line.
        Assert.Equal($"## 1.5.0 ({DateTime.Today:yyyy-MM-dd})\n- feat: add export\n- fix: trim names\n\n", repository.Read("CHANGELOG.md"));
    }

    [Fact]
    public void UpdateVersionInCSProjAndUpdateChangelogAreSkippedWithoutTheirSettings()
    {
        using var repository = new ScratchRepository();
        repository.StoreCommits("feat: add export");
        // With both sections removed, the targets are expected to report Skipped, leave the
        // project at 1.4.2 and create no changelog.
        repository.Settings.Remove("updateVersionInCSProjSettings");
        repository.Settings.Remove("changelogSettings");

        var (exitCode, output) = repository.Run("--target UpdateVersionInCSProj UpdateChangelog --skip ListCommits");

        Assert.Equal(0, exitCode);
        Assert.Matches(@"UpdateVersionInCSProj\s+Skipped", output);
        Assert.Matches(@"UpdateChangelog\s+Skipped", output);
        Assert.Contains("<Version>1.4.2</Version>", repository.Read("app/App.csproj"));
        Assert.False(File.Exists(Path.Combine(repository.Root, "CHANGELOG.md")));
    }

    [Fact]
    public void PrintPipelineInfoPrintsTheRepositoryAndTheEnvironmentWithoutValues()
    {
        using var repository = new ScratchRepository();

        // The variable's name must appear in the log, but its value never may.
        var (exitCode, output) = repository.Run("--target PrintPipelineInfo", new() { ["RELEASE_TEST_TOKEN"] = "token-value" });

        Assert.Equal(0, exitCode);
        Assert.Matches(@"\[INF\] GitRepo\s", output);
        // Run clears GITHUB_ACTIONS, so the GitHubAction entry is logged as null.
        Assert.Matches(@"\[INF\] GitHubAction\s+\S+ \[INF\] null", output);
        Assert.Matches(@"\[INF\] RELEASE_TEST_TOKEN\s", output);
        Assert.DoesNotContain("token-value", output);
    }

    [Fact]
    public void ListCommitsRefusesAMissingPullRequestNumberAndRunsOnlyOnGitHubActions()
    {
        using var repository = new ScratchRepository();

        // The GitHub Actions variables are set but --pull-request-number is missing, so the run is
        // expected to stop on that missing parameter.
        var (exitCode, output) = repository.Run("--target ListCommits --github-token T", GitHubActionsVariables(1));

        Assert.NotEqual(0, exitCode);
        Assert.Contains("Target 'ListCommits' requires", output);

        (exitCode, output) = repository.Run("--target ListCommits --github-token T --pull-request-number 3");

        // The second run has a number but no GITHUB_ACTIONS, which Run clears, so the target is
        // expected to refuse a local run.
        Assert.NotEqual(0, exitCode);
        Assert.Contains("This Target can't be executed locally", output);
    }

    [Fact]
    public void CreateReleasePushesTheUpdatedFilesAndCreatesTheRelease()
    {
        using var repository = new ScratchRepository();
        // main gets an initial commit pushed to origin, then a feature branch adds two empty
        // conventional commits.
        repository.Git(repository.Root, "add", "-A");
        repository.Git(repository.Root, "commit", "-q", "-m", "initial");
        repository.Git(repository.Root, "push", "-q", "-u", "origin", "main");
        repository.Git(repository.Root, "checkout", "-q", "-b", "feature");
        repository.Git(repository.Root, "commit", "-q", "--allow-empty", "-m", "feat: add export");
        repository.Git(repository.Root, "commit", "-q", "--allow-empty", "-m", "fix: trim names");
        // Pushing the branch to refs/pull/3/head makes it pull request 3 for the local server,
        // which lists the commits reachable from that ref but not from origin's HEAD, here main.
        repository.Git(repository.Root, "push", "-q", "origin", "feature:refs/pull/3/head");
        repository.Git(repository.Root, "checkout", "-q", "main");
        // The server is started from the test output directory with this port and the bare origin
        // as the repository it reads.
        int port = FreePort();
        using Process standIn = repository.Start(new ProcessStartInfo("dotnet", [Path.Combine(AppContext.BaseDirectory, "GitHubStandIn.dll"), port.ToString(), repository.Origin]));
        // Reading its first line waits until the server says it is listening; that line is
        // therefore absent from the output checked at the end.
        standIn.StandardOutput.ReadLine();

        var (exitCode, output) = repository.Run("--target CreateRelease --github-token T --pull-request-number 3", GitHubActionsVariables(port));
        // Killing the server closes its output, so ReadToEnd below returns what it printed during
        // the run.
        standIn.Kill();

        Assert.True(exitCode == 0, output);
        // The program is expected to push a release commit to origin's main under the configured
        // bot name.
        Assert.Equal("Release Bot: RELEASE v1.5.0 : updated version in files", repository.Git(repository.Origin, "log", "-1", "--format=%an: %s", "main"));
        Assert.Contains("1.5.0", repository.Git(repository.Origin, "show", "main:version.json"));
        Assert.Contains("<Version>1.5.0</Version>", repository.Git(repository.Origin, "show", "main:app/App.csproj"));
        Assert.StartsWith("## 1.5.0", repository.Git(repository.Origin, "show", "main:CHANGELOG.md"));
        // One release whose notes are the two commits' first lines, and one asset: dist/app.zip
        // uploaded as app.zip, whose text "zip content" is 11 bytes.
        Assert.Equal(
            "release 1: tag v1.5.0, name v1.5.0\n- feat: add export\n- fix: trim names\nasset for release 1: app.zip, 11 bytes, application/zip\n",
            standIn.StandardOutput.ReadToEnd());
    }

    /// <summary>
    /// Environment that marks the run as GitHub Actions; GITHUB_SERVER_URL points the API calls at
    /// the local server on the given port.
    /// </summary>
    private static Dictionary<string, string?> GitHubActionsVariables(int port) => new()
    {
        ["GITHUB_ACTIONS"] = "true",
        ["GITHUB_REPOSITORY"] = "octo/tool",
        ["GITHUB_REPOSITORY_OWNER"] = "octo",
        ["GITHUB_SERVER_URL"] = $"http://127.0.0.1:{port}"
    };

    /// <summary>
    /// Binding port 0 lets the system pick an unused port, which is read and then released for the
    /// server to take.
    /// </summary>
    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}
