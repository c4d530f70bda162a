using System.Diagnostics;
using System.Text;
using System.Text.Json;

        namespace AppUpdater;

// Tailscale: the private network through which the NAS is reachable away from
// the home network. Reports its state to the service health table and can
// bring it up.

    public static class TailscaleService
            {
                // Known install locations. We deliberately don't search PATH: an unexpected
                // tailscale.exe from there would be run with whatever permission this PC has.
                internal static string ExePath()
                {
                    string pf = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
                    string[] candidates =
                    {
                        Path.Combine(pf, "Tailscale", "tailscale.exe"),
                        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Tailscale", "tailscale.exe"),
                    };
                    // The first existing path wins, 64-bit Program Files first. Null is what
                    // Status reports as "not installed".
                    foreach (string c in candidates)
                        if (File.Exists(c)) return c;
                    return null;
                }

                // Pure reading of `tailscale status --json`, so it can be tested.
                internal static (TailscaleState State, string Detail) ParseState(string json)
                {
                    // Malformed or non-object JSON lands in the catch as Unknown, so callers never
                    // see an exception from here.
                    try
                    {
                        using var doc = JsonDocument.Parse(json);
                        var root = doc.RootElement;
                        // A missing BackendState gives null, which falls through to Unknown with
                        // the detail "unknown".
                        string backend = root.TryGetProperty("BackendState", out var b) ? b.GetString() : null;
                        string host = root.TryGetProperty("Self", out var self) && self.TryGetProperty("HostName", out var h) ? h.GetString() : null;
                        switch (backend)
                        {
                            case "Running":
                                return (TailscaleState.Running, "connected" + (host != null ? " as " + host : ""));
                            case "Stopped":
                                return (TailscaleState.Stopped, "stopped - press Start Tailscale");
                            case "NeedsLogin":
                            // NeedsMachineAuth is shown the same as a signed-out client.
                            case "NeedsMachineAuth":
                                return (TailscaleState.NeedsLogin, "signed out - it needs a sign-in");
                            default:
                                return (TailscaleState.Unknown, backend ?? "unknown");
                        }
                    }
                    catch { return (TailscaleState.Unknown, "unreadable answer"); }
                }

                // Runs tailscale.exe with a hard time limit and returns its output.
                // -1 means it did not finish in time.
                private static (int Exit, string Output) Run(string exe, string args, int timeoutMs)
                {
                    using var p = new Process();
                    p.StartInfo = new ProcessStartInfo(exe, args)
                    {
                        RedirectStandardOutput = true, RedirectStandardError = true,
                        UseShellExecute = false, CreateNoWindow = true,
                    };
                    var sb = new StringBuilder();
                    // Stdout and stderr go into one buffer. The handlers run on pool threads, so
                    // appends are locked.
                    p.OutputDataReceived += (_, e) => { if (e.Data != null) lock (sb) sb.AppendLine(e.Data); };
                    p.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (sb) sb.AppendLine(e.Data); };
                    p.Start();
                    p.BeginOutputReadLine(); p.BeginErrorReadLine();
                    // On timeout the whole process tree is killed, and the partial output is
                    // returned with exit -1.
                    if (!p.WaitForExit(timeoutMs))
                    {
                        try { p.Kill(true); } catch { }
                        return (-1, sb.ToString());
                    }
                    // The parameterless wait lets the redirected async output drain, so the last
                    // lines are not lost.
                    p.WaitForExit();
                    return (p.ExitCode, sb.ToString());
                }

                // The answer to "is my network connection on", from `tailscale status --json`.
                public static (TailscaleState State, string Detail) Status()
                {
                    string exe = ExePath();

                    // Not finding tailscale.exe is the real answer: "not installed".
                    if (exe == null) return (TailscaleState.NotInstalled, "not installed on this PC");

                    try
                    {
                        // A 6-second cap keeps a hung tailscale.exe from blocking a health check.
                        var (exit, output) = Run(exe, "status --json", 6000);
                        // Merged stderr text can come before the JSON, so parsing starts at the
                        // first '{'. The exit code is not used.
                        int i = output.IndexOf('{');
                        if (i < 0) return (TailscaleState.Unknown, "no answer");
                        return ParseState(output.Substring(i));
                    }
                    catch (Exception ex) { return (TailscaleState.Unknown, ex.Message); }
                }

                // Reports Tailscale's state for the health table.
                public static (TailscaleState State, string Detail) Check()
                {
                    var (state, detail) = Status();
                    switch (state)
                    {
                        case TailscaleState.Running:
                            ServiceHealth.Ok("tailscale", detail);
                            break;
                        case TailscaleState.NotInstalled:
                            // not here, so nothing to report
                            ServiceHealth.Remove("tailscale");
                            break;
                        default:
                            ServiceHealth.Issue("tailscale", detail);
                            break;
                    }
                    return (state, detail);
                }

                // The button next to the health message: bring Tailscale up.
                // When a sign-in is needed, the sign-in address Tailscale prints is
                // returned for the caller to open.
                public static (bool Ok, string Message, string LoginUrl) Start()
                {
                    string exe = ExePath();
                    if (exe == null)
                        return (false, "Tailscale is not installed on this PC.", null);
                    try
                    {
                        // Tailscale's own 20-second timeout ends before the 30-second hard kill,
                        // so its message is normally captured.
                        var (exit, output) = Run(exe, "up --timeout 20s", 30000);
                        // Signed out, Tailscale prints the sign-in address.
                        string loginUrl = output.Split('\n').Select(l => l.Trim())
                            .FirstOrDefault(l => l.StartsWith("https://", StringComparison.OrdinalIgnoreCase));
                        // Success is judged by a fresh status read, not the exit code. Running
                        // wins even when a sign-in address was printed.
                        var (state, detail) = Status();
                        if (state == TailscaleState.Running)
                            return (true, "Tailscale is connected.", null);
                        if (loginUrl != null)
                            return (false, "Tailscale needs a sign-in. Open the link and sign in.", loginUrl);
                        // The outer Trim drops the trailing space when the output is empty.
                        return (false, ("Tailscale did not connect (" + detail + "). " + output.Trim()).Trim(), null);
                    }
                    catch (Exception ex) { return (false, ex.Message, null); }
                }
            }
