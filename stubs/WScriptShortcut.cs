// Stand-in for the Windows "WshShortcut" object that WScript.Shell.CreateShortcut returns. A shortcut
// is kept as plain "Name=value" lines at the .lnk path, so a saved link reads back with the same fields.
namespace AppUpdater;

/// <summary>The shortcut fields ShellLink reads and writes, and Save.</summary>
internal sealed class WScriptShortcut
{
    private readonly string _path;

    /// <summary>Loads the fields from an existing file; lines that are not "Name=value" are ignored.</summary>
    public WScriptShortcut(string path)
    {
        _path = path;
        if (!File.Exists(path)) return;
        foreach (var line in File.ReadAllLines(path))
        {
            var i = line.IndexOf('=');
            var value = i > 0 ? line.Substring(i + 1) : "";
            switch (i > 0 ? line.Substring(0, i) : "")
            {
                case nameof(TargetPath): TargetPath = value; break;
                case nameof(Arguments): Arguments = value; break;
                case nameof(WorkingDirectory): WorkingDirectory = value; break;
                case nameof(Description): Description = value; break;
                case nameof(IconLocation): IconLocation = value; break;
            }
        }
    }

    /// <summary>The program the shortcut starts.</summary>
    public string TargetPath { get; set; } = "";
    /// <summary>The command line after the target.</summary>
    public string Arguments { get; set; } = "";
    /// <summary>The folder the target starts in.</summary>
    public string WorkingDirectory { get; set; } = "";
    /// <summary>The tooltip text.</summary>
    public string Description { get; set; } = "";
    /// <summary>"file,index"; WshShortcut reports ",0" when no icon was set.</summary>
    public string IconLocation { get; set; } = ",0";

    /// <summary>Writes the shortcut; like WshShortcut.Save it throws when the folder does not exist.</summary>
    public void Save() => File.WriteAllLines(_path,
    [
        $"{nameof(TargetPath)}={TargetPath}", $"{nameof(Arguments)}={Arguments}",
        $"{nameof(WorkingDirectory)}={WorkingDirectory}", $"{nameof(Description)}={Description}",
        $"{nameof(IconLocation)}={IconLocation}",
    ]);
}
