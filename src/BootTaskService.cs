namespace AppUpdater;

    // The "the PC just logged in" hook: registers App Updater Startup, which
    // runs the service once per logon with no window. Writes the task only
    // when its recorded install is the one running now - so a test run or a
    // parked build can never repoint a user's session.
    public static class BootTaskService
    {
        public const string TaskName = "App Updater Startup";

        /// <summary>
        /// When set, it receives the exe path in place of any Task Scheduler change.
        /// </summary>
        internal static Action<string> RegisterHookForTest;

        public static void EnsureRegistered()
        {
            try
            {
                string exe = Environment.ProcessPath;
                // Without a process path there is nothing to point the task at.
                if (string.IsNullOrEmpty(exe)) return;
                // Only the recorded install's own copy may say where the login
                // task points.
                if (!LocalInstallService.IsRecordedInstallOrNoneRecorded())
                {
                    ServiceHealth.Ok("boot.task", "not changed: this copy is not the recorded App Updater install");
                    return;
                }
                var hook = RegisterHookForTest;
                if (hook != null) { hook(exe); return; }   // test seam: never reach Task Scheduler
                // $want sits in a PowerShell single-quoted literal, so quotes are doubled. For
                // example, a path with O'Brien becomes O''Brien.
                string args = ("--headless \"" + exe + "\" --boot-check").Replace("'", "''");
                // The script compares the first action's program and arguments. A match prints
                // 'unchanged' without rewriting, and -Force replaces a differing task.
                var (exit, output) = McpHostService.RunPowerShell(
                    "$want = '" + args + @"'
$t = Get-ScheduledTask -TaskName '" + TaskName + @"' -ErrorAction SilentlyContinue
if ($t -and $t.Actions[0].Execute -eq 'conhost.exe' -and $t.Actions[0].Arguments -eq $want) { 'unchanged'; exit 0 }
$a = New-ScheduledTaskAction -Execute 'conhost.exe' -Argument $want
$g = New-ScheduledTaskTrigger -AtLogOn -User $env:USERNAME
$s = New-ScheduledTaskSettingsSet -AllowStartIfOnBatteries -DontStopIfGoingOnBatteries -ExecutionTimeLimit (New-TimeSpan -Minutes 15)
Register-ScheduledTask -TaskName '" + TaskName + @"' -Action $a -Trigger $g -Settings $s -Description 'App Updater: startup recovery check and app log upload. No window.' -Force | Out-Null
'registered'", 60000);
                // The last non-empty line is normally 'unchanged' or 'registered', or else the
                // error text. Issues are cut to 200 characters.
                string lastLine = output.Split('\n').Select(l => l.Trim()).LastOrDefault(l => l.Length > 0) ?? (exit == 0 ? "ok" : "exit code " + exit);
                if (exit == 0) ServiceHealth.Ok("boot.task", lastLine);
                else ServiceHealth.Issue("boot.task", "could not register the startup task: " + (lastLine.Length > 200 ? lastLine.Substring(0, 200) : lastLine));
            }
            catch (Exception ex) { ServiceHealth.Issue("boot.task", ex.Message); }
        }
    }
