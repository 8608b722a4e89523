/*
 * Chooses a single release type for a set of commit types by looking up each configured commit
 * type among them.
 */
using dorrenex.nuke.releasecreator.Models;
using System.Collections.Generic;
using System.Linq;

namespace dorrenex.nuke.releasecreator.Mappers;

public interface IReleaseTypeMapper
{
    ReleaseType MapReleaseType(IEnumerable<string> commitTypes, IEnumerable<ConventionalCommitAllowed> conventionalCommitsAllowed);
}

public class ReleaseTypeMapper : IReleaseTypeMapper
{
    /// <summary>The largest release type configured for any of the commit types; None when none is.</summary>
    public ReleaseType MapReleaseType(IEnumerable<string> commitTypes, IEnumerable<ConventionalCommitAllowed> conventionalCommitsAllowed)
    {
        // Max works because ReleaseType is ordered from None to Major. With fix as Patch and feat
        // as Minor, [fix, feat] gives Minor. DefaultIfEmpty keeps Max from throwing when nothing
        // matches.
        return conventionalCommitsAllowed
            .Where(allowed => commitTypes.Contains(allowed.CommitType))
            .Select(allowed => allowed.ReleaseType)
            .DefaultIfEmpty(ReleaseType.None)
            .Max();
    }
}
