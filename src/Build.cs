/*
 * Drives a release pipeline as Nuke targets run in GitHub Actions. ListCommits fetches the pull
 * request's commit messages from the GitHub API, and SetNextReleaseNumber turns them into a
 * release type and the next version. The update targets then write that version into the csproj,
 * the version tracker file and the changelog, and PushFilesUpdatedWithNewVersion commits and
 * pushes those files. CreateRelease then publishes a tagged GitHub release with notes and assets.
 * Targets share nothing in memory: each re-reads the settings file and builds its own service
 * provider, and results pass between targets only through the JSON result bag file.
 */
using dorrenex.changelog.builders;
using dorrenex.changelog.Extensions;
using dorrenex.nuke.releasecreator.Constants;
using dorrenex.nuke.releasecreator.Helpers;
using dorrenex.nuke.releasecreator.Mappers;
using dorrenex.nuke.releasecreator.Models;
using dorrenex.nuke.releasecreator.Parsers;
using dorrenex.nuke.releasecreator.Repository;
using dorrenex.nuke.releasecreator.Services;
using Microsoft.Extensions.DependencyInjection;
using Nuke.Common;
using Nuke.Common.CI;
using Nuke.Common.CI.GitHubActions;
using Nuke.Common.Git;
using Nuke.Common.IO;
using Nuke.Common.Tooling;
using Octokit;
using Serilog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using static Nuke.Common.ControlFlow;
using static Nuke.Common.Assert;

/// <summary>
/// Nuke orders the targets below by their DependsOn, Before and After clauses, and Main picks
/// CreateRelease as the default target.
/// </summary>
internal class Build : NukeBuild
{
    /// <summary>
    /// Null until ParseSettings runs, so every Executes body and every OnlyWhenDynamic condition
    /// calls ParseSettings before it reads this field.
    /// </summary>
    private ReleaseSettings? ReleaseSettings;

    [Parameter("Path to Release Settings path. Default value: releaseSettings.json")]
    public AbsolutePath ReleaseSettingsPath { get; } = RootDirectory / "releaseSettings.json";

    /// <summary>
    /// Targets exchange data through this file under the keys "ListCommits", "SetNextReleaseNumber"
    /// and "releasefilesToPush"; SetupServices passes this path to ResultBagRepository.
    /// </summary>
    public AbsolutePath ResultBagFilePath { get; } = RootDirectory / "release.resultbag.json";

    [GitRepository]
    private readonly GitRepository GitRepository;

    /// <summary>
    /// git is resolved from PATH and called with raw argument strings in
    /// PushFilesUpdatedWithNewVersion.
    /// </summary>
    [PathExecutable("git")] private readonly Tool Git;

    [Parameter("GH token to authenticate when querying GH API")]
    [Secret]
    private readonly string GitHubToken;

    /// <summary>
    /// Parsed as an int both in PrNumberProvided and in ListCommits, so a non-numeric value fails
    /// the Requires check before ListCommits runs.
    /// </summary>
    [Parameter("Pull Request Number to use when quering for its commits")]
    [Secret]
    private readonly string PullRequestNumber;

    /// <summary>
    /// Set by Nuke only when the build runs under GitHub Actions; ListCommits and CreateRelease
    /// assert it is non-null before they use it.
    /// </summary>
    [CI] private readonly GitHubActions GitHubActions;

    /// <summary>
    /// Runs after the commit list and next version are in the result bag, and before the push so
    /// that the changelog can be staged; it is skipped when no changelog settings exist.
    /// </summary>
    Target UpdateChangelog => _ => _
        .DependsOn(SetNextReleaseNumber, ListCommits)
        .OnlyWhenDynamic(() => ChangelogSettingsAreDefined())
        .Before(PushFilesUpdatedWithNewVersion)
        .Executes(() =>
        {
            this.ParseSettings();

            // Checked again here after the settings are re-parsed, because the OnlyWhenDynamic
            // condition parsed them in a separate call.
            if (ReleaseSettings.ChangelogSettings == null)
            {
                Logger.Info("No changelog settings defined");
                return;
            }

            // Changelog services are registered only when ChangelogSettings is non-null, so
            // IChangelogBuilder resolves here only because of the check above.
            ServiceProvider serviceProvider = this.SetupServices();

            var resultBagRepository = serviceProvider.GetRequiredService<IResultBagRepository>();

            string nextVersion = GetNextVersion(resultBagRepository);

            // GetResult takes no default here, unlike the GetResultOrDefault calls in the release
            // number targets.
            var commitsFound = resultBagRepository.GetResult<string[]>("ListCommits");
            Assert(commitsFound.Any(), $"no commit messages found");

            IChangelogBuilder changelogBuilder = serviceProvider.GetRequiredService<IChangelogBuilder>();
            string saveChangelogInPath = ReleaseSettings.ChangelogSettings.ChangelogPath;
            // Hands the builder the version, the raw commit messages and the configured changelog
            // path.
            changelogBuilder
                .Build(nextVersion, commitsFound, saveChangelogInPath);

            Log.Information("Updated changelog");

            // Queues the changelog path so that PushFilesUpdatedWithNewVersion stages it.
            EnqueueFileToBePushed(resultBagRepository, saveChangelogInPath);
        });

    /// <summary>
    /// Parses the settings itself because Nuke evaluates this condition apart from the target's
    /// Executes body.
    /// </summary>
    private bool ChangelogSettingsAreDefined()
    {
        this.ParseSettings();
        return ReleaseSettings.ChangelogSettings != null;
    }

    /// <summary>
    /// Logs the repository and CI context for inspection; it has no dependencies and stores
    /// nothing.
    /// </summary>
    Target PrintPipelineInfo => _ => _
        .Executes(() =>
        {
            Log.Information("GitRepo");
            Logger.Info($"{JsonSerializer.Serialize(GitRepository, SerializerContants.SERIALIZER_OPTIONS)}");

            Log.Information("GitHubAction");
            // The API token is left out of the printed details.
            var gitHubActionsInfo = JsonSerializer.SerializeToNode(GitHubActions, SerializerContants.SERIALIZER_OPTIONS);
            // The null-conditional covers a local run, where GitHubActions is null and serializes
            // to a null node; AsObject expects the root to be a JSON object.
            gitHubActionsInfo?.AsObject().Remove(nameof(GitHubActions.Token));
            Logger.Info($"{gitHubActionsInfo?.ToJsonString(SerializerContants.SERIALIZER_OPTIONS) ?? "null"}");

            // Only the keys are printed.
            Log.Information("Environment Variables:");
            // Names only: the values may hold secrets.
            EnvironmentInfo.Variables.ToList().ForEach(x => Logger.Info($"{x.Key}"));
        });

    /// <summary>
    /// Hidden from the target list; it requires a numeric pull request number, fetches that PR's
    /// commit messages and stores them under "ListCommits".
    /// </summary>
    Target ListCommits => _ => _
        .Unlisted()
        .Requires(() => PrNumberProvided())
        .Executes(async () =>
        {
            ParseSettings();

            ServiceProvider serviceProvider = SetupServices();
            IResultBagRepository resultBagRepository = serviceProvider.GetRequiredService<IResultBagRepository>();

            GitHubActions.NotNull("This Target can't be executed locally");

            string username = GitHubActions.RepositoryOwner;
            // Repository has the form "owner/name", so removing "owner/" leaves the name, e.g.
            // "octo/tools" becomes "tools".
            string projectName = GitHubActions.Repository.Replace(username + "/", string.Empty);
            GitHubClient gitHubClient = GetGHClient(GitHubActions);
            Assert(int.TryParse(PullRequestNumber, out int prNumber), $"Pull Request Number is invalid. Value Provide from the env vars is {PullRequestNumber}");
            // Takes the full message of each commit in the order the API returns them.
            var commitsFound = (await gitHubClient.Repository.PullRequest.Commits(username, projectName, prNumber)).Select(x => x.Commit.Message);
            Assert(commitsFound.Any(), $"no commit messages found");

            Logger.Info("Commits Merged:");
            commitsFound.ToList().ForEach(x => Logger.Info("\t" + x));

            // Stored as an array so that later targets read the same list back from the bag file.
            resultBagRepository.AddOrReplaceResult("ListCommits", commitsFound.ToArray());
        });

    /// <summary>
    /// The parsed value is discarded; only whether parsing succeeds matters.
    /// </summary>
    private bool PrNumberProvided() => int.TryParse(PullRequestNumber, out int prNumber);

    public static int Main() => Execute<Build>(x => x.CreateRelease);

    /// <summary>
    /// The dependencies run first, so the version files are committed and pushed before the release
    /// and its tag are created.
    /// </summary>
    Target CreateRelease => _ => _
        .DependsOn(ListCommits, SetNextReleaseNumber, UpdateVersionInCSProj, UpdateVersionTrackerFile, UpdateChangelog, PushFilesUpdatedWithNewVersion)
        .Executes(async () =>
        {
            ParseSettings();

            ServiceProvider serviceProvider = SetupServices();
            IReleaseNotesBuilder releaseNotesBuilder = serviceProvider.GetRequiredService<IReleaseNotesBuilder>();
            IResultBagRepository resultBagRepository = serviceProvider.GetRequiredService<IResultBagRepository>();

            string nextVersion = GetNextVersion(resultBagRepository);

            GitHubActions.NotNull("This Target can't be executed locally");

            string username = GitHubActions.RepositoryOwner;
            string projectName = GitHubActions.Repository.Replace(username + "/", string.Empty);
            GitHubClient gitHubClient = GetGHClient(GitHubActions);


            var commitsFound = resultBagRepository.GetResult<string[]>("ListCommits");
            Assert(commitsFound.Any(), $"no commit messages found");

            Logger.Info($"Creating Release {nextVersion}");
            // The tag and the release name share a "v" prefix, e.g. version "1.4.0" gives
            // "v1.4.0".
            string tagName = "v" + nextVersion;
            var newRelease = new NewRelease(tagName)
            {
                Name = tagName,
                Body = releaseNotesBuilder.Build(commitsFound)
            };
            IReleasesClient releaseOperatorClient = gitHubClient.Repository.Release;
            Release releaseCreated = await releaseOperatorClient.Create(username, projectName, newRelease);
            Log.Information($"Release {nextVersion} created!");

            // Assets are uploaded only after Create returns, because UploadAsset needs the created
            // Release.
            var assets = ReleaseSettings.ReleaseAssets;
            if (assets.Any())
            {
                await PushAssets(releaseOperatorClient, releaseCreated, assets);
            }
        });

    /// <summary>
    /// Uploads assets one at a time; each path is resolved under RootDirectory, the file name is
    /// its last segment, the content type is application/zip for every asset, and the stream is
    /// disposed after its upload is awaited.
    /// </summary>
    private static async Task PushAssets(IReleasesClient releaseOperatorClient, Release releaseCreated, string[] assets)
    {
        foreach (string path in assets)
        {
            var fileName = System.IO.Path.GetFileName(path);
            using var rawData = File.OpenRead(RootDirectory / path);
            var releaseAssetUpload = new ReleaseAssetUpload()
            {
                FileName = fileName,
                RawData = rawData,
                ContentType = "application/zip"
            };
            await releaseOperatorClient.UploadAsset(releaseCreated, releaseAssetUpload);
            Logger.Info($"Asset {fileName} uploaded");
        }
    }

    /// <summary>
    /// The repository owner is the product header GitHub requires on API calls, with an empty
    /// string when the owner is null. The token supplies authentication, and the server that GitHub
    /// Actions names (GITHUB_SERVER_URL) is the base address.
    /// </summary>
    private GitHubClient GetGHClient(GitHubActions gitHubAction) => new(new ProductHeaderValue(gitHubAction.RepositoryOwner ?? ""), new Uri(gitHubAction.ServerUrl))
    {
        Credentials = new Credentials(GitHubToken)
    };

    /// <summary>
    /// Lazily parses each message against the allowed types; the parsing happens when
    /// GetReleaseTypeFromCommits enumerates the result.
    /// </summary>
    private static IEnumerable<ConventionalCommit> GetConventionalCommits(ICommitParser commitParser, List<string> commits, string[] commitTypesAllowed)
    {
        return commits.Select(comMsg => commitParser.ParseConventionalCommit(comMsg, commitTypesAllowed));
    }

    /// <summary>
    /// Reads the JSON tracker file at VersionTrackerFilePath and parses its CurrentVersion string;
    /// UpdateVersionTrackerFile later writes the new version back to the same file.
    /// </summary>
    private ReleaseNumber ReadVersionFromFile(IReleaseNumberParser releaseNumberParser)
    {
        CurrentVersionFileModel currentVersion = JsonSerializer.Deserialize<CurrentVersionFileModel>(File.ReadAllText(ReleaseSettings.VersionTrackerFilePath), SerializerContants.DESERIALIZER_OPTIONS);
        return releaseNumberParser.Parse(currentVersion.CurrentVersion);
    }

    /// <summary>
    /// Reads the string saved by SetNextReleaseNumber, which is why every target that calls this
    /// depends on that target.
    /// </summary>
    private static string GetNextVersion(IResultBagRepository resultBagRepository)
    {
        return resultBagRepository.GetResult("SetNextReleaseNumber");
    }

    /// <summary>
    /// Computes the next version the same way as SetNextReleaseNumber but only logs it; it returns
    /// early when no release is needed and writes nothing to the bag.
    /// </summary>
    Target CalculateNextReleaseNumber => _ => _
       .DependsOn(ListCommits)
        .Executes(() =>
        {
            ParseSettings();

            ServiceProvider serviceProvider = SetupServices();

            ICommitParser commitService = serviceProvider.GetRequiredService<ICommitParser>();
            INextReleaseNumberHelper nextReleaseNumberHelper = serviceProvider.GetRequiredService<INextReleaseNumberHelper>();
            IReleaseNumberParser releaseNumberParser = serviceProvider.GetRequiredService<IReleaseNumberParser>();
            IReleaseTypeMapper releaseTypeMapper = serviceProvider.GetRequiredService<IReleaseTypeMapper>();

            IResultBagRepository resultBagRepository = serviceProvider.GetRequiredService<IResultBagRepository>();
            // The empty default lets a missing key reach the assert below with a readable message.
            var commitsFound = resultBagRepository.GetResultOrDefault<string[]>("ListCommits", Array.Empty<string>());
            Assert(commitsFound.Any(), $"no commits founds");

            ReleaseType releaseType = this.GetReleaseTypeFromCommits(commitService, releaseTypeMapper, commitsFound);

            if (releaseType == ReleaseType.None)
            {
                Log.Information("no release required");
                return;
            }

            ReleaseNumber currentVersion = ReadVersionFromFile(releaseNumberParser);
            ReleaseNumber nextRelease = nextReleaseNumberHelper.Calculate(releaseType, currentVersion);

            Logger.Info($"Next release Number:{nextRelease} - Release Type: {releaseType}");
        });

    Target SetNextReleaseNumber => _ => _
        .DependsOn(ListCommits)
        .Executes(() =>
        {
            ParseSettings();

            ServiceProvider serviceProvider = SetupServices();

            ICommitParser commitService = serviceProvider.GetRequiredService<ICommitParser>();
            INextReleaseNumberHelper nextReleaseNumberHelper = serviceProvider.GetRequiredService<INextReleaseNumberHelper>();
            IReleaseNumberParser releaseNumberParser = serviceProvider.GetRequiredService<IReleaseNumberParser>();
            IReleaseTypeMapper releaseTypeMapper = serviceProvider.GetRequiredService<IReleaseTypeMapper>();

            IResultBagRepository resultBagRepository = serviceProvider.GetRequiredService<IResultBagRepository>();
            var commitsFound = resultBagRepository.GetResultOrDefault<string[]>("ListCommits", Array.Empty<string>());
            Assert(commitsFound.Any(), $"no commits founds");

            ReleaseType releaseType = GetReleaseTypeFromCommits(commitService, releaseTypeMapper, commitsFound);

            // Unlike CalculateNextReleaseNumber, this target stops the build when no commit
            // carries a release type.
            Assert(releaseType != ReleaseType.None, "no release is required. Commits provided don't have a release type.");

            ReleaseNumber currentVersion = ReadVersionFromFile(releaseNumberParser);
            ReleaseNumber nextRelease = nextReleaseNumberHelper.Calculate(releaseType, currentVersion);

            Logger.Info($"next release Number:{nextRelease} - Release Type: {releaseType}");

            // Stores the ReleaseNumber's string form, which GetNextVersion returns to every later
            // target.
            resultBagRepository.AddOrReplaceResult("SetNextReleaseNumber", nextRelease.ToString());
            Log.Information($"saved next release number ({nextRelease}) in {ResultBagFilePath}");
        });

    /// <summary>
    /// Logs each message, requires at least one allowed commit type in the settings, parses the
    /// messages and reduces them to distinct commit types. If two messages parse to "fix" and one
    /// to "feat", the mapper receives "fix" and "feat" once each, and it then picks the single
    /// ReleaseType.
    /// </summary>
    private ReleaseType GetReleaseTypeFromCommits(ICommitParser commitParser, IReleaseTypeMapper releaseTypeMapper, IEnumerable<string> commitMsgs)
    {
        var listCommits = commitMsgs.ToList();
        Logger.Info($"{listCommits.Count} commits found:");
        listCommits.ForEach(Logger.Info);

        NotEmpty(ReleaseSettings.ConventionalCommitsAllowed, "Please provide the conventional commits settings");
        var commitTypesAllowed = ReleaseSettings.ConventionalCommitsAllowed.Select(x => x.CommitType).ToArray();
        var conventionalCommitTypes = GetConventionalCommits(commitParser, listCommits, commitTypesAllowed).Select(x => x.CommitType).Distinct();
        return releaseTypeMapper.MapReleaseType(conventionalCommitTypes, ReleaseSettings.ConventionalCommitsAllowed);
    }

    /// <summary>
    /// Overwrites the field on every call and throws when the settings file does not exist at
    /// ReleaseSettingsPath.
    /// </summary>
    private void ParseSettings()
    {
        if (File.Exists(this.ReleaseSettingsPath))
        {
            var fileContent = File.ReadAllText(this.ReleaseSettingsPath);
            this.ReleaseSettings = JsonSerializer.Deserialize<ReleaseSettings>(
                fileContent,
                SerializerContants.DESERIALIZER_OPTIONS);
            Logger.Trace("Request Mapped " + JsonSerializer.Serialize(this.ReleaseSettings, SerializerContants.SERIALIZER_OPTIONS));
        }
        else
        {
            throw new Exception("cicd.json not provided in the root directory");
        }
    }

    /// <summary>
    /// After only orders this target behind the changelog and tracker updates when they are
    /// scheduled; it does not make them dependencies.
    /// </summary>
    Target PushFilesUpdatedWithNewVersion => _ => _
        .DependsOn(SetNextReleaseNumber)
        .After(UpdateChangelog, UpdateVersionTrackerFile)
        .Executes(() =>
        {
            ParseSettings();

            ServiceProvider serviceProvider = SetupServices();

            this.ReleaseSettings.GitPushReleaseFilesSettings.NotNull(null);
            var resultBagRepository = serviceProvider.GetRequiredService<IResultBagRepository>();

            string nextVersion = GetNextVersion(resultBagRepository);

            // The ":nq" format keeps Nuke from quoting the value, since the quotes are already
            // written in the string.
            Git($"config --global user.email \"{ReleaseSettings.GitPushReleaseFilesSettings.Email:nq}\"");
            Git($"config --global user.name \"{ReleaseSettings.GitPushReleaseFilesSettings.Name:nq}\"");

            // Filled by EnqueueFileToBePushed in the update targets; an empty queue stops the
            // build before anything is committed.
            var filesPathElegibleToPush = resultBagRepository.GetResultOrDefault("releasefilesToPush", new Queue<string>());
            NotEmpty(filesPathElegibleToPush, "no files to push");
            foreach (string filePathToBePushed in filesPathElegibleToPush)
            {
                Git($"add {filePathToBePushed}", logOutput: true);
            }

            foreach (string folderPathToStageForPush in ReleaseSettings.GitPushReleaseFilesSettings.FoldersPath)
            {
                Git($"add {folderPathToStageForPush}/**", logOutput: true);
            }

            foreach (string pathFileToStageForPush in ReleaseSettings.GitPushReleaseFilesSettings.FilesPath)
            {
                Git($"add {pathFileToStageForPush}", logOutput: true);
            }

            // The commit message carries the version, e.g. "RELEASE v1.4.0 : updated version in
            // files".
            Git($"commit -m \"RELEASE v{nextVersion} : updated version in files \"", logOutput: true);
            Git("push", logOutput: true);
        });

    /// <summary>
    /// Reads the queue from the bag, appends the path and writes the queue back, so a path queued
    /// twice is staged twice.
    /// </summary>
    private static void EnqueueFileToBePushed(IResultBagRepository resultBagRepository, string path)
    {
        var filesPathElegibleToPush = resultBagRepository.GetResultOrDefault("releasefilesToPush", new Queue<string>());
        filesPathElegibleToPush.Enqueue(path);
        resultBagRepository.AddOrReplaceResult("releasefilesToPush", filesPathElegibleToPush);
        Logger.Info($"enqueued {path} to be pushed");
    }

    /// <summary>
    /// Registers transient services and returns a new provider on each call; the result bag
    /// repository is created by a factory because it needs ResultBagFilePath, and the true argument
    /// turns on scope validation.
    /// </summary>
    private ServiceProvider SetupServices()
    {
        var collection = new ServiceCollection();
        collection
            .AddTransient<ICommitParser, CommitParser>()
            .AddTransient<IReleaseNumberParser, ReleaseNumberParser>()
            .AddTransient<IResultBagRepository, ResultBagRepository>(s => new ResultBagRepository(ResultBagFilePath))
            .AddTransient<IReleaseTypeMapper, ReleaseTypeMapper>()
            .AddTransient<IReleaseNotesBuilder, ReleaseNotesBuilder>()
            .AddTransient<INextReleaseNumberHelper, NextReleaseNumberHelper>();

        // Reads ReleaseSettings, so ParseSettings must run before this method.
        if (ReleaseSettings.ChangelogSettings != null)
        {
            collection.AddChangelogServices(ReleaseSettings.ChangelogSettings);
        }

        return collection.BuildServiceProvider(true);
    }

    /// <summary>
    /// Skipped unless UpdateVersionInCSProjSettings is defined; otherwise it rewrites the csproj
    /// Version element before the push.
    /// </summary>
    Target UpdateVersionInCSProj => _ => _
        .DependsOn(SetNextReleaseNumber)
        .Before(PushFilesUpdatedWithNewVersion)
        .OnlyWhenDynamic(() => UpdateCsProjSettingsAreDefined())
        .Executes(() =>
        {
            ParseSettings();

            ServiceProvider serviceProvider = SetupServices();

            IResultBagRepository resultBagRepository = serviceProvider.GetRequiredService<IResultBagRepository>();

            string nextVersion = GetNextVersion(resultBagRepository);

            UpdateVersionInCSProjSettings updateVersionInCSProjectFileSetting = ReleaseSettings.UpdateVersionInCSProjSettings;

            string projectPath = updateVersionInCSProjectFileSetting.ProjectPath;
            // The whole file is read and the reader closed before a writer opens the same path
            // further down.
            using (StreamReader streamReader = new StreamReader(projectPath))
            {
                string fileContent = streamReader.ReadToEnd();
                streamReader.Close();

                // Matches the text between the tags on a single line; Regex.Replace below rewrites
                // every match in the file.
                var versionRegexPattern = @"<Version>(.*)<\/Version>";

                // The check and the replacement below both ignore case.
                Assert(Regex.IsMatch(fileContent, versionRegexPattern, RegexOptions.IgnoreCase), "Please define <Version>[CURRENT_VERSION]</Version> in the csproj " + projectPath);

                var versionToSet = string.Empty;
                // For example, with next version 1.3.0 and suffix "beta" the element becomes
                // <Version>1.3.0-beta</Version>; with no suffix it becomes
                // <Version>1.3.0</Version>.
                if (string.IsNullOrEmpty(updateVersionInCSProjectFileSetting.PreReleaseVersionSuffix))
                {
                    versionToSet = $"<Version>{nextVersion}</Version>";
                }
                else
                {
                    string preReleaseVersionSuffix = updateVersionInCSProjectFileSetting.PreReleaseVersionSuffix;
                    versionToSet = $"<Version>{nextVersion}-{preReleaseVersionSuffix}</Version>";
                }

                string fileFinalContent = Regex.Replace(fileContent, versionRegexPattern, versionToSet, RegexOptions.IgnoreCase);

                using (StreamWriter streamWriter = new StreamWriter(projectPath))
                {
                    streamWriter.Write(fileFinalContent);
                    streamWriter.Close();
                    Log.Information("updated version " + versionToSet + " in the csproj file " + projectPath);
                    // Queued only after the new content has been written.
                    EnqueueFileToBePushed(resultBagRepository, projectPath);
                }
            }
        });

    private bool UpdateCsProjSettingsAreDefined()
    {
        this.ParseSettings();
        return this.ReleaseSettings.UpdateVersionInCSProjSettings != null;
    }

    /// <summary>
    /// Has no OnlyWhen condition, so within CreateRelease the tracker file is always updated and
    /// queued for the push.
    /// </summary>
    Target UpdateVersionTrackerFile => _ => _
        .DependsOn(SetNextReleaseNumber)
        .Before(PushFilesUpdatedWithNewVersion)
        .Executes(() =>
        {
            ParseSettings();

            ServiceProvider serviceProvider = SetupServices();

            IResultBagRepository resultBagRepository = serviceProvider.GetRequiredService<IResultBagRepository>();

            string nextVersion = GetNextVersion(resultBagRepository);

            string currentVersionFilePath = ReleaseSettings.VersionTrackerFilePath;

            SetVersion(nextVersion, currentVersionFilePath);

            Log.Information($"updated current version ({nextVersion}) in " + currentVersionFilePath);

            EnqueueFileToBePushed(resultBagRepository, currentVersionFilePath);
        });

    /// <summary>
    /// Deserializes the tracker file, sets CurrentVersion and re-serializes the model; append false
    /// truncates the file, so the new JSON replaces the old content entirely.
    /// </summary>
    private static void SetVersion(string nextVersion, string filePath)
    {
        var fileContent = File.ReadAllText(filePath);
        CurrentVersionFileModel? currentVersion = JsonSerializer.Deserialize<CurrentVersionFileModel>(
            fileContent,
            SerializerContants.DESERIALIZER_OPTIONS);
        currentVersion.CurrentVersion = nextVersion;
        var newFileContent = JsonSerializer.Serialize(currentVersion, SerializerContants.SERIALIZER_OPTIONS);

        using (var sw = new StreamWriter(filePath, append: false))
        {
            sw.Write(newFileContent);
        }
    }
}
