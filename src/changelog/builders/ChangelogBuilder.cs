using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace dorrenex.changelog.builders;

public interface IChangelogBuilder
{
    void Build(string version, IEnumerable<string> commits, string changelogPath);
}

public class ChangelogBuilder : IChangelogBuilder
{
    /// <summary>
    /// Puts a section for the version (a heading with the version and today's date, then one line
    /// per commit's first line) above what the file holds, creating the file when it is absent.
    /// </summary>
    public void Build(string version, IEnumerable<string> commits, string changelogPath)
    {
        string existingContent = File.Exists(changelogPath) ? File.ReadAllText(changelogPath) : string.Empty;
        var section = new[] { $"## {version} ({DateTime.Today:yyyy-MM-dd})" }
            .Concat(commits.Select(commit => "- " + commit.Split('\n')[0].Trim()));
        File.WriteAllText(changelogPath, string.Join("\n", section) + "\n\n" + existingContent);
    }
}
