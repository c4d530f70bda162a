# Stand-in for the Windows-only parts of Windows PowerShell that the program's scripts use. install.sh
# makes it the all-users profile of the stand-in PowerShell 7, so it is loaded before every script that
# powershell.sh (the powershell.exe stand-in) runs. Scheduled tasks live in <stand-ins>/state/tasks.json,
# the same file the schtasks.exe stand-in reads and writes.
$script:StandinState = Join-Path $env:APPUPDATER_STANDINS 'state'
$script:TasksFile = Join-Path $script:StandinState 'tasks.json'

function Read-StandinTasks {
    if (Test-Path -LiteralPath $script:TasksFile) { Get-Content -Raw -LiteralPath $script:TasksFile | ConvertFrom-Json -AsHashtable } else { @{} }
}

function New-ScheduledTaskAction {
    [CmdletBinding()] param([string]$Execute, [string]$Argument, [string]$WorkingDirectory)
    [pscustomobject]@{ Execute = $Execute; Arguments = $Argument; WorkingDirectory = $WorkingDirectory }
}

function New-ScheduledTaskTrigger {
    [CmdletBinding()] param([switch]$AtLogOn, [switch]$AtStartup, [string]$User)
    [pscustomobject]@{ Kind = if ($AtLogOn) { 'AtLogOn' } elseif ($AtStartup) { 'AtStartup' } else { 'Other' }; User = $User }
}

function New-ScheduledTaskSettingsSet {
    [CmdletBinding()] param([switch]$AllowStartIfOnBatteries, [switch]$DontStopIfGoingOnBatteries, [TimeSpan]$ExecutionTimeLimit)
    [pscustomobject]@{ ExecutionTimeLimit = "$ExecutionTimeLimit" }
}

function Get-ScheduledTask {
    [CmdletBinding()] param([string]$TaskName)
    $t = (Read-StandinTasks)[$TaskName]
    if (-not $t) { Write-Error "No MSFT_ScheduledTask objects found with property 'TaskName' equal to '$TaskName'."; return }
    [pscustomobject]@{ TaskName = $TaskName; Description = $t.Description
        Actions = @([pscustomobject]@{ Execute = $t.Execute; Arguments = $t.Arguments }) }
}

function Register-ScheduledTask {
    [CmdletBinding()] param([string]$TaskName, $Action, $Trigger, $Settings, [string]$Description, [switch]$Force)
    $all = Read-StandinTasks
    if ($all.ContainsKey($TaskName) -and -not $Force) { throw "Cannot create a file when that file already exists." }
    $all[$TaskName] = @{ Execute = $Action.Execute; Arguments = $Action.Arguments; Description = $Description
        Trigger = $Trigger.Kind; User = $Trigger.User; TimeLimit = $Settings.ExecutionTimeLimit }
    $all | ConvertTo-Json -Depth 4 | Set-Content -LiteralPath $script:TasksFile
    Get-ScheduledTask -TaskName $TaskName
}

# The listening sockets, from ss; OwningProcess is the listener's pid.
function Get-NetTCPConnection {
    [CmdletBinding()] param([int]$LocalPort, [string]$State)
    foreach ($line in (ss -ltnpH "sport = :$LocalPort")) {
        if ($line -match 'pid=(\d+)') { [pscustomobject]@{ LocalPort = $LocalPort; State = 'Listen'; OwningProcess = [int]$Matches[1] } }
    }
}

# Win32_Process from /proc, for a "ProcessId=N" filter.
function Get-CimInstance {
    [CmdletBinding()] param([Parameter(Position = 0)][string]$ClassName, [string]$Filter)
    if ($ClassName -ne 'Win32_Process' -or $Filter -notmatch '^ProcessId=(\d+)$') { Write-Error "Get-CimInstance stand-in: $ClassName $Filter is not kept here"; return }
    $id = $Matches[1]
    if (-not (Test-Path "/proc/$id/stat")) { return }
    $parent = [int]((Get-Content -Raw "/proc/$id/stat") -replace '^.*\) \S+ (\d+) .*$', '$1')
    $exe = try { (Get-Item "/proc/$id/exe").Target } catch { '' }
    [pscustomobject]@{ ProcessId = [int]$id; ParentProcessId = $parent; Name = (Get-Content "/proc/$id/comm"); ExecutablePath = $exe }
}

function Get-PhysicalDisk {
    foreach ($d in (lsblk -J -b -d -o NAME,MODEL,SIZE,ROTA,TRAN | ConvertFrom-Json).blockdevices) {
        [pscustomobject]@{ FriendlyName = if ($d.model) { $d.model.Trim() } else { $d.name }; MediaType = if ($d.rota) { 'HDD' } else { 'SSD' }
            Size = [long]$d.size; BusType = if ($d.tran) { $d.tran.ToUpper() } else { 'Unknown' } }
    }
}

# This machine has no performance counter sets (the GPU Engine set included).
function Get-Counter {
    [CmdletBinding()] param([string[]]$ListSet, [Parameter(Position = 0)][string[]]$Counter, [int]$SampleInterval, [int]$MaxSamples)
    if ($Counter) { throw "The specified object was not found on the computer." }
}

function ipconfig {
    Add-Content -LiteralPath (Join-Path $script:StandinState 'ipconfig.log') ("{0} ipconfig {1}" -f (Get-Date -Format s), ($args -join ' '))
    if ($args -contains '/flushdns') { 'Successfully flushed the DNS Resolver Cache.' }
    $global:LASTEXITCODE = 0
}

# A .NET exe (MZ header) cannot start by itself here: it runs under mono. Arguments with spaces are quoted,
# because PowerShell 7 joins the list into one command line.
function Start-Process {
    [CmdletBinding()] param([Parameter(Position = 0)][string]$FilePath, [Parameter(Position = 1)][string[]]$ArgumentList,
        [string]$WorkingDirectory, [string]$WindowStyle, [string]$Verb, [switch]$Wait, [switch]$PassThru, [switch]$NoNewWindow)
    $list = @($ArgumentList | Where-Object { $null -ne $_ } | ForEach-Object { if ($_ -eq '' -or $_ -match '\s') { '"' + $_ + '"' } else { $_ } })
    if (Test-Path -LiteralPath $FilePath -PathType Leaf) {
        $s = [IO.File]::OpenRead((Resolve-Path -LiteralPath $FilePath).Path)
        $pe = $s.ReadByte() -eq 0x4D -and $s.ReadByte() -eq 0x5A
        $s.Dispose()
        if ($pe) { $list = @('"' + $FilePath + '"') + $list; $FilePath = 'mono' }
    }
    $p = @{ FilePath = $FilePath; Wait = $Wait; PassThru = $PassThru }
    if ($list.Count) { $p.ArgumentList = $list }
    if ($WorkingDirectory) { $p.WorkingDirectory = $WorkingDirectory }
    Microsoft.PowerShell.Management\Start-Process @p
}
