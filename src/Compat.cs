using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace System.Windows.Forms
{
    /// <summary>The DPI modes of newer WinForms; net48 takes its DPI awareness from app.config.</summary>
    public enum HighDpiMode { DpiUnaware, SystemAware, PerMonitor, PerMonitorV2, DpiUnawareGdiScaled }
}

namespace System
{
    /// <summary>The part of newer .NET's GC memory report that the program reads.</summary>
    public readonly struct GCMemoryInfo
    {
        public GCMemoryInfo(long total) => TotalAvailableMemoryBytes = total;
        public long TotalAvailableMemoryBytes { get; }
    }
}

/// <summary>
/// The .NET 5-8 members the program calls that net48 and Polyfill lack, bridged as extension
/// members so the call sites stay as written. Declared outside any namespace so every file sees them.
/// </summary>
internal static class Compat
{
    // Polyfill's ProcessPath is the host binary (mono) off Windows; the program means its own exe.
    extension(Environment)
    {
        public static string? ProcessPath => typeof(Compat).Assembly.Location;
        public static int ProcessId => Process.GetCurrentProcess().Id;
        public static long TickCount64 => Stopwatch.GetTimestamp() / (Stopwatch.Frequency / 1000);
    }

    extension(Application)
    {
        /// <summary>net48 reads DPI awareness from the app manifest; nothing to switch at run time.</summary>
        public static bool SetHighDpiMode(HighDpiMode mode) => false;
    }

    extension(GC)
    {
        public static GCMemoryInfo GetGCMemoryInfo() =>
            new((long)new Microsoft.VisualBasic.Devices.ComputerInfo().TotalPhysicalMemory);
    }

    extension(nint)
    {
        public static nint Zero => IntPtr.Zero;
    }

    extension(Task task)
    {
        public bool IsCompletedSuccessfully => task.Status == TaskStatus.RanToCompletion;
    }

    extension<TKey, TValue>(ConditionalWeakTable<TKey, TValue> table) where TKey : class where TValue : class
    {
        public bool TryAdd(TKey key, TValue value)
        {
            lock (table)
            {
                if (table.TryGetValue(key, out _)) return false;
                table.Add(key, value);
                return true;
            }
        }
    }

    extension<T>(ReadOnlySpan<T> span)
    {
        public bool Contains(T value, IEqualityComparer<T>? comparer)
        {
            comparer ??= EqualityComparer<T>.Default;
            foreach (T item in span) if (comparer.Equals(item, value)) return true;
            return false;
        }
    }

    static readonly ConditionalWeakTable<TextBox, string> Placeholders = new();

    // net48 draws no cue banner; the text is kept so translation can swap it like any other.
    extension(TextBox box)
    {
        public string PlaceholderText
        {
            get => Placeholders.TryGetValue(box, out var text) ? text : "";
            set { Placeholders.Remove(box); Placeholders.Add(box, value ?? ""); }
        }
    }

    extension(FolderBrowserDialog dialog)
    {
        /// <summary>net48's dialog always shows the description in its body.</summary>
        public bool UseDescriptionForTitle { get => false; set { } }
    }
}
