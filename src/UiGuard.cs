namespace AppUpdater;

/// <summary>
/// Safe UI calls from anywhere: message boxes that find their owner's thread and survive a closed
/// owner, posts that skip a disposed window, and a wrapper that turns a failed action into a health
/// entry and a message instead of a crash.
/// </summary>
public static class UiGuard
{
    /// <summary>
    /// A message box owned by <paramref name="owner"/>, shown on the owner's thread. A closed owner
    /// gets an ownerless box rather than an exception.
    /// </summary>
    public static DialogResult Box(Control owner, string text, string caption,
        MessageBoxButtons buttons = MessageBoxButtons.OK, MessageBoxIcon icon = MessageBoxIcon.None,
        MessageBoxDefaultButton defaultButton = MessageBoxDefaultButton.Button1)
    {
        if (!Alive(owner)) return MessageBox.Show(text, caption, buttons, icon, defaultButton);
        // Background jobs report through here too; the box must open on the owner's thread.
        if (owner.InvokeRequired)
            return (DialogResult)owner.Invoke(new Func<DialogResult>(() => Box(owner, text, caption, buttons, icon, defaultButton)));
        return MessageBox.Show(owner, text, caption, buttons, icon, defaultButton);
    }

    /// <summary>True while the control can still take calls: not disposed or closing, handle created.</summary>
    public static bool Alive(Control c) => c is { IsDisposed: false, Disposing: false, IsHandleCreated: true };

    /// <summary>Queues <paramref name="action"/> on the control's thread, or drops it when the control is gone.</summary>
    public static void BeginInvokeIfAlive(Control c, Action action)
    {
        if (!Alive(c)) return;
        // The window can close between the check and the post.
        try { c.BeginInvoke(action); }
        catch (Exception ex) when (ex is InvalidOperationException or ObjectDisposedException) { }
    }

    /// <summary>
    /// Runs a UI action. A failure is recorded under <paramref name="key"/> in ServiceHealth, logged
    /// and shown while the owner is open; it is never rethrown, as the callers are event handlers.
    /// </summary>
    public static async Task RunAsync(Control owner, string key, Func<Task> work)
    {
        try { await work(); }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"{key} failed: {ex}");
            ServiceHealth.Issue(key, ex.Message);
            if (Alive(owner)) Box(owner, ex.Message, Localization.T("AppUpdaterTitle"), MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
