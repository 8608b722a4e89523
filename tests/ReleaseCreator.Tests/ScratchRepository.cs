/*
 * Test fixture that builds a throwaway git workspace: a bare origin, a clone to work in, a home
 * directory, the releaseSettings.json content and the files the release targets change, all
 * starting at version 1.4.2. Run writes the settings and launches the built program in the clone.
 * Git and Start run other processes with the same isolated HOME. Disposing deletes everything
 * under the temporary directory.
 */
using System.Diagnostics;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace ReleaseCreator.Tests;

/// <summary>
/// A temporary git repository, cloned from a bare origin, holding the files the release jobs read,
/// with its own HOME; runs the built program in it.
/// </summary>
public sealed class ScratchRepository : IDisposable
{
    /// <summary>
    /// Each instance gets its own temporary directory, so tests do not share files; Root, Origin
    /// and Home all lie under it.
    /// </summary>
    private readonly string directory = Directory.CreateTempSubdirectory("release-test").FullName;

    public ScratchRepository()
    {
        Directory.CreateDirectory(Home);
        // The bare origin's default branch is main, the branch the release test pushes and then
        // inspects.
        Git(directory, "init", "-q", "--bare", "-b", "main", Origin);
        // Cloning makes origin the remote of Root, so pushes from the program and the tests reach
        // the bare repository.
        Git(directory, "clone", "-q", Origin, Root);
        // Property names are camel case, and releaseType values are enum names such as Minor.
        Settings = JsonNode.Parse("""
            {
              "conventionalCommitsAllowed": [
                { "commitType": "feat", "releaseType": "Minor" },
                { "commitType": "fix", "releaseType": "Patch" },
                { "commitType": "breaking", "releaseType": "Major" }
              ],
              "versionTrackerFilePath": "version.json",
              "releaseAssets": [ "dist/app.zip" ],
              "changelogSettings": { "changelogPath": "CHANGELOG.md" },
              "updateVersionInCSProjSettings": { "projectPath": "app/App.csproj" },
              "gitPushReleaseFilesSettings": { "email": "bot@example.com", "name": "Release Bot" }
            }
            """)!.AsObject();
        Write("version.json", """{ "CurrentVersion": "1.4.2" }""");
        Write("app/App.csproj", "<Project>\n  <PropertyGroup>\n    <Version>1.4.2</Version>\n  </PropertyGroup>\n</Project>\n");
        Write("dist/app.zip", "zip content");
        // Ignoring the result bag keeps it out of git add -A and out of any commit of the work
        // tree.
        Write(".gitignore", "release.resultbag.json\n");
    }

    public string Root => Path.Combine(directory, "work");
    public string Origin => Path.Combine(directory, "origin.git");
    public string Home => Path.Combine(directory, "home");

    /// <summary>The content of releaseSettings.json, written before each run.</summary>
    public JsonObject Settings { get; }

    public void Write(string path, string content)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(Root, path))!);
        File.WriteAllText(Path.Combine(Root, path), content);
    }

    public string Read(string path) => File.ReadAllText(Path.Combine(Root, path));

    /// <summary>
    /// Overwrites the result bag with a single ListCommits entry holding the given messages, in the
    /// JSON object form that ResultBagRepository reads; any earlier results are lost.
    /// </summary>
    public void StoreCommits(params string[] commits) => Write("release.resultbag.json", new JsonObject { ["ListCommits"] = new JsonArray(commits.Select(c => JsonValue.Create(c)).ToArray()) }.ToJsonString());

    public JsonObject ResultBag() => JsonNode.Parse(Read("release.resultbag.json"))!.AsObject();

    /// <summary>Runs the built program on this repository and returns its exit code and output, colours removed.</summary>
    public (int ExitCode, string Output) Run(string arguments, Dictionary<string, string?>? environment = null)
    {
        // Writing the settings on every run lets a test change Settings before calling Run.
        Write("releaseSettings.json", Settings.ToJsonString());
        var start = new ProcessStartInfo("dotnet", $"{Path.Combine(AppContext.BaseDirectory, "Build.dll")} --root {Root} {arguments}");
        // Clears any GITHUB_ACTIONS inherited from the test host, so a run counts as local unless
        // the caller's environment sets it again below.
        start.Environment["GITHUB_ACTIONS"] = null;
        foreach (var variable in environment ?? new())
        {
            start.Environment[variable.Key] = variable.Value;
        }

        var (exitCode, output) = RunProcess(start, Root);
        // Strips ANSI colour codes so that assertions can match plain log text.
        return (exitCode, Regex.Replace(output, @"\x1b\[[0-9;]*m", ""));
    }

    public string Git(string workingDirectory, params string[] arguments)
    {
        // The identity is passed with -c because HOME points at an empty directory with no git
        // config.
        var (exitCode, output) = RunProcess(new ProcessStartInfo("git", ["-c", "user.name=Developer", "-c", "user.email=developer@example.com", .. arguments]), workingDirectory);
        Assert.True(exitCode == 0, output);
        return output.Trim();
    }

    public Process Start(ProcessStartInfo start)
    {
        start.WorkingDirectory ??= Root;
        // HOME is redirected for every process, so user-level git configuration from the real home
        // directory is not read.
        start.Environment["HOME"] = Home;
        start.RedirectStandardOutput = start.RedirectStandardError = true;
        return Process.Start(start)!;
    }

    private (int ExitCode, string Output) RunProcess(ProcessStartInfo start, string workingDirectory)
    {
        start.WorkingDirectory = workingDirectory;
        using Process process = Start(start);
        // Standard error is read in the background while standard output is read, so neither pipe
        // fills and blocks the child; the two are joined with standard error after standard
        // output, not interleaved.
        Task<string> errors = process.StandardError.ReadToEndAsync();
        string output = process.StandardOutput.ReadToEnd() + errors.Result;
        process.WaitForExit();
        return (process.ExitCode, output);
    }

    /// <summary>
    /// Deletes the origin, the clone and the home directory together.
    /// </summary>
    public void Dispose() => Directory.Delete(directory, true);
}
