# Removes the uninstall helper's temporary folder once the helper has exited. Uninstall.RunHelper
# starts the folder's own copy of this script, cleanup.ps1, as its last step.
param(
  [Parameter(Mandatory = $true)][string]$TaskCleanupRoot,
  [Parameter(Mandatory = $true)][string]$TaskToken,
  [Parameter(Mandatory = $true)][int]$TaskWaitPid,
  [Parameter(Mandatory = $true)][long]$TaskStartTicks
)
$ErrorActionPreference = 'Stop'

# Only a folder directly in the temp folder, named for this uninstall's token, is ever removed.
$temp = [System.IO.Path]::GetFullPath([System.IO.Path]::GetTempPath()).TrimEnd('\', '/')
$root = [System.IO.Path]::GetFullPath($TaskCleanupRoot).TrimEnd('\', '/')
if ($TaskToken -notmatch '^[0-9a-fA-F]{32}$' -or
    [System.IO.Path]::GetDirectoryName($root) -ne $temp -or
    [System.IO.Path]::GetFileName($root) -ne "EnchantedArmsPC-uninstall-$TaskToken") {
  [Console]::Error.WriteLine("Refusing to clean up $TaskCleanupRoot")
  exit 2
}

# The helper is identified by its id and its UTC start time. A process with that id but another start
# time reused the id, so the helper is gone. Start times are read from the system clock, which
# different runtimes round apart by a few milliseconds.
while ($true) {
  $process = Get-Process -Id $TaskWaitPid -ErrorAction SilentlyContinue
  if (-not $process -or
      [Math]::Abs($process.StartTime.ToUniversalTime().Ticks - $TaskStartTicks) -ge [TimeSpan]::TicksPerSecond) { break }
  Start-Sleep -Milliseconds 200
}

# Files can stay in use for a moment after the helper exits.
for ($attempt = 1; Test-Path -LiteralPath $root; $attempt++) {
  try {
    Remove-Item -LiteralPath $root -Recurse -Force
  } catch {
    if ($attempt -ge 50) { throw }
    Start-Sleep -Milliseconds 200
  }
}
exit 0
