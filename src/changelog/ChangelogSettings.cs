/*
 * Holds the changelog file path read from the release settings.
 */
namespace dorrenex.changelog;

public class ChangelogSettings
{
    public string ChangelogPath { get; set; }
}
