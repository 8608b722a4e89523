/*
 * Version triple with value equality; 1.4.2 prints as "1.4.2".
 */
namespace dorrenex.nuke.releasecreator.Models;

public record ReleaseNumber(int Major, int Minor, int Patch)
{
    public override string ToString() => $"{Major}.{Minor}.{Patch}";
}
