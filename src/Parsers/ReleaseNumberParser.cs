/*
 * Parses a strict major.minor.patch string into a ReleaseNumber, and throws a FormatException
 * quoting the input for anything else.
 */
using dorrenex.nuke.releasecreator.Models;
using System;
using System.Text.RegularExpressions;

namespace dorrenex.nuke.releasecreator.Parsers;

public interface IReleaseNumberParser
{
    ReleaseNumber Parse(string version);
}

public class ReleaseNumberParser : IReleaseNumberParser
{
    /// <summary>
    /// Anchored at both ends, so 1.4, v1.4.2 and 1.4.2-beta all fail.
    /// </summary>
    private static readonly Regex VersionPattern = new(@"^(\d+)\.(\d+)\.(\d+)$");

    public ReleaseNumber Parse(string version)
    {
        // Null becomes empty so that it fails the match instead of making Match throw.
        Match match = VersionPattern.Match(version ?? string.Empty);
        if (!match.Success)
        {
            throw new FormatException($"'{version}' is not a version of the form major.minor.patch");
        }

        return new ReleaseNumber(int.Parse(match.Groups[1].Value), int.Parse(match.Groups[2].Value), int.Parse(match.Groups[3].Value));
    }
}
