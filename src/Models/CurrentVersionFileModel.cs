namespace dorrenex.nuke.releasecreator.Models;

/// <summary>The content of the version tracker file.</summary>
public class CurrentVersionFileModel
{
    public string CurrentVersion { get; set; }
}
