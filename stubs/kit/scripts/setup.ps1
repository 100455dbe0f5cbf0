# Stand-in for the game's build toolchain: the real scripts/setup.ps1 belongs to the rest of the
# game's project, which recompiles the game from the disc image and can't be had here. stubs/run lays
# this one into the kit. It checks the disc, then writes all that the launcher checks for a finished
# build: placeholders for the game data and runtime files, and a stand-in for the game itself.
param([string]$Iso, [int]$Jobs = 2, [string]$BuildLocation)
$ErrorActionPreference = 'Stop'

function Stage([string]$text) { Write-Output "STAGE: $text"; Start-Sleep -Seconds 2 }
function Fail([string]$reason) { Write-Output "SETUP FAILED: $reason"; exit 1 }
function Write-Json([string]$path, $value) {
  New-Item -ItemType Directory -Force (Split-Path -Parent $path) | Out-Null
  Set-Content -LiteralPath $path -Value ($value | ConvertTo-Json -Compress) -NoNewline
}

$launcher = [System.IO.Path]::GetFullPath((Split-Path -Parent $PSScriptRoot)).TrimEnd('/', '\')
$target = if ($BuildLocation) { [System.IO.Path]::GetFullPath($BuildLocation).TrimEnd('/', '\') } else { $launcher }

Stage 'Checking your disc'
if (-not $Iso -or -not (Test-Path -LiteralPath $Iso -PathType Leaf)) { Fail "The disc image was not found: $Iso" }
$disc = Get-Item -LiteralPath $Iso
if ($disc.Length -eq 0) { Fail "The disc image is empty: $Iso" }
try { $hash = (Get-FileHash -LiteralPath $Iso -Algorithm SHA256).Hash.ToLowerInvariant() }
catch { Fail "The disc image could not be read: $($_.Exception.Message)" }

Stage 'Extracting (ISO opened read-only)'
$game = Join-Path $target '.local/game'
New-Item -ItemType Directory -Force $game | Out-Null
Set-Content -LiteralPath (Join-Path $game 'default.xex') -Value "placeholder for the game extracted from $($disc.Name), $($disc.Length) bytes, SHA-256 $hash"

Stage 'Recompiling'
$runtime = Join-Path $target 'bin/graphics-0.3.7'
New-Item -ItemType Directory -Force $runtime | Out-Null
$executable = Join-Path $runtime 'enchantedarmsrecomp.exe'
Set-Content -LiteralPath $executable -Value @'
#!/bin/sh
# Stand-in for the recompiled game, written by the stand-in setup.ps1: it appends its command line to
# the file named by --log_file, stays running a few seconds and exits 0.
for argument in "$@"; do
  case $argument in --log_file=*) log=${argument#--log_file=} ;; esac
done
[ -n "$log" ] && echo "enchantedarmsrecomp.exe $*" >> "$log"
sleep 5
'@
& chmod +x $executable
foreach ($library in 'rexruntimerd.dll', 'rexgpu-xenosrd.dll') { Set-Content -LiteralPath (Join-Path $runtime $library) -Value '' -NoNewline }

Stage 'Building the graphics runtime'
Write-Json (Join-Path $runtime 'renderer-capabilities.json') @{ fsr = $true; cas = $true }
Write-Json (Join-Path $target '.local/installation.json') @{ build = '0.3.7' }
# The kit's portable Python is the machine's own here.
$python = Join-Path $target '.local/python/python.exe'
New-Item -ItemType Directory -Force (Split-Path -Parent $python) | Out-Null
Remove-Item -LiteralPath $python -Force -ErrorAction SilentlyContinue
New-Item -ItemType SymbolicLink -Path $python -Target (& python3 -c 'import sys; print(sys.executable)') | Out-Null

$identity = Join-Path $launcher '.local/installation-id.json'
if (-not (Test-Path -LiteralPath $identity)) { Write-Json $identity @{ id = [guid]::NewGuid().ToString() } }
if ($target -ne $launcher) {
  foreach ($item in 'EnchantedArmsLauncher.exe', 'release.json', 'enchantedarmsrecomp_manifest.toml') {
    Copy-Item -LiteralPath (Join-Path $launcher $item) -Destination $target -Force
  }
  foreach ($folder in 'scripts', 'tools') {
    New-Item -ItemType Directory -Force (Join-Path $target $folder) | Out-Null
    Copy-Item -Path (Join-Path $launcher "$folder/*") -Destination (Join-Path $target $folder) -Recurse -Force
  }
  $source = (Get-Content -LiteralPath $identity -Raw | ConvertFrom-Json).id
  Write-Json (Join-Path $target '.local/build-location-owner.json') @{ project = 'EnchantedArmsPC'; source_id = $source }
}
Write-Output 'Setup finished.'
exit 0
