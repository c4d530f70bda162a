// Stand-in for the Windows "WScript.Shell" automation object (COM ProgID), which ShellLink reaches by
// late binding. Off Windows there is no COM, so ShellLink.Host.Create makes this object instead.
namespace AppUpdater;

/// <summary>The one WScript.Shell method the program calls: CreateShortcut.</summary>
internal sealed class WScriptShell
{
    /// <summary>The shortcut at <paramref name="path"/>, read from the file when it exists; nothing is written before Save.</summary>
    public WScriptShortcut CreateShortcut(string path) => new(path);
}
