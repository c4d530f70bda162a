/*
 * A value record holding a key, text and an enabled flag.
 */
namespace AppUpdater;

public sealed record StatusTool(string Key, string Text, bool Enabled);
