namespace dorrenex.nuke.releasecreator.Models;

/// <summary>Ordered so that the largest bump compares greatest.</summary>
public enum ReleaseType
{
    None,
    Patch,
    Minor,
    Major
}
