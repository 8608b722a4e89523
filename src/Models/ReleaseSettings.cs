/*
 * Shape of releaseSettings.json: the commit types that trigger releases, the version tracker path,
 * the release asset paths, and the changelog, project version and git push sections.
 */
using dorrenex.changelog;
using System;
using System.Collections.Generic;

namespace dorrenex.nuke.releasecreator.Models;

/// <summary>The content of releaseSettings.json. Lists left out of the file read as empty.</summary>
public class ReleaseSettings
{
    public List<ConventionalCommitAllowed> ConventionalCommitsAllowed { get; set; } = new();
    public string VersionTrackerFilePath { get; set; }
    public string[] ReleaseAssets { get; set; } = Array.Empty<string>();
    public ChangelogSettings ChangelogSettings { get; set; }
    public UpdateVersionInCSProjSettings UpdateVersionInCSProjSettings { get; set; }
    public GitPushReleaseFilesSettings GitPushReleaseFilesSettings { get; set; }
}

/// <summary>A commit type and the release type that it triggers.</summary>
public class ConventionalCommitAllowed
{
    /// <summary>
    /// Matched case-sensitively against the types parsed from commit messages.
    /// </summary>
    public string CommitType { get; set; }
    public ReleaseType ReleaseType { get; set; }
}

public class UpdateVersionInCSProjSettings
{
    public string ProjectPath { get; set; }
    /// <summary>
    /// JobTests expect 1.5.0-beta for "beta" and a plain 1.5.0 when this is null.
    /// </summary>
    public string PreReleaseVersionSuffix { get; set; }
}

public class GitPushReleaseFilesSettings
{
    /// <summary>
    /// JobTests expect this name as the author of the release commit pushed to origin.
    /// </summary>
    public string Email { get; set; }
    public string Name { get; set; }
    public string[] FilesPath { get; set; } = Array.Empty<string>();
    public string[] FoldersPath { get; set; } = Array.Empty<string>();
}
