using Microsoft.Win32;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace AppUpdater;

/// <summary>
/// "Diagnose" — what the Updater ITSELF costs, which physical disks the machine has, and which GPU driver it runs.
/// Writes diagnose.json (logs-snapshot/appupdater/diagnose.json) to the release feed.
/// </summary>
/// <remarks>
/// CPU and RAM come from the process's own counters; I/O from GetProcessIoCounters (kernel32) — .NET does not
/// expose bytes read/written per process. GPU utilisation per process comes from the performance counters
/// ("\GPU Engine(pid_*)\Utilization Percentage", queried through PowerShell) — reported as -1 where the set
/// doesn't exist or the query fails. The GPU driver name comes from the display adapter's registry class key.
/// </remarks>
public static class DiagnoseService
{
    // ---- I/O accounting (kernel32) ----

    [StructLayout(LayoutKind.Sequential)]
    private struct IoCounters
    {
        /// <summary>
        /// Field order and widths follow the Win32 IO_COUNTERS layout of six 64-bit counts;
        /// reordering the fields would read the wrong totals.
        /// </summary>
        public ulong ReadOps, WriteOps, OtherOps, ReadBytes, WriteBytes, OtherBytes;
    }

    [DllImport("kernel32.dll")]
    private static extern bool GetProcessIoCounters(nint h, out IoCounters c);

    // ---- the diagnosis ----

    /// <param name="nasRoot">the release feed (NAS or the active local mirror) — the report goes to its logs-snapshot/appupdater/diagnose.json.</param>
    /// <param name="sampleSeconds">length of the idle sample for CPU and GPU (default 30 s).</param>
    public static async Task<string> RunAsync(string nasRoot, int sampleSeconds = 30)
    {
        var p = Process.GetCurrentProcess();
        // Process caches values such as WorkingSet64 and HandleCount until Refresh. The second
        // Refresh after the delay makes the report show end-of-window figures.
        p.Refresh();
        var cpu0 = p.TotalProcessorTime;
        var io0 = ReadIo(p);
        // Elapsed time is measured rather than taken from sampleSeconds, since the delay and task
        // start-up can run over.
        var t0 = DateTime.UtcNow;
        var diskTask = Task.Run(Disks);                              // PowerShell probes run in parallel with the sample window
        // Example: 30 s gives a 25-sample GPU window. Below 10 s the window stays at 5 s and may
        // outlast the delay; the await of gpuTask then absorbs the difference.
        var gpuTask = Task.Run(() => GpuPercent(p.Id, Math.Max(5, sampleSeconds - 5))); // ends before the CPU sample so the counter window fits
        await Task.Delay(TimeSpan.FromSeconds(sampleSeconds));
        p.Refresh();
        var secs = (DateTime.UtcNow - t0).TotalSeconds;
        // Share of ALL logical processors over the window, like Task Manager — so "2%" reads the same as there.
        var cpuPct = (p.TotalProcessorTime - cpu0).TotalMilliseconds / (secs * 1000.0 * Environment.ProcessorCount) * 100.0;
        var io1 = ReadIo(p);

        // The registry probes return an empty string on any failure, so the report is still
        // produced. Only the first display adapter subkey (0000) is read.
        var report = new
        {
            host = Environment.MachineName,
            generatedUtc = DateTime.UtcNow,
            appUpdaterVersion = typeof(DiagnoseService).Assembly.GetName().Version?.ToString(),
            windows = Reg(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "ProductName") + " build " +
                      Reg(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "CurrentBuild"),
            cpu = Reg(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0", "ProcessorNameString"),
            logicalCores = Environment.ProcessorCount,
            totalRamMb = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / 1024 / 1024,
            gpu = Reg(@"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}\0000", "DriverDesc"),
            disks = await diskTask,
            appUpdater = new
            {
                sampleSeconds = Math.Round(secs),
                idleCpuPercentOfAllCores = Math.Round(cpuPct, 2),
                gpuPercent = await gpuTask,                              // -1 = counter unavailable
                workingSetMb = p.WorkingSet64 / 1024 / 1024,
                privateMb = p.PrivateMemorySize64 / 1024 / 1024,
                gcHeapMb = GC.GetTotalMemory(false) / 1024 / 1024,
                handles = p.HandleCount,
                threads = p.Threads.Count,
                uptimeMinutes = Math.Round((DateTime.Now - p.StartTime).TotalMinutes, 1),
                bytesWrittenInSample = io1.write - io0.write,
                bytesReadInSample = io1.read - io0.read,
                exePath = Environment.ProcessPath,
                exeSizeKb = SafeSize(Environment.ProcessPath)
            }
        };

        var dir = AppLogCollector.AppDir(nasRoot, "appupdater");
        Directory.CreateDirectory(dir);
        await File.WriteAllTextAsync(Path.Combine(dir, "diagnose.json"),
            System.Text.Json.JsonSerializer.Serialize(report, Json));

        return $"diagnose.json written; idle CPU {Math.Round(cpuPct, 2)}%, RAM {p.WorkingSet64 / 1024 / 1024} MB, {p.HandleCount} handles, " +
               $"{(io1.write - io0.write) / 1024} KB written in {Math.Round(secs)} s";
    }

    // ---- probes ----

    private static readonly System.Text.Json.JsonSerializerOptions Json =
        new() { WriteIndented = true };

    private static string Reg(string key, string name)
    {
        try
        {
            using var k = Registry.LocalMachine.OpenSubKey(key);
            return k?.GetValue(name)?.ToString()?.Trim() ?? "";
        }
        catch { return ""; }
    }

    private static long SafeSize(string? path)
    {
        try { return path == null ? 0 : new FileInfo(path).Length / 1024; }
        catch { return 0; }
    }

    private static (long read, long write) ReadIo(Process p)
    {
        try
        {
            return GetProcessIoCounters(p.Handle, out var c) ? ((long)c.ReadBytes, (long)c.WriteBytes) : (0, 0);
        }
        catch { return (0, 0); }
    }

    /// <summary>Average "\GPU Engine(pid_*)\Utilization Percentage" sum for our pid over the window.
    /// Returns -1 when the counter set is missing or the probe fails.</summary>
    private static double GpuPercent(int pid, int seconds)
    {
        try
        {
            // The pid goes into the instance pattern pid_<pid>_*. Every engine of this process is
            // summed per sample, and those sums are averaged: two engines at 3 and 1 give 4 per
            // sample. A missing counter set prints -1; a Get-Counter error inside the try prints
            // 0.
            var psi = new ProcessStartInfo(SelfUpdateService.PowerShellPath,
                "-NoProfile -NonInteractive -Command \"" +
                "if (-not (Get-Counter -ListSet 'GPU Engine' -ErrorAction SilentlyContinue)) { -1; exit }; " +
                "try { $s = Get-Counter -Counter '\\GPU Engine(pid_" + pid + "_*)\\Utilization Percentage' " +
                $"-SampleInterval 1 -MaxSamples {seconds} -ErrorAction Stop; " +
                "$t = 0; foreach ($x in $s) { $t += ($x.CounterSamples | Measure-Object CookedValue -Sum).Sum }; [math]::Round($t / $s.Count, 3) } " +
                "catch { 0 }\"")
            {
                RedirectStandardOutput = true, RedirectStandardError = true,
                UseShellExecute = false, CreateNoWindow = true
            };
            using var proc = Process.Start(psi)!;
            // Both streams are drained while waiting, so neither a full pipe nor a hung PowerShell
            // outlasts the wait.
            var outp = proc.StandardOutput.ReadToEndAsync();
            proc.StandardError.ReadToEndAsync().Observed();
            // The wait allows the sample length plus 20 s, e.g. 45 s for a 25 s window.
            if (!proc.WaitForExit((seconds + 20) * 1000)) { try { proc.Kill(); } catch { } return -1; }
            // Invariant culture keeps the decimal point independent of this process's locale. Any
            // non-numeric output becomes -1.
            return double.TryParse(outp.Result.Trim(), System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : -1;
        }
        catch { return -1; }
    }

    /// <summary>Physical disks: name | media type | size | bus, one entry per disk.</summary>
    private static string Disks()
    {
        try
        {
            var psi = new ProcessStartInfo(SelfUpdateService.PowerShellPath,
                "-NoProfile -NonInteractive -Command \"Get-PhysicalDisk | ForEach-Object { '{0}|{1}|{2}GB|{3}' -f $_.FriendlyName,$_.MediaType,[math]::Round($_.Size/1GB),$_.BusType }\"")
            { RedirectStandardOutput = true, UseShellExecute = false, CreateNoWindow = true };
            using var proc = Process.Start(psi)!;
            // Read while the wait runs, so a stalled query still ends at the timeout.
            var outp = proc.StandardOutput.ReadToEndAsync();
            if (!proc.WaitForExit(20000)) { try { proc.Kill(); } catch { } return "timed out"; }
            // PowerShell prints one disk per line. Joining them with "; " keeps the disks field a
            // single JSON string.
            return outp.Result.Trim().Replace("\r\n", "; ").Replace("\n", "; ");
        }
        catch (Exception ex) { return "unavailable: " + ex.Message; }
    }
}
