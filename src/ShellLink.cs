using System;
using System.Runtime.InteropServices;

namespace AppUpdater;

/// <summary>
/// Late-bound reads and writes of a ``.lnk`` shortcut through the stock
/// ``WScript.Shell`` COM automation server, named by ProgID rather than
/// by CLSID.
///
/// There is no vendored dependency and no third-party bridge: the
/// server is whatever Windows ships. Everything goes through
/// :meth:`Type.InvokeMember`, so the build never binds to
/// ``IWshShortcut`` -- which is not a public type in any reference
/// assembly.
/// </summary>
internal sealed class ShellLink : IDisposable
{
    /// <summary>
    /// ``[error]`` returned by <see cref="Create"/> when
    /// ``WScript.Shell`` is not registered on the machine at all.
    /// </summary>
    public const string NoShell = "WScript.Shell unavailable";

    /// <summary>
    /// ``[error]`` returned by <see cref="Create"/> when the ProgID
    /// resolved but the object could not be instantiated.
    /// </summary>
    public const string NoShellInstance = "could not create WScript.Shell";

    /// <summary>Live ``IWshShortcut``, or ``null`` once disposed.</summary>
    private object? _link;

    private readonly Host? _owned;

    private ShellLink(object link, Host? owned)
    {
        _link = link;
        _owned = owned;
    }

    /// <summary>
    /// Opens the shortcut at ``path`` for in-place editing, and
    /// releases its COM host again when no shortcut object comes back.
    /// Throws whatever ``CreateShortcut`` throws on a genuinely broken
    /// shortcut file. ``error`` carries the reason on a ``null``
    /// return.
    /// </summary>
    public static ShellLink? Open(string path, out string? error)
    {
        // This is outside the try. If creation throws, there is no host yet to release, and the
        // exception goes to the caller.
        Host? host = Host.Create(out error);
        if (host is null)
        {
            return null;
        }

        try
        {
            // Passing the host as owner hands it to the returned link, so the link's Dispose
            // releases the shell too and the caller holds no separate reference to it.
            ShellLink? link = host.OpenCore(path, host, out error);
            if (link is null)
            {
                // With no link, nothing else owns the host, so it is released here before the null
                // return.
                host.Dispose();
            }

            return link;
        }
        catch
        {
            // A shortcut file the shell refuses outright throws
            // rather than returning ``null``. Release the host
            // either way -- one that owns itself stays behind after
            // a throw as much as after a ``null``.
            host.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Late-bound COM property read, ``null`` for a value that is not a
    /// string.
    /// </summary>
    public string? Get(string property)
    {
        // After Dispose, _link is null and this throws NullReferenceException. The same holds for
        // Set and Save.
        return _link!.GetType().InvokeMember(
            property,
            System.Reflection.BindingFlags.GetProperty,
            binder: null,
            _link,
            args: null) as string;
    }

    /// <summary>Late-bound COM property write.</summary>
    public void Set(string property, string value)
    {
        // The value goes in as the single argument of the property setter.
        _link!.GetType().InvokeMember(
            property,
            System.Reflection.BindingFlags.SetProperty,
            binder: null,
            _link,
            new object?[] { value });
    }

    /// <summary>Persists in place.</summary>
    public void Save()
    {
        _link!.GetType().InvokeMember(
            "Save",
            System.Reflection.BindingFlags.InvokeMethod,
            binder: null,
            _link,
            args: null);
    }

    /// <summary>
    /// Releases the underlying COM objects.
    /// </summary>
    public void Dispose()
    {
        ReleaseQuietly(_link);
        _link = null;

        // This is set only for links from ShellLink.Open. The shortcut goes first, then the shell
        // that created it. A second Dispose does nothing more, since both references are already
        // null.
        _owned?.Dispose();
    }

    /// <summary>
    /// Releases one COM object, swallowing what the release throws.
    /// </summary>
    /// <remarks>
    /// A release that fails says only that COM no longer has the object,
    /// so there is nothing for the caller to act on.
    /// </remarks>
    private static void ReleaseQuietly(object? com)
    {
        try
        {
            // ReleaseComObject rejects objects that are not COM objects, so those are skipped, and
            // so is null.
            if (com is not null && Marshal.IsComObject(com))
            {
                Marshal.ReleaseComObject(com);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Owner of the ``WScript.Shell`` COM object behind every
    /// ``.lnk`` this process edits: created once per <see cref="Open"/>
    /// call rather than once per shortcut.
    /// </summary>
    internal sealed class Host : IDisposable
    {
        /// <summary>
        /// ``WScript.Shell``, already resolved, kept for late binding.
        /// </summary>
        private readonly Type _type;

        /// <summary>
        /// Live ``WScript.Shell``, or ``null`` once disposed.
        /// </summary>
        private object? _shell;

        private Host(Type type, object shell)
        {
            _type = type;
            _shell = shell;
        }

        /// <summary>
        /// Hands in the created ``WScript.Shell``, ``null`` when the
        /// shell is unavailable (with ``error`` saying why).
        /// </summary>
        public static Host? Create(out string? error)
        {
            error = null;

            // Off Windows there is no COM: the managed stand-in in stubs/ plays WScript.Shell.
            Type? type = OperatingSystem.IsWindows() ? Type.GetTypeFromProgID("WScript.Shell") : typeof(WScriptShell);
            if (type is null)
            {
                error = NoShell;
                return null;
            }

            // This can throw as well as return null. A throw is not caught here, so the caller
            // gets the exception and no error string.
            object? shell = Activator.CreateInstance(type);
            if (shell is null)
            {
                // ``CreateInstance`` can hand back ``null`` rather than
                // throw, and a late-bound call on that only means
                // something far from here.
                error = NoShellInstance;
                return null;
            }

            return new Host(type, shell);
        }

        /// <summary>
        /// Opens a shortcut through the shell that owns it. Dispose the
        /// returned <see cref="ShellLink"/> to release the shortcut's
        /// COM object once the update has been written back.
        /// </summary>
        public ShellLink? Open(string path, out string? error)
        {
            // No owner is passed, so disposing the returned link leaves the shell alive. This Host
            // stays with its caller and must be disposed separately.
            return OpenCore(path, null, out error);
        }

        /// <summary>
        /// The calling code's half of <see cref="Open"/>, shared with
        /// <see cref="ShellLink.Open"/> so that one can release the
        /// host again when there was never a shortcut behind it.
        /// </summary>
        internal ShellLink? OpenCore(string path, Host? owned, out string? error)
        {
            error = null;

            // Exceptions from the shell propagate unchanged. Only a null result is turned into an
            // error string.
            object? shortcut = _type.InvokeMember(
                "CreateShortcut",
                System.Reflection.BindingFlags.InvokeMethod,
                binder: null,
                _shell!,
                new object?[] { path });

            if (shortcut is null)
            {
                error = "could not create shortcut object";
                return null;
            }

            return new ShellLink(shortcut, owned);
        }

        /// <summary>
        /// Releases the ``WScript.Shell`` COM object.
        /// </summary>
        public void Dispose()
        {
            ShellLink.ReleaseQuietly(_shell);
            _shell = null;
        }
    }
}
