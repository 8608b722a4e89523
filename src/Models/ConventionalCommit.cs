namespace dorrenex.nuke.releasecreator.Models;

/// <summary>A commit message read as a conventional commit; CommitType is null when it is not one.</summary>
public class ConventionalCommit
{
    public string CommitType { get; set; }
}
