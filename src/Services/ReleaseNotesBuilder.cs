using System.Collections.Generic;
using System.Linq;

namespace dorrenex.nuke.releasecreator.Services;

public interface IReleaseNotesBuilder
{
    string Build(IEnumerable<string> commits);
}

public class ReleaseNotesBuilder : IReleaseNotesBuilder
{
    /// <summary>The release's body: one line per commit, its message's first line.</summary>
    public string Build(IEnumerable<string> commits) => string.Join("\n", commits.Select(commit => "- " + commit.Split('\n')[0].Trim()));
}
