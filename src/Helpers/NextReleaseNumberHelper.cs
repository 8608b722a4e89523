/*
 * Computes the next version from the current one and a release type. Bumping a part resets the
 * lower parts, and None returns the current version unchanged.
 */
using dorrenex.nuke.releasecreator.Models;

namespace dorrenex.nuke.releasecreator.Helpers;

public interface INextReleaseNumberHelper
{
    ReleaseNumber Calculate(ReleaseType releaseType, ReleaseNumber currentVersion);
}

public class NextReleaseNumberHelper : INextReleaseNumberHelper
{
    /// <summary>
    /// From 1.4.2: Major gives 2.0.0, Minor gives 1.5.0 and Patch gives 1.4.3.
    /// </summary>
    public ReleaseNumber Calculate(ReleaseType releaseType, ReleaseNumber currentVersion) => releaseType switch
    {
        ReleaseType.Major => new ReleaseNumber(currentVersion.Major + 1, 0, 0),
        ReleaseType.Minor => new ReleaseNumber(currentVersion.Major, currentVersion.Minor + 1, 0),
        ReleaseType.Patch => currentVersion with { Patch = currentVersion.Patch + 1 },
        _ => currentVersion
    };
}
