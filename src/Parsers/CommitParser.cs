using dorrenex.nuke.releasecreator.Models;
using System.Linq;
using System.Text.RegularExpressions;

namespace dorrenex.nuke.releasecreator.Parsers;

public interface ICommitParser
{
    ConventionalCommit ParseConventionalCommit(string commitMessage, string[] commitTypesAllowed);
}

public class CommitParser : ICommitParser
{
    // type(scope)!: description, with the scope and the "!" optional.
    private static readonly Regex ConventionalCommitPattern = new(@"^(?<type>\w+)(\([^)]*\))?!?: \S");

    /// <summary>
    /// Reads the type from the message's first line. A message that is not a conventional commit,
    /// or whose type is not allowed, gives a commit with no type.
    /// </summary>
    public ConventionalCommit ParseConventionalCommit(string commitMessage, string[] commitTypesAllowed)
    {
        string firstLine = commitMessage.Split('\n')[0].Trim();
        Match match = ConventionalCommitPattern.Match(firstLine);
        string commitType = match.Groups["type"].Value;
        return new ConventionalCommit
        {
            CommitType = match.Success && commitTypesAllowed.Contains(commitType) ? commitType : null
        };
    }
}
